/*
 * Facts about the running product, read from the process and its entry assembly.
 */
using System.Diagnostics;
using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config
{
    public static class Product
    {
        /// <summary>
        /// Major, minor and build of the entry assembly, e.g. "1.0.0".
        /// </summary>
        public static string VersionString => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? string.Empty;

        public static string ProcessName => Process.GetCurrentProcess().ProcessName;
    }
}
