/*
 * Attaches an ISO file read-only through virtdisk.dll, finds the volume Windows creates for it and
 * mounts that volume at a caller-chosen mount point. The calls must come in order:
 * AttachVirtualDisk opens and attaches the file and keeps the handle, FindVirtualDiskVolumePath
 * uses that handle to learn the disk's device and searches the system's volumes for one on the
 * same device, and MountVirtualDiskToDriveLetter takes the volume path found. DetachVirtualDisk
 * undoes these steps in reverse. The handle and the mount point are the state these methods share.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace WinREsupport
{
    /// <summary>
    /// Attaches an ISO file read-only through virtdisk.dll and mounts its volume at a drive letter.
    /// </summary>
    public class VirtualDiskSupport
    {
        /// <summary>
        /// The device id and the vendor GUID below go together into VIRTUAL_STORAGE_TYPE, so that
        /// OpenVirtualDisk opens the file as an ISO.
        /// </summary>
        private const int VIRTUAL_STORAGE_TYPE_DEVICE_ISO = 1;
        private static readonly Guid VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT = new Guid("ec984aec-a0f9-47e9-901f-71415a66345b");
        /// <summary>
        /// The disk is opened with read access only and attached read-only. It also gets no drive
        /// letter of its own, so it only becomes reachable once MountVirtualDiskToDriveLetter runs.
        /// </summary>
        private const int VIRTUAL_DISK_ACCESS_READ = 0x000d0000;
        private const int ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY = 0x1;
        private const int ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER = 0x2;

        /// <summary>
        /// Set by OpenVirtualDisk in AttachVirtualDisk. IntPtr.Zero means there is nothing to
        /// detach or close.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Set only after SetVolumeMountPoint succeeds, so DetachVirtualDisk removes only a mount
        /// point this instance created.
        /// </summary>
        private string? mountPoint;

        public void AttachVirtualDisk(string filename)
        {
            var storageType = new VIRTUAL_STORAGE_TYPE { DeviceId = VIRTUAL_STORAGE_TYPE_DEVICE_ISO, VendorId = VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT };
            Check(OpenVirtualDisk(ref storageType, filename, VIRTUAL_DISK_ACCESS_READ, 0, IntPtr.Zero, out handle));

            var parameters = new ATTACH_VIRTUAL_DISK_PARAMETERS { Version = 1 };
            // If the attach fails after the open succeeded, the handle stays set, so a later
            // DetachVirtualDisk still closes it.
            Check(AttachVirtualDisk(handle, IntPtr.Zero, ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY | ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER, 0, ref parameters, IntPtr.Zero));
        }

        /// <summary>
        /// The volume (\\?\Volume{...}\) on the attached disk, found by its device; null when none
        /// has arrived within a few seconds.
        /// </summary>
        public string? FindVirtualDiskVolumePath()
        {
            var physicalPath = new StringBuilder(260);
            // The API takes the buffer size in bytes, not characters: 260 chars × 2 = 520.
            int size = physicalPath.Capacity * sizeof(char);
            Check(GetVirtualDiskPhysicalPath(handle, ref size, physicalPath));
            // The \\.\ prefix is removed because QueryDosDevice takes a bare DOS device name,
            // which it resolves to an NT device path.
            string diskDevice = QueryDevice(physicalPath.ToString().Replace(@"\\.\", ""));

            // The volume may arrive some time after the attach. So the volume list is scanned up
            // to 20 times, with 250 ms between scans, about 5 seconds in all.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                var volume = new StringBuilder(260);
                IntPtr find = FindFirstVolume(volume, volume.Capacity);
                // FindFirstVolume returns INVALID_HANDLE_VALUE (-1) when it fails; that scan is
                // then skipped and the loop sleeps and tries again.
                if (find != new IntPtr(-1))
                {
                    try
                    {
                        do
                        {
                            var name = volume.ToString();
                            // Volume names look like \\?\Volume{...}\. Dropping the first four
                            // characters and the trailing backslash leaves the DOS name
                            // QueryDosDevice accepts. A volume matches when it resolves to the
                            // same device string as the disk.
                            if (QueryDevice(name.Substring(4).TrimEnd('\\')) == diskDevice)
                                return name;
                        }
                        while (FindNextVolume(find, volume, volume.Capacity));
                    }
                    finally
                    {
                        // Runs on the early return too, so the search handle is closed whether or
                        // not a match was found.
                        FindVolumeClose(find);
                    }
                }
                Thread.Sleep(250);
            }
            return null;
        }

        public void MountVirtualDiskToDriveLetter(string volumePath, string mountpoint)
        {
            // SetLastError is set on the import, so the Win32Exception without arguments reports
            // this call's error code.
            if (!SetVolumeMountPoint(mountpoint, volumePath))
                throw new Win32Exception();
            mountPoint = mountpoint;
        }

        public void DetachVirtualDisk()
        {
            // Runs in reverse order of setup: the mount point goes first, then the disk is
            // detached and closed. Each step runs only when its field is set and resets the field
            // afterwards, so repeated calls do nothing more. The native return values are not
            // checked.
            if (mountPoint != null)
            {
                DeleteVolumeMountPoint(mountPoint);
                mountPoint = null;
            }
            if (handle != IntPtr.Zero)
            {
                DetachVirtualDisk(handle, 0, 0);
                CloseHandle(handle);
                handle = IntPtr.Zero;
            }
        }

        private static string QueryDevice(string dosName)
        {
            var target = new StringBuilder(1024);
            // The result is empty when the name cannot be resolved.
            return QueryDosDevice(dosName, target, target.Capacity) > 0 ? target.ToString() : string.Empty;
        }

        private static void Check(int error)
        {
            // The virtdisk functions return a Win32 error code directly, with 0 meaning success,
            // instead of going through the last-error value.
            if (error != 0)
                throw new Win32Exception(error);
        }

        /// <summary>
        /// The fields are laid out in the order of the native struct: the device id, then the
        /// vendor GUID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct VIRTUAL_STORAGE_TYPE
        {
            public int DeviceId;
            public Guid VendorId;
        }

        /// <summary>
        /// Version 1 of the attach parameters carries only a reserved field, which stays 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ATTACH_VIRTUAL_DISK_PARAMETERS
        {
            public int Version;
            public int Reserved;
        }

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDisk(ref VIRTUAL_STORAGE_TYPE virtualStorageType, string path, int virtualDiskAccessMask, int flags, IntPtr parameters, out IntPtr handle);

        [DllImport("virtdisk.dll")]
        private static extern int AttachVirtualDisk(IntPtr virtualDiskHandle, IntPtr securityDescriptor, int flags, int providerSpecificFlags, ref ATTACH_VIRTUAL_DISK_PARAMETERS parameters, IntPtr overlapped);

        /// <summary>
        /// diskPathSizeInBytes is passed by reference, holding the buffer size going in.
        /// </summary>
        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int GetVirtualDiskPhysicalPath(IntPtr virtualDiskHandle, ref int diskPathSizeInBytes, StringBuilder diskPath);

        [DllImport("virtdisk.dll")]
        private static extern int DetachVirtualDisk(IntPtr virtualDiskHandle, int flags, int providerSpecificFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "FindFirstVolumeW")]
        private static extern IntPtr FindFirstVolume(StringBuilder volumeName, int bufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "FindNextVolumeW")]
        private static extern bool FindNextVolume(IntPtr findVolume, StringBuilder volumeName, int bufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindVolumeClose(IntPtr findVolume);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "QueryDosDeviceW")]
        private static extern int QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetVolumeMountPointW")]
        private static extern bool SetVolumeMountPoint(string volumeMountPoint, string volumeName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "DeleteVolumeMountPointW")]
        private static extern bool DeleteVolumeMountPoint(string volumeMountPoint);
    }
}
