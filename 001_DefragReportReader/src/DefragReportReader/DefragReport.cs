/*
 * Finds report files in subfolders of a fixed folder under the system directory and parses each
 * one from a binary stream into an object tree. DefragReport.FromReader drives the parse by
 * calling the FromReader methods of ReportHeader, Extensions and VolumeReport in stream order.
 * VolumeReport in turn reads VolumeAction, FragmentationStatus and Extensions. Every reader works
 * on the one BinaryReader passed down, whose position is the only state between calls, so each
 * method must consume exactly its record's bytes in the order they were written. The NetExtensions
 * helpers supply the length-prefixed string, GUID and tag/version primitives that all records are
 * built from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DefragReportReader
{
    /// <summary>
    /// Top-level record of one report file: header, machine and OS details, agent version,
    /// extensions and per-volume reports, filled in field by field by FromReader.
    /// </summary>
    public class DefragReport
    {
        /// <summary>
        /// Taken from the first eight bytes of the file by GetTagAndVersion and stored as read.
        /// </summary>
        public uint Tag;
        public uint Version;

        public ReportHeader ReportHeader; // CReportHeader

        public string MachineName; // CAtlString
        public string JobName; // CAtlString

        public Version OsVersion; // OSVERSIONINFOW
        public uint OsPlatformId;
        public ushort OsServicePackMajor;
        public ushort OsServicePackMinor;
        public ushort OsSuiteMask;
        public byte OsProductType;

        public Version? AgentVersion;

        public List<VolumeReport> VolumeReports = new List<VolumeReport>();

        public Extensions? Extensions;

        /// <summary>
        /// Get all reports from the reports folder
        /// </summary>
        /// <returns></returns>
        public static List<DefragReport> GetAllReports()
        {
            // A missing folder, or no readable file, yields an empty list rather than null.
            var reports = new List<DefragReport>();
            var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string reportFolder = Path.Combine(systemFolder, "pelnevex", "reports");

            if (!Directory.Exists(reportFolder))
                return reports;


            // Only direct subfolders are scanned, and each is looked at for one file under the
            // fixed name; files lying directly in the reports folder are ignored.
            foreach (var folder in Directory.EnumerateDirectories(reportFolder, "*", SearchOption.TopDirectoryOnly))
            {
                var reportFile = Path.Combine(folder, "report.oodagtdat");

                if (File.Exists(reportFile))
                {
                    // Any exception while opening or parsing drops that file silently, including a
                    // partly parsed report, and the scan moves on; a truncated file, for example,
                    // throws EndOfStreamException.
                    try
                    {
                        //Read the report and add to list
                        using var reader = new BinaryReader(new FileStream(reportFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete), Encoding.Unicode);
                        // The reader opened above shares read, write and delete access, so a file
                        // another process still holds open can be read; its UTF-16 encoding is
                        // what ReadReportString relies on, and disposing the reader also closes
                        // the FileStream.
                        var report = FromReader(reader);
                        reports.Add(report);
                    }
                    catch
                    { }
                }
            }

            return reports;

        }


        /// <summary>
        /// Reads one whole report from the reader's current position. The order of reads below is
        /// the on-disk layout, so moving or dropping any read shifts every later field.
        /// </summary>
        static public DefragReport FromReader(BinaryReader reader)
        {
            var report = new DefragReport();

            reader.GetTagAndVersion(out report.Tag, out report.Version);

            report.ReportHeader = ReportHeader.FromReader(reader);

            report.MachineName = reader.ReadReportString();
            report.JobName = reader.ReadReportString();

            // Three Int32 values form the OS version; the Version constructor throws if any of
            // them is negative.
            var osMajorVer = reader.ReadInt32();
            var osMinorVer = reader.ReadInt32();
            var osBuildNumber = reader.ReadInt32();
            report.OsVersion = new Version(osMajorVer, osMinorVer, osBuildNumber);
            // Platform id, service-pack words, suite mask and product-type byte follow with no
            // padding consumed, so the agent version starts right after that single byte.
            report.OsPlatformId = reader.ReadUInt32();
            report.OsServicePackMajor = reader.ReadUInt16();
            report.OsServicePackMinor = reader.ReadUInt16();
            report.OsSuiteMask = reader.ReadUInt16();
            report.OsProductType = reader.ReadByte();

            // Four Int32 values, for example 1, 2, 3, 4, become Version 1.2.3.4.
            var agentMajor = reader.ReadInt32();
            var agentMinor = reader.ReadInt32();
            var agentBuild = reader.ReadInt32();
            var agentRev = reader.ReadInt32();

            report.AgentVersion = new Version(agentMajor, agentMinor, agentBuild, agentRev);

            report.Extensions = Extensions.FromReader(reader);

            // A UInt32 count; zero leaves VolumeReports empty, and the VolumeReport records follow
            // back to back.
            var volumeReportCount = reader.ReadUInt32();

            for (int i = 0; i < volumeReportCount; i++)
            {
                var vr = VolumeReport.FromReader(reader);
                report.VolumeReports.Add(vr);
            }


            return report;
        }


    }

    /// <summary>
    /// Two counted lists read in sequence, plain extensions first and then packed ones; each count
    /// is a UInt32, and zero gives an empty list.
    /// </summary>
    public class Extensions
    {
        public List<Extension> ExtensionList = new List<Extension>();
        public List<PackedExtension> PackedExtensionList = new List<PackedExtension>();

        static public Extensions FromReader(BinaryReader reader)
        {
            Extensions extensions = new Extensions();
            var extensionCount = reader.ReadUInt32();
            for (int i = 0; i < extensionCount; i++)
            {
                var e = Extension.FromReader(reader);
                extensions.ExtensionList.Add(e);
            }

            var packedExtensionCount = reader.ReadUInt32();
            for (int i = 0; i < packedExtensionCount; i++)
            {
                var e = PackedExtension.FromReader(reader);
                extensions.PackedExtensionList.Add(e);
            }

            return extensions;
        }
    }

    /// <summary>
    /// A plain extension is just its eight-byte tag and version, with no payload.
    /// </summary>
    public class Extension
    {
        public uint Tag;
        public uint Version;

        static public Extension FromReader(BinaryReader reader)
        {
            var extension = new Extension();
            reader.GetTagAndVersion(out extension.Tag, out extension.Version);

            return extension;
        }
    }

    public class PackedExtension
    {
        public uint Tag;
        public uint Version;
        public byte[]? Data;

        /// <summary>
        /// Tag, version, an Int32 byte count, then that many bytes; a count of 12 consumes 8 + 4 +
        /// 12 = 24 bytes.
        /// </summary>
        static public PackedExtension FromReader(BinaryReader reader)
        {
            var pe = new PackedExtension();

            reader.GetTagAndVersion(out pe.Tag, out pe.Version);

            var pesize = reader.ReadInt32();
            // ReadBytes returns fewer bytes than asked for if the stream ends early, and throws
            // for a negative count.
            pe.Data = reader.ReadBytes(pesize);

            return pe;
        }
    }

    /// <summary>
    /// Fixed-size record of 128 bytes: 8 for tag and version, 12 UInt64 fields of 8 bytes, two
    /// 4-byte floats and two 8-byte doubles.
    /// </summary>
    public class FragmentationStatus
    {
        public uint Tag;
        public uint Version;

        public ulong TotalFiles;
        public ulong TotalDirectories;
        public ulong FragmentedFiles;
        public ulong FragmentedBytesAllFiles;
        public ulong FragmentedBytesMovableOnly;
        public ulong FragmentCount;
        public float FileFragmentationPercentAllFiles;
        public float FileFragmentationPercentMovableOnly;
        public ulong AverageFileSize;
        public double AverageFragmentsInFragmentedFiles;
        public double AverageFragmentsForAllFiles;

        public ulong FreeSpaceFragments;

        public ulong MovedFiles;
        public ulong MovedBytes;


        public ulong CouldNotDefragmentFiles;
        public ulong CouldNotDefragmentBytes;

        static public FragmentationStatus FromReader(BinaryReader reader)
        {
            var fragStatus = new FragmentationStatus();

            reader.GetTagAndVersion(out fragStatus.Tag, out fragStatus.Version);

            fragStatus.TotalFiles = reader.ReadUInt64();
            fragStatus.TotalDirectories = reader.ReadUInt64();
            fragStatus.FragmentedFiles = reader.ReadUInt64();
            fragStatus.FragmentedBytesAllFiles = reader.ReadUInt64();
            fragStatus.FragmentedBytesMovableOnly = reader.ReadUInt64();
            fragStatus.FragmentCount = reader.ReadUInt64();
            // The two percentages are 4-byte floats sitting between 8-byte fields; reading them as
            // doubles would misalign everything after them.
            fragStatus.FileFragmentationPercentAllFiles = reader.ReadSingle();
            fragStatus.FileFragmentationPercentMovableOnly = reader.ReadSingle();
            fragStatus.AverageFileSize = reader.ReadUInt64();
            fragStatus.AverageFragmentsInFragmentedFiles = reader.ReadDouble();
            fragStatus.AverageFragmentsForAllFiles = reader.ReadDouble();

            fragStatus.FreeSpaceFragments = reader.ReadUInt64();

            fragStatus.MovedFiles = reader.ReadUInt64();
            fragStatus.MovedBytes = reader.ReadUInt64();


            fragStatus.CouldNotDefragmentFiles = reader.ReadUInt64();
            fragStatus.CouldNotDefragmentBytes = reader.ReadUInt64();


            return fragStatus;
        }

    }


    /// <summary>
    /// BinaryReader extensions for the primitives shared by all records; multi-byte values are read
    /// little-endian, as BinaryReader does.
    /// </summary>
    public static class NetExtensions
    {
        /// <summary>
        /// Reads 16 bytes in the Win32 GUID layout (an Int32, two Int16 and eight raw bytes) and
        /// passes them to the matching Guid constructor.
        /// </summary>
        static public Guid ReadGuid(this BinaryReader reader)
        {
            var data1 = reader.ReadInt32();
            var data2 = reader.ReadInt16();
            var data3 = reader.ReadInt16();
            var data4 = reader.ReadBytes(8);

            return new Guid(data1, data2, data3, data4);
        }


        /// <summary>
        /// An Int32 character count followed by that many chars in the reader's encoding; with the
        /// UTF-16 reader from GetAllReports, a count of 5 consumes 4 + 10 bytes. A count of zero
        /// returns at once, and a negative count makes ReadChars throw.
        /// </summary>
        static public string ReadReportString(this BinaryReader reader)
        {
            var size = reader.ReadInt32();
            if (size == 0)
                return string.Empty;

            return new string(reader.ReadChars(size));
        }

        /// <summary>
        /// Every record parsed here begins with these two UInt32 values, tag first.
        /// </summary>
        static public void GetTagAndVersion(this BinaryReader reader, out uint tag, out uint version)
        {
            tag = reader.ReadUInt32();
            version = reader.ReadUInt32();
        }

    }
}
