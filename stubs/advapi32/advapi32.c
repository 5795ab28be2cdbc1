/*
 * Stand-in for Windows' advapi32.dll, for running SpotWin32Service under Mono on Linux.
 * It exports only SetServiceStatus, which the service calls at start; mono-service keeps the
 * service's state itself, so the call just reports success. Built into the service's output
 * folder as libadvapi32.so when not on Windows.
 */

int SetServiceStatus(void *handle, void *serviceStatus)
{
    (void)handle;
    (void)serviceStatus;
    return 1;
}
