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
    internal record struct NewStruct(OriginType Registry, bool Item2)
    {
        public OriginType Registry { readonly get; set; } = Registry;
        public bool Item2 { readonly get; set; } = Item2;
        public static implicit operator (OriginType, bool)(NewStruct value)
        {
            return (value.Registry, value.Item2);
        }

        public static implicit operator NewStruct((OriginType, bool) value)
        {
            return new NewStruct(value.Item1, value.Item2);
        }
    }
}
