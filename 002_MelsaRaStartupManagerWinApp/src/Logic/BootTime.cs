/*
 * Reads two boot facts and returns null instead of throwing when a fact cannot be read: the last
 * boot time from WMI's primary operating system record, and a boot duration summed from two
 * registry values under the session manager's power key.
 */
using System.Management;

namespace MelsaRa.StartupManager.WinApp.Logic
{
    public static class BootTime
    {
        private const string REGISTRY_POWER_KEY = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
        private const string REGISTRY_FWPOSTTIME_VALUE = "FwPOSTTime";
        private const string REGISTRY_TOTALHIBERNATETIME_VALUE = "TotalHibernateTime";

        public static DateTime? StartTime
        {
            get
            {
                try
                {
                    using ManagementObjectSearcher mos = new(new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'"));
                    // Only the first returned record is used, and an empty result falls through to
                    // null.
                    foreach (ManagementObject o in mos.Get())
                    {
                        // WMI gives a DMTF date string, which the converter turns into a local
                        // DateTime.
                        return ManagementDateTimeConverter.ToDateTime(o.Properties["LastBootUpTime"].Value.ToString());
                    }
                }
                catch { }
                return null;
            }
        }

        public static TimeSpan? Duration
        {
            get
            {
                try
                {
                    using Microsoft.Win32.RegistryKey? registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_POWER_KEY, false);
                    object? fwPostTimeValue = registryKey?.GetValue(REGISTRY_FWPOSTTIME_VALUE);
                    object? totalHibernateTimeValue = registryKey?.GetValue(REGISTRY_TOTALHIBERNATETIME_VALUE);
                    // Both values must exist, so if either is missing the whole duration is
                    // unknown rather than partly counted.
                    if ((fwPostTimeValue != null) && (totalHibernateTimeValue != null))
                    {
                        long fwPostTime = Convert.ToInt64(fwPostTimeValue);
                        long totalHibernateTime = Convert.ToInt64(totalHibernateTimeValue);
                        // The values are summed as milliseconds, so FwPOSTTime 3000 plus
                        // TotalHibernateTime 1500 gives 4.5 seconds.
                        return TimeSpan.FromMilliseconds(fwPostTime + totalHibernateTime);
                    }
                }
                catch { }
                return null;
            }
        }
    }
}
