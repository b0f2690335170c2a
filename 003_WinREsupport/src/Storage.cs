using System.Management;

namespace WinREsupport
{
    /// <summary>
    /// A partition, from the WMI class MSFT_Partition of the storage provider.
    /// </summary>
    public class Partition
    {
        public uint DiskNumber { get; init; }
        public ulong Offset { get; init; }
        public uint PartitionNumber { get; init; }

        public static IEnumerable<Partition> GetInstances()
        {
            using var searcher = new ManagementObjectSearcher(Disk.StorageScope, "SELECT DiskNumber, Offset, PartitionNumber FROM MSFT_Partition");
            foreach (ManagementBaseObject partition in searcher.Get())
            {
                yield return new Partition
                {
                    DiskNumber = (uint)partition["DiskNumber"],
                    Offset = (ulong)partition["Offset"],
                    PartitionNumber = (uint)partition["PartitionNumber"],
                };
            }
        }
    }

    /// <summary>
    /// A disk, from the WMI class MSFT_Disk of the storage provider; Guid is set for GPT disks only,
    /// and Signature is 0 for them, as ReAgent.xml's id of a GPT disk is.
    /// </summary>
    public class Disk
    {
        internal const string StorageScope = @"root\Microsoft\Windows\Storage";

        public uint Number { get; init; }
        public uint Signature { get; init; }
        public string? Guid { get; init; }

        public static IEnumerable<Disk> GetInstances()
        {
            using var searcher = new ManagementObjectSearcher(StorageScope, "SELECT Number, Signature, Guid FROM MSFT_Disk");
            foreach (ManagementBaseObject disk in searcher.Get())
            {
                yield return new Disk
                {
                    Number = (uint)disk["Number"],
                    Signature = (uint?)disk["Signature"] ?? 0,
                    Guid = (string?)disk["Guid"],
                };
            }
        }
    }
}
