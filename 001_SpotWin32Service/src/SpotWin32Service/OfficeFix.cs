/*
 * Writes the value 1 to two values under a fixed identity registry key, for a given user name,
 * through an IRegistryKeySetAndSave. The default constructor uses RegistryKeySetAndSave, and the
 * second constructor lets a substitute be injected. Fix performs both writes in order and reports
 * false if either throws; in that case, the first write may already have been applied.
 */
using SpotWin32Service.Registry;
using Serilog;
using System;

namespace SpotWin32Service
{
    internal class OfficeFix
    {
        private readonly ILogger _log = Log.ForContext<OfficeFix>();
        private readonly IRegistryKeySetAndSave _registrySetAndSave;
        public const string REG_KEY = "Software\\Microsoft\\Office\\16.0\\Common\\Identity";
        public const string REG_REF_KEY_ADAL = "DisableADALatopWAMOverride";
        public const string REG_REF_KEY_AADWAM = "DisableAADWAM";
        public const int REG_KEY_VALUE = 1;

        /// <summary>
        /// Chains to the injecting constructor with the concrete registry helper.
        /// </summary>
        public OfficeFix() 
            : this(new RegistryKeySetAndSave()) {}

        public OfficeFix(IRegistryKeySetAndSave registrySetAndSave)
        {
            _registrySetAndSave = registrySetAndSave;
        }

        /// <summary>
        /// The user name defaults to empty and is passed through unchanged; its meaning is left to
        /// Set.
        /// </summary>
        public bool Fix(string userName = "")
        {
            _log.Debug($"Disable WAM and revert to ADAL Office authentication");
            try
            {
                // Both writes pass the same key, value and shouldCreatePath: false, so they differ
                // only in the value name.
                _registrySetAndSave.Set(REG_KEY, REG_REF_KEY_ADAL, REG_KEY_VALUE, userName, shouldCreatePath: false);
                _registrySetAndSave.Set(REG_KEY, REG_REF_KEY_AADWAM, REG_KEY_VALUE, userName, shouldCreatePath: false);
            }
            catch (Exception e)
            {
                // Failures are logged only at Debug level and reported through the false return.
                _log.Debug($"Error enabling admin restrictions " + e.Message);
                return false;
            }
            return true;
        }
    }
}
