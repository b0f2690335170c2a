/*
 * Parses one action recorded for a volume: its own header, the action type and status words, an
 * optional fragmentation snapshot and its extensions, in that stream order.
 */
using System;
using System.IO;

namespace DefragReportReader
{
    public class VolumeAction
    {
        /// <summary>
        /// Members take implicit values from 0 for VACT_NONE up to 12 for VACT_OTHER; an unknown
        /// stored value still casts without error.
        /// </summary>
        public enum VOLUME_ACTION_TYPE : UInt32
        {
            VACT_NONE,
            VACT_GENERIC_BEFORE,
            VACT_STEALTH,
            VACT_ANALYSIS,
            VACT_DEFRAGMENTATION,
            VACT_CHECKDISK,
            VACT_TRIM,
            VACT_THIN_PROVISIONING_OPTIMIZATION,
            VACT_DISK_CLEANER_SCAN,
            VACT_DISK_CLEANER_OPTIMIZE,
            VACT_SOLID_QUICK,
            VACT_SOLID_FSW,
            VACT_OTHER
        }
        public uint Tag;
        public uint Version;
        public ReportHeader? ReportHeader;
        public VOLUME_ACTION_TYPE VolumeActionType;
        public uint DefragAction;
        public uint EndStatus;
        public FragmentationStatus? FragmentationStatus;

        public Extensions? Extensions;

        static public VolumeAction FromReader(BinaryReader reader)
        {
            var ac = new VolumeAction();

            reader.GetTagAndVersion(out ac.Tag, out ac.Version);
            ac.ReportHeader = ReportHeader.FromReader(reader);
            ac.VolumeActionType = (VOLUME_ACTION_TYPE)reader.ReadUInt32();
            ac.DefragAction = reader.ReadUInt32();
            ac.EndStatus = reader.ReadUInt32();
            // A nonzero flag means a 128-byte FragmentationStatus follows. Zero means none is
            // present, the field stays null, and the next bytes are the extensions.
            var fragValid = reader.ReadUInt32();
            if (fragValid != 0)
            {
                ac.FragmentationStatus = FragmentationStatus.FromReader(reader);
            }

            ac.Extensions = Extensions.FromReader(reader);

            return ac;
        }

    }
}
