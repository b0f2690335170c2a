/*
 * Wraps the WMI boot configuration provider in root\WMI. BcdStore opens a store through the static
 * OpenStore method of the BcdStore class, then binds to that store instance by its file path so it
 * can enumerate or create objects. BcdStoreAccessor binds one BcdObject of the system store by its
 * GUID and sets typed elements on it. Both send every WMI call through BcdStore.Invoke, which
 * fills the method's parameters by name and returns the out parameters, whose boolean ReturnValue
 * reports success.
 */
using System.Management;

namespace WinREsupport
{
    /// <summary>
    /// A boot configuration store, through the WMI class BcdStore.
    /// </summary>
    public class BcdStore
    {
        /// <summary>
        /// Read each time a store is opened or a path is bound, so a change affects only objects
        /// created afterwards.
        /// </summary>
        public static ManagementScope StaticScope { get; set; } = new ManagementScope(@"root\WMI");

        private readonly ManagementObject store;

        /// <summary>
        /// Opens the store in the given file; "" opens the system store.
        /// </summary>
        public BcdStore(string filePath)
        {
            using var storeClass = new ManagementClass(StaticScope, new ManagementPath("BcdStore"), null);
            // OpenStore is a static method, so it is invoked on the class; the returned Store is
            // an embedded object, and its FilePath is used to bind an instance whose methods can
            // be called.
            var result = Invoke(storeClass, "OpenStore", ("File", filePath));
            if (!(bool)result["ReturnValue"])
                throw new ManagementException($"The BCD store '{filePath}' could not be opened");
            var opened = (ManagementBaseObject)result["Store"];
            // For the system store the path becomes BcdStore.FilePath="".
            store = Bind($"BcdStore.FilePath=\"{Quote(opened["FilePath"])}\"");
        }

        public bool EnumerateObjects(uint type, out ManagementBaseObject[] objects)
        {
            var result = Invoke(store, "EnumerateObjects", ("Type", type));
            // A null Objects array is replaced by an empty one, so callers can iterate even when
            // the call fails.
            objects = (ManagementBaseObject[])result["Objects"] ?? Array.Empty<ManagementBaseObject>();
            return (bool)result["ReturnValue"];
        }

        public bool CreateObject(string id, uint type, out ManagementBaseObject createdObject)
        {
            var result = Invoke(store, "CreateObject", ("Id", id), ("Type", type));
            // Read even when ReturnValue is false, so it can then be null.
            createdObject = (ManagementBaseObject)result["Object"];
            return (bool)result["ReturnValue"];
        }

        /// <summary>
        /// The instance at a WMI object path such as BcdStore.FilePath="".
        /// </summary>
        internal static ManagementObject Bind(string objectPath) => new ManagementObject(StaticScope, new ManagementPath(objectPath), null);

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again: a"b becomes a\"b. Null gives "".
        /// </summary>
        internal static string Quote(object value) => value?.ToString()?.Replace(@"\", @"\\").Replace("\"", "\\\"") ?? string.Empty;

        /// <summary>
        /// Calls a WMI method with its named arguments and gives its out parameters.
        /// </summary>
        internal static ManagementBaseObject Invoke(ManagementObject target, string method, params (string Name, object Value)[] arguments)
        {
            // Parameters not named in arguments keep the defaults of the method's parameter
            // object.
            var parameters = target.GetMethodParameters(method);
            foreach (var (name, value) in arguments)
                parameters[name] = value;
            return target.InvokeMethod(method, parameters, null);
        }
    }

    /// <summary>
    /// Sets the elements of one object of the system store, through the WMI class BcdObject.
    /// </summary>
    public class BcdStoreAccessor
    {
        private readonly ManagementObject bcdObject;

        public BcdStoreAccessor(Guid id)
        {
            // The tripled braces put literal braces around the GUID's default hyphenated form,
            // giving Id="{...}"; StoreFilePath="" selects the system store.
            bcdObject = BcdStore.Bind($"BcdObject.Id=\"{{{id}}}\",StoreFilePath=\"\"");
        }

        public bool SetPartitionDevice(uint type, uint deviceType, string additionalOptions, string path) =>
            Set("SetPartitionDeviceElement", ("Type", type), ("DeviceType", deviceType), ("AdditionalOptions", additionalOptions), ("Path", path));

        public bool SetFileDevice(uint type, uint deviceType, string additionalOptions, string path, uint parentDeviceType, string parentAdditionalOptions, string parentPath) =>
            Set("SetFileDeviceElement", ("Type", type), ("DeviceType", deviceType), ("AdditionalOptions", additionalOptions), ("Path", path),
                ("ParentDeviceType", parentDeviceType), ("ParentAdditionalOptions", parentAdditionalOptions), ("ParentPath", parentPath));

        public bool SetString(uint type, string value) => Set("SetStringElement", ("Type", type), ("String", value));

        public bool SetInteger(uint type, ulong value) => Set("SetIntegerElement", ("Type", type), ("Integer", value));

        public bool SetBoolean(uint type, bool value) => Set("SetBooleanElement", ("Type", type), ("Boolean", value));

        /// <summary>
        /// WMI exceptions are not caught here and reach the caller.
        /// </summary>
        private bool Set(string method, params (string Name, object Value)[] arguments) =>
            (bool)BcdStore.Invoke(bcdObject, method, arguments)["ReturnValue"];
    }
}
