using System.Text.Json;

using Spot.Common.Win32;

using Timer = System.Timers.Timer;

namespace KioskStarter;

/// <summary>
/// Shows a maximized, topmost splash on the primary screen and, when there is one, a second screen,
/// and closes them on a timeout or once a new Home Button process appears.
/// </summary>
public class SplashScreen(IProcesses processes, IFormWrapperFactory splashFormFactory, IAllScreensWrapper screens) : ISplashScreen
{
    public event EventHandler OnSplashScreenClosed;
    public static int ClearSplashTimeout = 300000; // 5 min
    public static int CheckerTimeout = 2000;  // 2 seconds
    public static int UwpAppLoadingDelay = 8000; // 8 seconds for Home Button app initialization
    private readonly IProcesses _processes = processes;
    private readonly List<IFormWrapper> _splashForms = [];
    private readonly IFormWrapperFactory _splashFormFactory = splashFormFactory;
    private readonly IAllScreensWrapper _screens = screens;
    private Timer _splashTimer = null;
    private Timer _checkerTimer = null;
    private string _logoPath;
    private string _color;
    // Async closes overlap (OnLauncherExit / explicit DisableKiosk / the splash timer can all
    // enter CloseSplashScreens concurrently), and _splashForms is an un-synchronized List that
    // every close path also Clears + invokes OnSplashScreenClosed on. Serialize closes so the
    // list is never mutated concurrently.
    private readonly object _closeSplashScreensLock = new();

    private Serilog.ILogger Log => Serilog.Log.ForContext<SplashScreen>();

    public SplashScreen() : this(new Processes(), new FormWrapperFactory(),
        new AllScreensWrapper())
    {
    }

    /// <summary>
    /// -1 means no Home Button process was found when the splash started.
    /// </summary>
    private int _homeButtonProcessIdOnStarting = -1;

    public void StartSplashScreen()
    {
        GetAssets();

        CreateAndShowSplash(true);
        // Only one secondary screen is covered; a third or later monitor gets no splash.
        if (_screens.AllScreens.Length > 1)
        {
            CreateAndShowSplash(false);
        }

        // Taking this snapshot lets the checker ignore a Home Button process that was already
        // running before the splash appeared.
        _homeButtonProcessIdOnStarting = _processes.LauncherHomeButtonProcessId();

        // Close the splash screens after a timeout.
        _splashTimer = CreateTimer(ClearSplashTimeout, false, SplashTimerElapsed);

        // Close the splash screen after the Home Button app has started and kiosk mode deactivated
        _checkerTimer = CreateTimer(CheckerTimeout, true, CheckerTimerElapsed);
    }

    private Timer CreateTimer(int timeout, bool autoReset, System.Timers.ElapsedEventHandler elapsedEventHandler)
    {
        var timer = new Timer
        {
            Interval = timeout,
            AutoReset = autoReset
        };

        timer.Elapsed += elapsedEventHandler;
        timer.Start();

        return timer;
    }

    private void DestroyTimer(Timer timer)
    {
        if (timer != null)
        {
            timer.Stop();
            timer.Dispose();
        }
    }

    private void CreateAndShowSplash(bool primaryScreen)
    {
        var splash = _splashFormFactory.Create();
        // The form is added before it is shown, so a close that happens during setup still finds
        // it in the list.
        _splashForms.Add(splash);

        if (!primaryScreen)
        {
            var secondaryScreen = _screens.AllScreens
                .Where(s => !s.Primary)
                .FirstOrDefault();

            if (secondaryScreen != null)
            {
                var bounds = secondaryScreen.Bounds;
                splash.SetPosition(bounds.X, bounds.Y);
            }
        }

        splash.FormBorderStyle(System.Windows.Forms.FormBorderStyle.None);
        splash.TopMost(true);
        splash.WindowState(System.Windows.Forms.FormWindowState.Maximized);
        // LoadSplashColor has already checked that FromHtml reads the color.
        splash.BackColor(System.Drawing.ColorTranslator.FromHtml(_color));
        splash.BackgroundImageLayout(System.Windows.Forms.ImageLayout.Center);
        splash.BackgroundImage(_logoPath);
        splash.Show();
    }

