namespace MelsaRa.StartupManager.WinApp.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    ///   Every string passes through CustomResourceManager, which replaces the product placeholders.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new CustomResourceManager("MelsaRa.StartupManager.WinApp.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string About_Version => ResourceManager.GetString("About_Version", resourceCulture);
        public static string Clipboard_Notice => ResourceManager.GetString("Clipboard_Notice", resourceCulture);
        public static string AutostartItem_Status_Valid => ResourceManager.GetString("AutostartItem_Status_Valid", resourceCulture);
        public static string AutostartItem_Status_Invalid => ResourceManager.GetString("AutostartItem_Status_Invalid", resourceCulture);
        public static string AutostartItem_Status_InvalidCommandLine => ResourceManager.GetString("AutostartItem_Status_InvalidCommandLine", resourceCulture);
        public static string AutostartItem_Status_MissingCommandLine => ResourceManager.GetString("AutostartItem_Status_MissingCommandLine", resourceCulture);
        public static string AutostartItem_Status_NotSupported => ResourceManager.GetString("AutostartItem_Status_NotSupported", resourceCulture);
        public static string AutostartItem_Status_Unknown => ResourceManager.GetString("AutostartItem_Status_Unknown", resourceCulture);
        public static string AutostartItem_StartupMode_Disabled => ResourceManager.GetString("AutostartItem_StartupMode_Disabled", resourceCulture);
        public static string AutostartItem_StartupMode_Automatic => ResourceManager.GetString("AutostartItem_StartupMode_Automatic", resourceCulture);
        public static string AutostartItem_StartupMode_Manual => ResourceManager.GetString("AutostartItem_StartupMode_Manual", resourceCulture);
        public static string AutostartItem_StartupMode_Time => ResourceManager.GetString("AutostartItem_StartupMode_Time", resourceCulture);
        public static string AutostartItem_StartupMode_Event => ResourceManager.GetString("AutostartItem_StartupMode_Event", resourceCulture);
        public static string AutostartItem_StartupMode_Idle => ResourceManager.GetString("AutostartItem_StartupMode_Idle", resourceCulture);
        public static string AutostartItem_StartupMode_Daily => ResourceManager.GetString("AutostartItem_StartupMode_Daily", resourceCulture);
        public static string AutostartItem_StartupMode_Weekly => ResourceManager.GetString("AutostartItem_StartupMode_Weekly", resourceCulture);
        public static string AutostartItem_StartupMode_Boot => ResourceManager.GetString("AutostartItem_StartupMode_Boot", resourceCulture);
        public static string AutostartItem_StartupMode_System => ResourceManager.GetString("AutostartItem_StartupMode_System", resourceCulture);
        public static string AutostartItem_StartupMode_Logon => ResourceManager.GetString("AutostartItem_StartupMode_Logon", resourceCulture);
        public static string AutostartItem_StartupMode_Delayed_Template => ResourceManager.GetString("AutostartItem_StartupMode_Delayed_Template", resourceCulture);
        public static string OriginType_Registry => ResourceManager.GetString("OriginType_Registry", resourceCulture);
        public static string OriginType_FileSystem => ResourceManager.GetString("OriginType_FileSystem", resourceCulture);
        public static string OriginType_WindowsApps => ResourceManager.GetString("OriginType_WindowsApps", resourceCulture);
        public static string OriginType_TaskScheduler => ResourceManager.GetString("OriginType_TaskScheduler", resourceCulture);
        public static string OriginType_Service => ResourceManager.GetString("OriginType_Service", resourceCulture);
        public static string Search_SeeDescription => ResourceManager.GetString("Search_SeeDescription", resourceCulture);
        public static string Details_Name => ResourceManager.GetString("Details_Name", resourceCulture);
        public static string Details_VersionText => ResourceManager.GetString("Details_VersionText", resourceCulture);
        public static string Details_ComponentTypeText => ResourceManager.GetString("Details_ComponentTypeText", resourceCulture);
        public static string Details_PlatformText => ResourceManager.GetString("Details_PlatformText", resourceCulture);
        public static string Details_Publisher => ResourceManager.GetString("Details_Publisher", resourceCulture);
        public static string Details_InstalledDate => ResourceManager.GetString("Details_InstalledDate", resourceCulture);
        public static string Details_FileSizeApp => ResourceManager.GetString("Details_FileSizeApp", resourceCulture);
        public static string Details_FileSizeData => ResourceManager.GetString("Details_FileSizeData", resourceCulture);
        public static string Details_RegistryKeyPath => ResourceManager.GetString("Details_RegistryKeyPath", resourceCulture);
        public static string Details_RegistryValue => ResourceManager.GetString("Details_RegistryValue", resourceCulture);
        public static string Details_InstalledLocation => ResourceManager.GetString("Details_InstalledLocation", resourceCulture);
        public static string Details_ArgumentsLine => ResourceManager.GetString("Details_ArgumentsLine", resourceCulture);
        public static string Details_StatusText => ResourceManager.GetString("Details_StatusText", resourceCulture);
        public static string ChangeStartupDialog_Title => ResourceManager.GetString("ChangeStartupDialog_Title", resourceCulture);
        public static string ChangeStartupDialog_Service => ResourceManager.GetString("ChangeStartupDialog_Service", resourceCulture);
        public static string ChangeStartupDialog_StartupMode => ResourceManager.GetString("ChangeStartupDialog_StartupMode", resourceCulture);
        public static string Dialog_OK => ResourceManager.GetString("Dialog_OK", resourceCulture);
        public static string Dialog_Cancel => ResourceManager.GetString("Dialog_Cancel", resourceCulture);
        public static string MainWindow_LastBoot => ResourceManager.GetString("MainWindow_LastBoot", resourceCulture);
        public static string MainWindow_Origins => ResourceManager.GetString("MainWindow_Origins", resourceCulture);
        public static string MainWindow_Count => ResourceManager.GetString("MainWindow_Count", resourceCulture);
        public static string Column_Name => ResourceManager.GetString("Column_Name", resourceCulture);
        public static string Column_Origin => ResourceManager.GetString("Column_Origin", resourceCulture);
        public static string Column_StartupMode => ResourceManager.GetString("Column_StartupMode", resourceCulture);
        public static string Column_Status => ResourceManager.GetString("Column_Status", resourceCulture);
        public static string Column_Enabled => ResourceManager.GetString("Column_Enabled", resourceCulture);
        public static string Column_Selected => ResourceManager.GetString("Column_Selected", resourceCulture);
        public static string Toolbar_Copy => ResourceManager.GetString("Toolbar_Copy", resourceCulture);
        public static string Toolbar_Notepad => ResourceManager.GetString("Toolbar_Notepad", resourceCulture);
        public static string Toolbar_Save => ResourceManager.GetString("Toolbar_Save", resourceCulture);
        public static string Toolbar_Delete => ResourceManager.GetString("Toolbar_Delete", resourceCulture);
        public static string SaveDialog_Filter => ResourceManager.GetString("SaveDialog_Filter", resourceCulture);
    }
}
