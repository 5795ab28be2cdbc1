/*
 * Sets the AlwaysShowMeetingControls policy value to 1 under both the Meetings and the Recommended
 * policy keys through RegistryKeySetAndSave. With no user name, the values go to the interactive
 * user's hive and then to the local machine hive; with a name, they go only to that user's hive.
 * All four writes share one value name and so one saved-reference file, which is filled by the
 * first such write that finds no record.
 */
using Microsoft.Win32;
using Serilog;
using SpotWin32Service.Registry;
using System;

namespace SpotWin32Service.Service
{
    public class Zoom : IZoom
    {
        private readonly ILogger Log = Serilog.Log.ForContext<Zoom>();
        private readonly IRegistryKeySetAndSave _registrySetAndSave;
        private const string MeetingsKey = @"SOFTWARE\Policies\Zoom\Zoom Meetings\Meetings";
        private const string RecommendedKey = @"SOFTWARE\Policies\Zoom\Zoom Meetings\Recommended\Meetings";
        private const string KeyName = "AlwaysShowMeetingControls";
        private const int KeyValue = 1;

        public Zoom() : this(new RegistryKeySetAndSave()) { }

        public Zoom(IRegistryKeySetAndSave registrySetAndSave)
        {
            _registrySetAndSave = registrySetAndSave;
        }

        public void ForceShowControlsPanel(string userName = "")
        {
            try
            {
                SetRegistryValuesOnHKCurrentUser(userName);
                // The local machine hive is written only for the interactive user, so naming a
                // user leaves machine policy untouched.
                if (string.IsNullOrEmpty(userName))
                    SetRegistryValuesOnHKLocalMachine();

            }
            catch (Exception e)
            {
                Log.Debug($"Error enabling admin restrictions {e.Message}");
            }
        }

        private void SetRegistryValuesOnHKCurrentUser(string userName)
        {
            _registrySetAndSave.Set(MeetingsKey, KeyName, KeyValue, userName);
            _registrySetAndSave.Set(RecommendedKey, KeyName, KeyValue, userName);
        }

        private void SetRegistryValuesOnHKLocalMachine()
        {
            _registrySetAndSave.Set(MeetingsKey, KeyName, KeyValue, string.Empty, true);
            _registrySetAndSave.Set(RecommendedKey, KeyName, KeyValue, string.Empty, true);
        }
    }
}