    private void SplashTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        CloseSplashScreens();
        // The timer is one-shot, and disposing it here releases it once it has fired.
        DestroyTimer(_splashTimer);
    }

    public void CloseSplashScreens()
    {
        try
        {
            // Because the list is cleared and the event raised under the lock, a second close
            // finds an empty list but still raises OnSplashScreenClosed again. Both timers stop
            // here, so neither closes the splash again later.
            lock (_closeSplashScreensLock)
            {
                DestroyTimer(_splashTimer);
                DestroyTimer(_checkerTimer);

                foreach (IFormWrapper s in _splashForms)
                {
                    InvokeCloseForm(s);
                }

                _splashForms.Clear();

                OnSplashScreenClosed?.Invoke(this, System.EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
        }
    }

    private void InvokeCloseForm(IFormWrapper splash)
    {
        try
        {
            // Forms have to be closed on the thread that created them; timer callbacks run on pool
            // threads.
            if (splash.InvokeRequired())
            {
                splash.Invoke(() => { CloseForm(splash); });
                return;
            }

            CloseForm(splash);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error closing splash " + ex.Message);
        }
    }

    private void CloseForm(IFormWrapper splash)
    {
        splash.Close();
        splash.Dispose();
    }

    private void GetAssets()
    {
        try
        {
            var modelName = "Launcher";
            _color = LoadSplashColor();
            var extension = "";

            // Picks a logo by primary screen width, for example 2560 gives "@2x" and 7680 gives
            // "@4x".
            if (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width > 1920)
            {
                extension = "@2x";
            }

            if (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width > 5760)
            {
                extension = "@4x";
            }

            _logoPath = AppDomain.CurrentDomain.BaseDirectory + "\\" + modelName + "_splash_logo" + extension + ".png";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting splash screen assets " + ex.Message);
        }
    }

    /// <summary>
    /// Falls back to the default color when the file is missing, cannot be parsed, or has an empty,
    /// missing or unreadable color entry.
    /// </summary>
    private string LoadSplashColor()
    {
        var defaultColor = "#3B8050";
        var colorsJsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "colors.json");
        if (!File.Exists(colorsJsonPath))
        {
            return defaultColor;
        }

        try
        {
            using var stream = File.OpenRead(colorsJsonPath);
            using var doc = JsonDocument.Parse(stream);
            if (doc.RootElement.TryGetProperty("splashBackgroundColor", out var colorElement))
            {
                var color = colorElement.GetString();
                if (!string.IsNullOrWhiteSpace(color))
                {
                    // Throws on a color that is not valid, which falls to the default below.
                    System.Drawing.ColorTranslator.FromHtml(color);
                    return color;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load splash color from colors.json, using default");
        }

        return defaultColor;
    }

    private void CheckerTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Fire-and-forget, because the elapsed handler cannot await; exceptions are caught inside.
        _ = CloseSplashScreenIfHomeButtonIsRunning();
    }

    private async Task CloseSplashScreenIfHomeButtonIsRunning()
    {
        try
        {
            var homeButtonProcessId = _processes.LauncherHomeButtonProcessId();
            if (homeButtonProcessId == -1)
            {
                return;
            }

            if (homeButtonProcessId == _homeButtonProcessIdOnStarting)
            {
                // The same process id means it has not restarted, so the splash stays up.
                return; // That means the Home Button is already running in kiosk
            }

            // Stopped before the delay, so later ticks cannot start a second close during the 8
            // second wait.
            DestroyTimer(_checkerTimer);

            await Task.Delay(UwpAppLoadingDelay);
            CloseSplashScreens();
        }
        catch (Exception e)
        {
            Log.Error(e, e.Message);
        }
    }
}
