/*
 * Builds, in memory, the byte stream that DefragReport.FromReader reads, writing each field in the
 * reader's order with BinaryWriter's little-endian encoding. The values are fixed so that the
 * tests can assert them. osMajor lets a test inject an invalid version.
 */
using System.Text;

namespace Tests.DefragReportReader;

/// <summary>
/// Writes a report in the binary layout that DefragReport.FromReader reads: two volumes, the first with
/// one action carrying statistics and one without, and a plain and a packed extension.
/// </summary>
public static class ReportWriter
{
    /// <summary>
    /// These are fixed GUIDs and a UTC start time, which the tests compare against what was read
    /// back.
    /// </summary>
    public static readonly Guid ReportGuid = Guid.Parse("11111111-2222-3333-4444-555555555555");
    public static readonly Guid MachineGuid = Guid.Parse("aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee");
    public static readonly Guid JobGuid = Guid.Parse("01234567-89ab-cdef-0123-456789abcdef");
    public static readonly Guid VolumeGuid = Guid.Parse("fedcba98-7654-3210-fedc-ba9876543210");
    public static readonly DateTime Start = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

    public static byte[] Write(int osMajor = 10)
    {
        var stream = new MemoryStream();
        // Encoding.Unicode makes each written char take two bytes, matching the reader's encoding
        // in the tests.
        using var w = new BinaryWriter(stream, Encoding.Unicode);
        w.Write(0x52455054u); w.Write(3u);
        WriteHeader(w);
        WriteString(w, "WORKSTATION");
        WriteString(w, "");
        // These three ints form the OS version; passing a negative osMajor here makes reading
        // fail.
        w.Write(osMajor); w.Write(0); w.Write(26100);
        // Each field has its own width: a uint, three ushorts and a byte.
        w.Write(2u); w.Write((ushort)1); w.Write((ushort)2); w.Write((ushort)0x100); w.Write((byte)1);
        // These four ints form the agent version 4.0.191.0.
        w.Write(4); w.Write(0); w.Write(191); w.Write(0);
        // A count of 1, then the single plain extension's tag and version.
        w.Write(1u); w.Write(0x45585431u); w.Write(1u);
        // A packed-extension count of 1, then the tag, the version, the data length 3 and the 3
        // data bytes.
        w.Write(1u); w.Write(0x50434B31u); w.Write(2u); w.Write(3); w.Write(new byte[] { 7, 8, 9 });
        // The volume count; WriteVolume must then be called exactly that many times.
        w.Write(2u);
        WriteVolume(w, 'C', "System", withActions: true);
        WriteVolume(w, 'D', "Data", withActions: false);
        w.Flush();
        return stream.ToArray();
    }

    private static void WriteHeader(BinaryWriter w)
    {
        w.Write(0x48445231u); w.Write(1u);
        w.Write(ReportGuid.ToByteArray());
        w.Write(MachineGuid.ToByteArray());
        // A count of volume GUIDs (1), followed by that many GUIDs.
        w.Write(1u); w.Write(VolumeGuid.ToByteArray());
        // This 1, in the place of the report source, comes back as REPORT_SOURCE_JOB in the tests.
        w.Write(1u);
        w.Write(JobGuid.ToByteArray());
        // Start and end are 5 minutes apart, written as UTC file times.
        w.Write(Start.ToFileTimeUtc()); w.Write(Start.AddMinutes(5).ToFileTimeUtc());
        w.Write(1u); w.Write(6u);
    }

    private static void WriteString(BinaryWriter w, string text)
    {
        // A string is an int character count followed by the UTF-16 characters with no terminator,
        // so "" writes only 0.
        w.Write(text.Length);
        w.Write(text.ToCharArray());
    }

    private static void WriteVolume(BinaryWriter w, char letter, string label, bool withActions)
    {
        w.Write(0x564F4C31u); w.Write(2u);
        // Each volume repeats the header block; the tests check its job GUID.
        WriteHeader(w);
        w.Write(VolumeGuid.ToByteArray());
        w.Write((byte)letter);
        w.Write(0u); w.Write(2u); w.Write(17u); w.Write(512u); w.Write(8u);
        w.Write(1_000_000ul); w.Write(250_000ul);
        w.Write(0xCAFEu);
        w.Write(1u); w.Write(1u); w.Write(0u); w.Write(1u); w.Write(0u);
        WriteString(w, label);
        WriteString(w, "NTFS");
        WriteString(w, @"\Device\HarddiskVolume2");
        w.Write(0u); w.Write(4u);
        // The action count; when it is 0, nothing else follows for this volume.
        w.Write(withActions ? 2u : 0u);
        if (!withActions)
            return;

        // Type 4 is written with statistics and type 3 without; the tests read these as
        // VACT_DEFRAGMENTATION and VACT_ANALYSIS.
        WriteAction(w, 4u, withStatistics: true);
        WriteAction(w, 3u, withStatistics: false);
    }

    private static void WriteAction(BinaryWriter w, uint type, bool withStatistics)
    {
        w.Write(0x41435431u); w.Write(1u);
        WriteHeader(w);
        w.Write(type); w.Write(4u); w.Write(0u);
        // A flag (1 or 0) telling the reader whether a statistics block follows.
        w.Write(withStatistics ? 1u : 0u);
        if (withStatistics)
        {
            w.Write(0x46524731u); w.Write(1u);
            w.Write(1200ul); w.Write(300ul); w.Write(42ul); w.Write(1_000_000ul); w.Write(900_000ul); w.Write(150ul);
            w.Write(3.5f); w.Write(2.25f);
            w.Write(65536ul); w.Write(3.75); w.Write(1.125);
            w.Write(17ul);
            w.Write(40ul); w.Write(800_000ul);
            w.Write(2ul); w.Write(100_000ul);
        }
        // Two zero counts end each action: no plain and no packed extensions.
        w.Write(0u); w.Write(0u);
    }
}
