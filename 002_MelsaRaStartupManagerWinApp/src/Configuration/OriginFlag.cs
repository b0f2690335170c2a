/*
 * Pairs an entry's origin with a flag in a small value type that converts implicitly to and from
 * an (OriginType, bool) tuple, so either form can be passed where the other is expected.
 */
using MelsaRa.Shared.Lib.Base;
using MelsaRa.StartupManager.LibEngine.Logic;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelsaRa.StartupManager.WinApp.Configuration
{
    internal record struct OriginFlag(OriginType Origin, bool Flag)
    {
        public OriginType Origin { readonly get; set; } = Origin;
        public bool Flag { readonly get; set; } = Flag;
        public static implicit operator (OriginType, bool)(OriginFlag value)
        {
            return (value.Origin, value.Flag);
        }

        public static implicit operator OriginFlag((OriginType, bool) value)
        {
            return new OriginFlag(value.Item1, value.Item2);
        }
    }
}
