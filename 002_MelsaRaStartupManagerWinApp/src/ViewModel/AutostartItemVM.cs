/*
 * Wraps one autostart item for WPF binding. It exposes the item's data with null-safe defaults,
 * localized status and mode texts, sort keys, search highlighting and a lazily loaded icon.
 * GetInfos reads this class's own properties through reflection, in the order of a resource-driven
 * ProfileItems list, and builds label and content rows. Setting IsEnabled writes a new StartupMode
 * back into the wrapped item and raises change notifications for every property derived from that
 * mode. Icons are cached per instance, with one shared fallback image. Two helper types turn GDI
 * bitmaps into frozen WPF images and declare a shell32 import.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using MelsaRa.StartupManager.LibEngine.Logic;
using MelsaRa.StartupManager.WinApp.Logic;
using MelsaRa.StartupManager.WinApp.Properties;
using MelsaRa.StartupManager.WinApp.UI.Dialogs;
using Bitmap = System.Drawing.Bitmap;
using Icon = System.Drawing.Icon;

namespace MelsaRa.StartupManager.WinApp.ViewModel
{
    /// <summary>
    /// View-model for a single item. The parent list is kept only so that a change in selection can
    /// ask it to recompute its statistics.
    /// </summary>
    public class AutostartItemVM : ObservableObject
    {
        /// <summary>
        /// May be null. The Selected setter reaches it through a null-conditional call.
        /// </summary>
        private AutostartItemListVM ParentList;
        private bool _Selected;
        /// <summary>
        /// Cached logo for this instance. It is filled on the first read of LogoBitmap with either
        /// a real image or the neutral fallback, and no member of this class clears it afterwards.
        /// </summary>
        private BitmapImage _LogoBitmap;
        /// <summary>
        /// Static, so every instance shares the same fallback image once it has been built.
        /// </summary>
        private static BitmapImage _LogoBitmapNeutral;

        /// <summary>
        /// Each ProfileItems entry either marks a separator or names a public property of this
        /// class whose value is read by reflection. Only non-empty string values become rows. A
        /// separator becomes an empty Info, but only after at least one row and never twice in a
        /// row. Example: entries [Name="A", sep, sep, Publisher="", sep, VersionText="1"] give rows
        /// A, blank, 1. A separator can still be left at the end when every later value is empty.
        /// Any exception makes the whole result null.
        /// </summary>
        public List<Info> GetInfos()
        {
            try
            {
                var result = new List<Info>();
                var properties = new ProfileItems(Resources.ResourceManager);

                bool separatorAdded = false;
                int itemsAdded = 0;
                foreach (var property in properties)
                {
                    if (ProfileItems.IsSeparator(property.Key))
                    {
                        // This condition stops a list from starting with a blank row and stops
                        // consecutive blank rows.
                        if (itemsAdded != 0 && !separatorAdded)
                        {
                            result.Add(new Info());
                            separatorAdded = true;
                        }

                        continue;
                    }

                    // If the entry names no existing property, GetProperty returns null and the
                    // call throws. The catch below then turns the whole result into null.
                    // Non-string values fail the string test and are skipped.
                    object value = typeof(AutostartItemVM).GetProperty(property.Name).GetValue(this, null);
                    if (!string.IsNullOrEmpty(value as string))
                    {
                        var info = new Info()
                        {
                            Label = property?.Label ?? string.Empty,
                            Content = (string)value
                        };
                        result.Add(info);

                        itemsAdded++;
                        // Resetting the flag lets the next separator entry add a blank row again.
                        separatorAdded = false;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Error while adding elements", ex);
                return null;
            }
        }

        /// <summary>
        /// One label and content row for the details view and the clipboard. With both strings
        /// empty by default, a plain new Info() serves as the separator row and reports IsValid
        /// false.
        /// </summary>
        public class Info
        {
            public string Label { get; set; } = string.Empty;

            public string Content { get; set; } = string.Empty;

            /// <summary>
            /// Both texts must be non-empty. The attribute lets the compiler treat Label and
            /// Content as non-null when this returns true.
            /// </summary>
            [MemberNotNullWhen(true, nameof(Label), nameof(Content))]
            public bool IsValid => !string.IsNullOrEmpty(Label) && !string.IsNullOrEmpty(Content);

            /// <summary>
            /// Returns the info with the format.
            /// Format (3 lines):
            ///     Label: Content1
            ///            Content2
            ///            Content3
            /// </summary>
            public string GetClipboardText(int indent)
            {
                string sResult = "";
                try
                {
                    // The content is split on CR and LF with empty pieces dropped, so CRLF pairs
                    // do not produce blank lines. Empty content gives an empty result.
                    var sValues = new List<string>();
                    sValues.AddRange(Content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));

                    string sLabel = Label;
                    foreach (string sValue in sValues)
                    {
                        if (sResult.Length > 0)
                            sResult += Environment.NewLine;
                        // Format order is label, indent spaces, one space, value. Example: Label
                        // "Path:", indent 2, Content "a\r\nb" gives "Path:   a" and then a line of
                        // eight spaces followed by "b".
                        sResult += string.Format("{0}{2} {1}", sLabel, sValue, new string(' ', indent));
                        // After the first line the label is replaced by spaces of the same length,
                        // so continuation lines line up under the first value.
                        sLabel = new string(' ', Label.Length);
                    }
                }

                catch (Exception ex)
                {
                    // On error the text built so far is still returned.
                    Internals.Log?.Error("Error getting clipboard text", ex);
                }

                return sResult;
            }
        }

        public AutostartItem AutostartItem { get; set; }

        /// <summary>
        /// Matching compares this value against lowercased text without changing the value itself,
        /// so only lowercase search text can match.
        /// </summary>
        public string SearchText { get; set; } = string.Empty;

        public AutostartItemVM(AutostartItemListVM parentList, AutostartItem appPackage)
        {
            Init(parentList, appPackage);
        }

        private void Init(AutostartItemListVM parentList, AutostartItem appPackage)
        {
            ParentList = parentList;
            AutostartItem = appPackage;
        }

        /// <summary>
        /// Returns false when no item is wrapped, and otherwise whatever the item's own Delete
        /// reports.
        /// </summary>
        public bool Delete()
        {
            return AutostartItem?.Delete() ?? false;
        }

        public bool Selected
        {
            get => _Selected;
            // Notification and the parent's statistics update happen only on a real change, so
            // setting the same value again costs nothing.
            set
            {
                if (_Selected != value)
                {
                    _Selected = value;
                    RaisePropertyChanged(nameof(Selected));
                    ParentList?.UpdateStats();
                }
            }
        }

        public string StatusText
        {
            // A missing item or a validity not listed here falls through to the Unknown text.
            get
            {  
                if (AutostartItem?.Validity == ValidityType.Incomplete)
                {
                    return Resources.AutostartItem_Status_Invalid;
                }
                if (AutostartItem?.Validity == ValidityType.File)
                {
                    return Resources.AutostartItem_Status_Valid;
                }
                if (AutostartItem?.Validity == ValidityType.Invalid_Arguments)
                {
                    return Resources.AutostartItem_Status_InvalidCommandLine;
                }
                if (AutostartItem?.Validity == ValidityType.Invalid_MissingArguments)
                {
                    return Resources.AutostartItem_Status_MissingCommandLine;
                }
                if (AutostartItem?.Validity == ValidityType.Invalid_NotSupported)
                {
                    return Resources.AutostartItem_Status_NotSupported;
                }

                return Resources.AutostartItem_Status_Unknown;
            }
        }

        /// <summary>
        /// Plain auto-property that raises no change notification when assigned.
        /// </summary>
        public bool IsVisible { get; set; } = false;

        public bool IsValid => AutostartItem?.IsValid ?? false;

        public bool CanChangeState => AutostartItem?.CanChangeState ?? false;

        /// <summary>
        /// Case-insensitive prefix test on the publisher; an empty publisher counts as false.
        /// </summary>
        public bool IsMicrosoftApp => !string.IsNullOrEmpty(Publisher) && Publisher.StartsWith("Microsoft", StringComparison.InvariantCultureIgnoreCase);

        public DateTime? LastUsedDate => AutostartItem?.LastUsedDate;

        public int PackageUsersCount => 0;

        public StartupImpactType? StartupImpact => AutostartItem?.StartupImpact;

        public int StartupImpactValue => AutostartItem?.StartupImpactValue ?? 0;

        /// <summary>
        /// Scales the raw impact value by ten, for example 7 becomes 70.
        /// </summary>
        public int StartupImpactValueAsPercent => StartupImpactValue * 10;

        public string Fullname => AutostartItem?.Name ?? string.Empty;

        public string Name => AutostartItem?.DisplayName ?? string.Empty;

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Reading returns false when no item is wrapped.
        /// </summary>
        public bool IsEnabled
        {
            get => AutostartItem?.IsEnabled ?? false;
            set
            {
                // For services the requested value is ignored. A dialog lets the user pick any
                // startup mode, and the change is applied only when the dialog returns true and
                // the mode actually differs.
                if (AutostartItem?.IsService ?? false)
                {
                    var dialog = new ChangeStartupDialog
                    {
                        ServiceName = AutostartItem.Name,
                        StartupMode = AutostartItem.StartupMode
                    };
                    if (dialog.ShowDialog().GetValueOrDefault() && AutostartItem.StartupMode != dialog.StartupMode)
                    {
                        AutostartItem.StartupMode = dialog.StartupMode;
                        // These derived properties all read StartupMode, so they must be refreshed
                        // together with it.
                        RaisePropertyChanged(nameof(IsEnabled));
                        RaisePropertyChanged(nameof(StartupMode));
                        RaisePropertyChanged(nameof(StartupModeText));
                        RaisePropertyChanged(nameof(StartupModeSymbol));
                    }
                    return;
                }
                if (AutostartItem != null)
                {
                    // "On" means Logon for registry entries and Automatic for everything else. A
                    // non-registry item in Manual mode therefore counts as off, so setting false
                    // leaves it unchanged, while setting true switches it to Automatic.
                    bool bOrgState = AutostartItem.IsRegistryEntry ? AutostartItem.StartupMode == StartupModeType.Logon : AutostartItem.StartupMode == StartupModeType.Automatic;
                    if (value != bOrgState)
                    {
                        // Enabling restores the origin's "on" mode; disabling always writes
                        // Disabled.
                        AutostartItem.StartupMode = value
                            ? AutostartItem.IsRegistryEntry ? StartupModeType.Logon : StartupModeType.Automatic
                            : StartupModeType.Disabled;
                        RaisePropertyChanged(nameof(IsEnabled));
                        RaisePropertyChanged(nameof(StartupMode));
                        RaisePropertyChanged(nameof(StartupModeText));
                        RaisePropertyChanged(nameof(StartupModeSymbol));
                    }
                }
            }
        }

        public StartupModeType? StartupMode => AutostartItem?.StartupMode;

        /// <summary>
        /// The name with search hits wrapped in highlight tags, plus a hint when the search text
        /// also occurs in the install location.
        /// </summary>
        public string NameWithSearch => FindSearchText(Name, true);

        /// <summary>
        /// Invalid items get -1 and sort before every valid mode when ascending. Valid items sort
        /// by the numeric value of their mode, with 0 when there is none.
        /// </summary>
        public int StatusSort => IsValid ? (int)(StartupMode ?? 0) : -1;

        /// <summary>
        /// Builds a string key: validity digit, then a mode letter, then an origin digit, then the
        /// name. Ordinal string sorting therefore groups invalid items first, then by the fixed
        /// mode order below, then by origin, then by name. Example: a valid Logon registry item
        /// "Foo" gives "1E1Foo". An unknown origin adds no digit, giving "1EFoo".
        /// </summary>
        public string StartupSort
        {
            get
            {
                string startup = !IsValid ? "0" : "1";
                switch (StartupMode)
                {
                    case StartupModeType.Disabled:
                        startup += "A";
                        break;

                    case StartupModeType.Automatic:
                        startup += "B";
                        break;

                    case StartupModeType.Boot:
                        startup += "C";
                        break;

                    case StartupModeType.System:
                        startup += "D";
                        break;

                    case StartupModeType.Logon:
                        startup += "E";
                        break;

                    case StartupModeType.Time:
                        startup += "F";
                        break;

                    case StartupModeType.Event:
                        startup += "G";
                        break;

                    case StartupModeType.Idle:
                        startup += "H";
                        break;

                    case StartupModeType.Daily:
                        startup += "I";
                        break;

                    case StartupModeType.Weekly:
                        startup += "J";
                        break;

                    case StartupModeType.Manual:
                        startup += "K";
                        break;

                    case StartupModeType.Delayed:
                        startup += "L";
                        break;

                    default:
                        startup += "Z";
                        break;
                }

                switch (Origin)
                {
                    case OriginType.Registry:
                        startup += "1";
                        break;

                    case OriginType.FileSystem:
                        startup += "2";
                        break;

                    case OriginType.TaskScheduler:
                        startup += "3";
                        break;

                    case OriginType.Service:
                        startup += "4";
                        break;

                    case OriginType.WindowsApps:
                        startup += "5";
                        break;

                    default:
                        break;
                }

                startup += Name;

                return startup;
            }
        }

        /// <summary>
        /// Without search text this returns the text unchanged, or an empty string for null. Only
        /// the name variant passes true, so the location hint is added only there.
        /// </summary>
        private string FindSearchText(string text, bool checkForDescription)
        {
            if (!string.IsNullOrEmpty(SearchText) && text != null)
            {
                string s = HighlightText(text, SearchText);

                // The install location is lowercased and compared with the search text as given,
                // which mirrors the rule used in HighlightText.
                if (checkForDescription && InstalledLocation != null && InstalledLocation.ToLower().IndexOf(SearchText) >= 0)
                {
                    s += Resources.Search_SeeDescription;
                }

                return s;
            }

            return text ?? string.Empty;
        }

        public OriginType Origin => AutostartItem?.Origin ?? OriginType.Unknown;

        /// <summary>
        /// Localized origin label; unknown origins give an empty string.
        /// </summary>
        public string OriginName =>
            Origin switch
            {
                OriginType.Registry => Resources.OriginType_Registry,
                OriginType.FileSystem => Resources.OriginType_FileSystem,
                OriginType.WindowsApps => Resources.OriginType_WindowsApps,
                OriginType.TaskScheduler => Resources.OriginType_TaskScheduler,
                OriginType.Service => Resources.OriginType_Service,
                _ => string.Empty,
            };

        public string Publisher => AutostartItem?.Publisher ?? string.Empty;

        /// <summary>
        /// Same mapping as OriginName except that Windows apps have no entry here and therefore
        /// show an empty type text.
        /// </summary>
        public string ComponentTypeText =>
            Origin switch
            {
                OriginType.Registry => Resources.OriginType_Registry,
                OriginType.FileSystem => Resources.OriginType_FileSystem,
                OriginType.TaskScheduler => Resources.OriginType_TaskScheduler,
                OriginType.Service => Resources.OriginType_Service,
                _ => string.Empty,
            };

        /// <summary>
        /// Unlike its neighbours this can be null; FindSearchText and ExtractAssociatedIcon both
        /// handle null.
        /// </summary>
        public string InstalledLocation => AutostartItem?.InstalledLocation;

        public string InstalledLocationWithSearch => FindSearchText(InstalledLocation, false);

        public string VersionText => AutostartItem?.VersionText ?? string.Empty;

        public string PlatformText => AutostartItem?.PlatformText ?? string.Empty;

        public string ArgumentsLine => AutostartItem?.ArgumentsLine ?? string.Empty;

        public string RegistryKeyPath => AutostartItem?.RegistryKeyPath ?? string.Empty;

        public string RegistryValue => AutostartItem?.RegistryValue ?? string.Empty;

        public DateTime? InstalledDate => AutostartItem?.InstalledDate;

        public long FileSizeApp => AutostartItem?.FileSizeApp ?? 0;

        public long FileSizeData => AutostartItem?.FileSizeData ?? 0;

        public string Description => AutostartItem?.Description ?? string.Empty;

        /// <summary>
        /// Highlights matches in the description without adding the location hint.
        /// </summary>
        public string DescriptionWithSearch => HighlightText(Description, SearchText);

        public long TotalSize => FileSizeApp + FileSizeData;

        public IProgress<int> Progress { get; set; }

        /// <summary>
        /// Raises notifications only for the size properties, for example after the sizes of the
        /// wrapped item have been recalculated.
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged(nameof(FileSizeApp));
            RaisePropertyChanged(nameof(FileSizeData));
            RaisePropertyChanged(nameof(TotalSize));
        }

        /// <summary>
        /// Wraps every case-insensitive occurrence of the search text in &lt;hl&gt; tags and keeps
        /// the original casing. After each hit the rest of the text is scanned, so matches never
        /// overlap. Example: "FooBar foo" with "foo" gives "&lt;hl&gt;Foo&lt;/hl&gt;Bar
        /// &lt;hl&gt;foo&lt;/hl&gt;". Null or empty input is returned unchanged.
        /// </summary>
        private string HighlightText(string text, string search)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
            {
                return text;
            }

            string rc = string.Empty;
            int inx;

            // The remaining text is lowercased again on every pass; the substring indexes come
            // from that lowercased copy.
            while ((inx = text.ToLower().IndexOf(search)) != -1)
            {
                rc += text.Substring(0, inx);
                rc += "<hl>";
                rc += text.Substring(inx, search.Length);
                rc += "</hl>";
                text = text.Substring(inx + search.Length);
            }

            rc += text;

            return rc;
        }

        /// <summary>
        /// Built on first use from the associated icon of msiexec.exe in the system folder. Any
        /// error there is swallowed, and a packaged placeholder icon is used instead.
        /// </summary>
        private static BitmapImage LogoBitmapNeutral
        {
            get
            {
                if (_LogoBitmapNeutral == null)
                {
                    try
                    {
                        _LogoBitmapNeutral = Icon.ExtractAssociatedIcon(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"))?.ToBitmap()?.ToBitmapImage();
                    }
                    catch
                    {
                    }

                    if (_LogoBitmapNeutral == null)
                    {
                        _LogoBitmapNeutral = AppIcon.GetIcon("pack://application:,,,/;component/Resources/placeholders/install-neutral.ico");
                    }
                }

                return _LogoBitmapNeutral;
            }
        }

        /// <summary>
        /// Computed once and then cached. Windows apps load their logo file; other items use the
        /// icon associated with their install location. Anything that yields no image, or throws,
        /// falls back to the shared neutral icon.
        /// </summary>
        public BitmapImage LogoBitmap
        {
            get
            {
                try
                {
                    if (_LogoBitmap == null)
                    {
                        if (AutostartItem?.IsWindowsApp ?? false)
                        {
                            // When the logo file is missing nothing is loaded here, and the null
                            // check below supplies the fallback.
                            if (File.Exists(AutostartItem.LogoPath))
                            {
                                _LogoBitmap = LoadImageToMemory(AutostartItem.LogoPath);
                            }
                        }
                        else
                        {
                            // The GDI icon and bitmap are disposed right after conversion; the
                            // resulting BitmapImage keeps its own decoded pixels.
                            using var icon = ExtractAssociatedIcon(AutostartItem?.InstalledLocation);
                            using var bitmap = icon?.ToBitmap();
                            _LogoBitmap = bitmap?.ToBitmapImage();
                        }

                        if (_LogoBitmap == null)
                        {
                            // Take the default icon
                            _LogoBitmap = LogoBitmapNeutral;
                        }
                    }
                }
                catch
                {
                    _LogoBitmap = LogoBitmapNeutral;
                }

                return _LogoBitmap;
            }
        }

        /// <summary>
        /// Non-Windows apps get a transparent background. Windows apps parse their BackgroundColor
        /// string through the WPF ColorConverter. A new brush is created on every read.
        /// </summary>
        public SolidColorBrush AppIconBackgroundColorBrush
        {
            get
            {
                if (!(AutostartItem?.IsWindowsApp ?? false))
                {
                    return new SolidColorBrush(Colors.Transparent);
                }

                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(AutostartItem.BackgroundColor));
            }
        }

        /// <summary>
        /// A null path, or the bare name msiexec.exe, gives null, so LogoBitmap falls back to the
        /// neutral image. For a missing file, the first .exe or .dll found anywhere under its
        /// folder is used instead. The suffix test is case-sensitive, and errors during that search
        /// are swallowed. Index 0 uses the managed System.Drawing call; other indexes use the
        /// shell32 import and wrap the returned handle.
        /// </summary>
        private static Icon ExtractAssociatedIcon(string? filePath, int index = 0)
        {
            if (filePath == null)
            {
                return null;
            }
            if (filePath.Equals("msiexec.exe", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            if (!File.Exists(filePath))
            {
                try
                {
                    string? folderPath = Path.GetDirectoryName(filePath);

                    if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
                    {
                        var exeFiles = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories).Where(s => s.EndsWith(".exe") || s.EndsWith(".dll")).ToArray();
                        if (exeFiles.Length > 0)
                        {
                            // The recursive call uses the default index 0, so a file found here is
                            // handled by the managed call.
                            return ExtractAssociatedIcon(exeFiles[0]);
                        }
                    }
                }
                catch
                {
                }

                return null;
            }

            if (index == 0)
            {
                return Icon.ExtractAssociatedIcon(filePath);
            }

            var sb = new System.Text.StringBuilder();
            sb.Append(filePath);

            ushort uicon;
            IntPtr handle = NativeMethods.ExtractAssociatedIcon(new IntPtr(0), sb, out uicon);

            return Icon.FromHandle(handle);
        }

        /// <summary>
        /// Copies the file into a memory stream and decodes it during EndInit because of OnLoad
        /// caching. Both streams are then closed, so the image holds no open handle on the file.
        /// Any failure returns null, which LogoBitmap turns into the neutral icon.
        /// </summary>
        private BitmapImage LoadImageToMemory(string path)
        {
            var bmp = new BitmapImage();
            try
            {
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                using var fileStream = File.Open(path, FileMode.Open, FileAccess.Read);
                bmp.StreamSource = new MemoryStream();
                fileStream.CopyTo(bmp.StreamSource);
                bmp.StreamSource.Position = 0;
                bmp.EndInit();
                bmp.StreamSource.Close();
                bmp.StreamSource.Dispose();
            }
            catch
            {
                bmp = null;
            }

            return bmp;
        }

        /// <summary>
        /// The mode is read as flags, and the first match in this fixed order decides the text.
        /// Delayed is added on top by formatting the chosen text into the delayed template. For
        /// example, Automatic with Delayed gives the automatic text inside that template. Without a
        /// wrapped item the result is empty.
        /// </summary>
        public string StartupModeText
        {
            get
            {
                string result = string.Empty;

                if (AutostartItem != null)
                {
                    if (AutostartItem.StartupMode.HasFlag(StartupModeType.Disabled))
                    {
                        result = Resources.AutostartItem_StartupMode_Disabled;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Automatic))
                    {
                        result = Resources.AutostartItem_StartupMode_Automatic;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Manual))
                    {
                        result = Resources.AutostartItem_StartupMode_Manual;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Time))
                    {
                        result = Resources.AutostartItem_StartupMode_Time;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Event))
                    {
                        result = Resources.AutostartItem_StartupMode_Event;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Idle))
                    {
                        result = Resources.AutostartItem_StartupMode_Idle;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Daily))
                    {
                        result = Resources.AutostartItem_StartupMode_Daily;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Weekly))
                    {
                        result = Resources.AutostartItem_StartupMode_Weekly;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Boot))
                    {
                        result = Resources.AutostartItem_StartupMode_Boot;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.System))
                    {
                        result = Resources.AutostartItem_StartupMode_System;
                    }
                    else if (AutostartItem.StartupMode.HasFlag(StartupModeType.Logon))
                    {
                        result = Resources.AutostartItem_StartupMode_Logon;
                    }

                    if (AutostartItem.StartupMode.HasFlag(StartupModeType.Delayed))
                    {
                        result = string.Format(Resources.AutostartItem_StartupMode_Delayed_Template, result);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Disabled or Manual show the disabled symbol. Every other mode, and a missing item, show
        /// the enabled symbol.
        /// </summary>
        public StartupModeSymbolType StartupModeSymbol
        {
            get
            {
                if (AutostartItem != null)
                {
                    if (AutostartItem.StartupMode.HasFlag(StartupModeType.Disabled) ||
                        AutostartItem.StartupMode.HasFlag(StartupModeType.Manual))
                    {
                        return StartupModeSymbolType.Disabled;
                    }
                }

                return StartupModeSymbolType.Enabled;
            }
        }
    }

    /// <summary>
    /// Extension that turns a GDI bitmap into a WPF BitmapImage.
    /// </summary>
    public static class Extensions
    {
        public static BitmapImage ToBitmapImage(this Bitmap bitmap)
        {
            // The bitmap is encoded as PNG in memory. OnLoad caching decodes it during EndInit, so
            // disposing the stream on return leaves the image intact. Freeze makes the image
            // read-only and usable from any thread.
            using var memory = new MemoryStream();
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            memory.Position = 0;

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memory;
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.Freeze();

            return bitmapImage;
        }
    }

    /// <summary>
    /// Declares the Unicode shell32 ExtractAssociatedIcon, which returns an icon handle and writes
    /// the icon index into the out parameter.
    /// </summary>
    internal class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "ExtractAssociatedIcon", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern IntPtr ExtractAssociatedIcon(IntPtr hInst, System.Text.StringBuilder lpIconPath, out ushort lpiIcon);
    }
}
