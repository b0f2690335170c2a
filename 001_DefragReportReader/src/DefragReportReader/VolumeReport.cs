/*
 * Parses one volume's section of a report: a nested header, fixed-size volume and disk properties,
 * three length-prefixed strings and a counted list of VolumeAction records, read strictly in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DefragReportReader
{
    public class VolumeReport
    {
        public uint Tag;
        public uint Version;
        public ReportHeader? Header;
        public Guid GuidVolume = System.Guid.Empty;
        /// <summary>
        /// Stored as a single byte; the next UInt32 is read straight after it with no padding
        /// skipped.
        /// </summary>
        public byte DriveLetter;
        public uint HardDriveNumber;
        public uint PartitionNumber;
        public uint StorageBusType;
        public uint BytesPerSector;
        public uint SectorsPerCluster;
        /// <summary>
        /// The cluster counts are 64-bit and are read between the 32-bit sector fields and the
        /// serial number.
        /// </summary>
        public ulong TotalClusterCount;
        public ulong FreeClusterCount;
        public uint VolumeSerialNumber;
        /// <summary>
        /// These flags are each stored as a UInt32, not as bytes or booleans, and are kept as read.
        /// </summary>
        public uint IsFileSystemMounted;
        public uint IsSystemDrive;
        public uint IsVolumeSnapshotted;
        public uint IsNonRotational;
        public uint IsThinProvisioned;
        public string? VolumeLabel;
        public string? FileSystem;
        public string? DeviceName;
        public uint ZonesEnabled;
        public uint DefragAction;

        public List<VolumeAction> VolumeActions = new List<VolumeAction>();

        static public VolumeReport FromReader(BinaryReader reader)
        {
            VolumeReport volReport = new VolumeReport();
            reader.GetTagAndVersion(out volReport.Tag, out volReport.Version);
            volReport.Header = ReportHeader.FromReader(reader);
            volReport.GuidVolume = reader.ReadGuid();
            volReport.DriveLetter = reader.ReadByte();
            volReport.HardDriveNumber = reader.ReadUInt32();
            volReport.PartitionNumber = reader.ReadUInt32();
            volReport.StorageBusType = reader.ReadUInt32();
            volReport.BytesPerSector = reader.ReadUInt32();
            volReport.SectorsPerCluster = reader.ReadUInt32();
            volReport.TotalClusterCount = reader.ReadUInt64();
            volReport.FreeClusterCount = reader.ReadUInt64();
            volReport.VolumeSerialNumber = reader.ReadUInt32();
            volReport.IsFileSystemMounted = reader.ReadUInt32();
            volReport.IsSystemDrive = reader.ReadUInt32();
            volReport.IsVolumeSnapshotted = reader.ReadUInt32();
            volReport.IsNonRotational = reader.ReadUInt32();
            volReport.IsThinProvisioned = reader.ReadUInt32();
            // Each string is an Int32 count plus that many chars, so the strings vary in size and
            // the position of every later field depends on them.
            volReport.VolumeLabel = reader.ReadReportString();
            volReport.FileSystem = reader.ReadReportString();
            volReport.DeviceName = reader.ReadReportString();
            volReport.ZonesEnabled = reader.ReadUInt32();
            volReport.DefragAction = reader.ReadUInt32();
            // A UInt32 count of actions; each action carries its own header record, so a list of n
            // actions holds n more headers.
            var actionCount = reader.ReadUInt32();
            for (int i = 0; i < actionCount; i++)
            {
                var ac = VolumeAction.FromReader(reader);
                volReport.VolumeActions.Add(ac);

            }

            return volReport;
        }

    }
}
