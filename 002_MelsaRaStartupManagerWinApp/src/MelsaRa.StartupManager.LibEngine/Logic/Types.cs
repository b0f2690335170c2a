/*
 * The kinds that describe an autostart entry: where it comes from, how it starts, whether its
 * program is there and how much it weighs on the start.
 */
using System;

namespace MelsaRa.StartupManager.LibEngine.Logic
{
    public enum OriginType
    {
        Unknown,
        Registry,
        FileSystem,
        TaskScheduler,
        Service,
        WindowsApps,
    }

    public enum ValidityType
    {
        Unknown,
        File,
        Incomplete,
        Invalid_Arguments,
        Invalid_MissingArguments,
        Invalid_NotSupported,
    }

    public enum StartupImpactType
    {
        NotMeasured,
        None,
        Low,
        Medium,
        High,
    }

    /// <summary>
    /// Every member is its own bit, as callers test them with HasFlag; Delayed is combined with
    /// Automatic.
    /// </summary>
    [Flags]
    public enum StartupModeType
    {
        Disabled = 1 << 0,
        Automatic = 1 << 1,
        Boot = 1 << 2,
        System = 1 << 3,
        Logon = 1 << 4,
        Time = 1 << 5,
        Event = 1 << 6,
        Idle = 1 << 7,
        Daily = 1 << 8,
        Weekly = 1 << 9,
        Manual = 1 << 10,
        Delayed = 1 << 11,
    }
}
