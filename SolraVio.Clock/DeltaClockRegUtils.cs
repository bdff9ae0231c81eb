/*
 * Persists DeltaClock's state under a DeltaClock subkey of the key it is given: the last sync time
 * and the delta as QWord tick counts, and the last answering server as a string. Loads swallow
 * every exception and return a default (zero ticks, TimeSpan.Zero, null), so a missing or wrongly
 * typed value reads as nothing stored; saves let exceptions through to the caller.
 */
using System;
using Microsoft.Win32;

namespace SolraVio.Clock
{
    internal class DeltaClockRegUtils
    {
        private const string DeltaClockSubkey = "DeltaClock";
        private const string LastSynchronizationTimeParamName = "LastSynchronizationClock";
        private const string DeltaTimeParamName = "DeltaClock";
        private const string LastGoodNtpParamName = "LastNtpServer";
        private readonly RegistryKey _settingsRegistryKey;

        public DeltaClockRegUtils(RegistryKey settingsRegistryKey)
        {
            // CreateSubKey opens the subkey or creates it, so the given key must be writable.
            _settingsRegistryKey = settingsRegistryKey.CreateSubKey(DeltaClockSubkey);
        }

        public DateTime LoadLastSynchronizationTime()
        {
            try
            {
                // The cast succeeds only for a QWord value, which the registry returns as a long.
                var r = (long)_settingsRegistryKey.GetValue(LastSynchronizationTimeParamName);
                return new DateTime(r, DateTimeKind.Utc);
            }
            catch (Exception)
            {
                return new DateTime(0, DateTimeKind.Utc);
            }
        }

        public void SaveLastSynchronizationTime(DateTime time)
        {
            _settingsRegistryKey.SetValue(LastSynchronizationTimeParamName, time.Ticks, RegistryValueKind.QWord);
        }

        public TimeSpan LoadDeltaTime()
        {
            try
            {
                return new TimeSpan((long)_settingsRegistryKey.GetValue(DeltaTimeParamName));
            }
            catch (Exception)
            {
                return TimeSpan.Zero;
            }
        }

        public void SaveDeltaTime(TimeSpan delta)
        {
            _settingsRegistryKey.SetValue(DeltaTimeParamName, delta.Ticks, RegistryValueKind.QWord);
        }

        public string LoadLastGoodNtpServer()
        {
            try
            {
                return _settingsRegistryKey.GetValue(LastGoodNtpParamName) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void SaveLastGoodNtpServer(string ntpServerName)
        {
            _settingsRegistryKey.SetValue(LastGoodNtpParamName, ntpServerName, RegistryValueKind.String);
        }
    }
}
