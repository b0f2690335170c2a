/*
 * Parses the header record that leads each report, volume report and volume action: identifiers,
 * the volumes covered, how the run was started, UTC start and end times, and two status words. Its
 * size varies with the volume count: 88 bytes plus 16 per volume GUID, so a header with two
 * volumes takes 120 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DefragReportReader
{
    public class ReportHeader
    {
        public enum REPORT_SOURCE : uint
        {
            REPORT_SOURCE_MANUAL = 0,
            REPORT_SOURCE_JOB = 1,
            REPORT_SOURCE_AUTO = 2,
            REPORT_SOURCE_BOOT_TIME = 3,
        }

        public uint Tag;
        public uint Version;
        public Guid GuidReport = System.Guid.Empty;
        public Guid GuidMachine = System.Guid.Empty;
        public Guid GuidJob = System.Guid.Empty;
        public List<Guid> VolumeGuids = new List<Guid>();
        public REPORT_SOURCE ReportSource;
        public DateTime ActionStartUTC;
        public DateTime ActionEndUTC;
        public uint FinishedCompletely;
        public uint UsageFlags;

        static public ReportHeader FromReader(BinaryReader reader)
        {
            var header = new ReportHeader();
            reader.GetTagAndVersion(out header.Tag, out header.Version);
            header.GuidReport = reader.ReadGuid();
            header.GuidMachine = reader.ReadGuid();

            var volGuidCount = reader.ReadUInt32();
            for (int i = 0; i < volGuidCount; i++)
            {
                var volGuid = reader.ReadGuid();
                header.VolumeGuids.Add(volGuid);
            }

            // A value outside the enum is kept as an unnamed number, because the cast never
            // throws.
            header.ReportSource = (REPORT_SOURCE)reader.ReadUInt32();
            // The job GUID comes after the volume list and the source, not next to the other two
            // GUIDs.
            header.GuidJob = reader.ReadGuid();
            // Times are stored as Int64 FILETIME ticks; FromFileTimeUtc throws for negative or
            // out-of-range values.
            header.ActionStartUTC = DateTime.FromFileTimeUtc(reader.ReadInt64());
            header.ActionEndUTC = DateTime.FromFileTimeUtc(reader.ReadInt64());
            header.FinishedCompletely = reader.ReadUInt32();
            header.UsageFlags = reader.ReadUInt32();

            return header;
        }
    }
}
