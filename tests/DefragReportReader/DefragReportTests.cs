/*
 * Tests DefragReport.FromReader against a byte stream built by ReportWriter, checking each field
 * that ReportWriter writes plus two failing inputs. Also tests GetAllReports against a folder tree
 * made in a temporary working directory.
 */
using System.Text;
using DefragReportReader;

namespace Tests.DefragReportReader;

public class DefragReportTests
{
    private static DefragReport Read(byte[] data)
    {
        // Encoding.Unicode matches the encoding ReportWriter's BinaryWriter uses for characters,
        // so strings are read back as UTF-16.
        using var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
        return DefragReport.FromReader(reader);
    }

    [Fact]
    public void FromReader_ReadsTheWholeReport()
    {
        var report = Read(ReportWriter.Write());

        // These are the tag and version ReportWriter writes first.
        Assert.Equal((0x52455054u, 3u), (report.Tag, report.Version));
        var header = report.ReportHeader;
        Assert.Equal(ReportWriter.ReportGuid, header.GuidReport);
        Assert.Equal(ReportWriter.MachineGuid, header.GuidMachine);
        Assert.Equal(ReportWriter.JobGuid, header.GuidJob);
        Assert.Equal(new[] { ReportWriter.VolumeGuid }, header.VolumeGuids);
        Assert.Equal(ReportHeader.REPORT_SOURCE.REPORT_SOURCE_JOB, header.ReportSource);
        // ReportWriter writes the times as UTC file times, so they come back equal to the DateTime
        // values.
        Assert.Equal(ReportWriter.Start, header.ActionStartUTC);
        Assert.Equal(ReportWriter.Start.AddMinutes(5), header.ActionEndUTC);
        Assert.Equal((1u, 6u), (header.FinishedCompletely, header.UsageFlags));

        Assert.Equal("WORKSTATION", report.MachineName);
        // The job name is written with length 0 and comes back as string.Empty, not null.
        Assert.Equal(string.Empty, report.JobName);
        // Three ints are written (10, 0, 26100), so this is a three-part Version. The agent
        // version below has four ints and so four parts.
        Assert.Equal(new Version(10, 0, 26100), report.OsVersion);
        Assert.Equal((2u, (ushort)1, (ushort)2, (ushort)0x100, (byte)1),
            (report.OsPlatformId, report.OsServicePackMajor, report.OsServicePackMinor, report.OsSuiteMask, report.OsProductType));
        Assert.Equal(new Version(4, 0, 191, 0), report.AgentVersion);

        // One plain extension has only a tag and a version. One packed extension adds a length of
        // 3 followed by those 3 bytes.
        var extension = Assert.Single(report.Extensions!.ExtensionList);
        Assert.Equal((0x45585431u, 1u), (extension.Tag, extension.Version));
        var packed = Assert.Single(report.Extensions.PackedExtensionList);
        Assert.Equal((0x50434B31u, 2u), (packed.Tag, packed.Version));
        Assert.Equal(new byte[] { 7, 8, 9 }, packed.Data);

        Assert.Equal(2, report.VolumeReports.Count);
        var system = report.VolumeReports[0];
        Assert.Equal((byte)'C', system.DriveLetter);
        Assert.Equal(ReportWriter.VolumeGuid, system.GuidVolume);
        Assert.Equal(ReportWriter.JobGuid, system.Header!.GuidJob);
        Assert.Equal((2u, 17u, 512u, 8u), (system.PartitionNumber, system.StorageBusType, system.BytesPerSector, system.SectorsPerCluster));
        // The writer puts two more ulongs between FragmentedFiles and FragmentCount in the
        // statistics block; the test does not check them.
        Assert.Equal((1_000_000ul, 250_000ul, 0xCAFEu), (system.TotalClusterCount, system.FreeClusterCount, system.VolumeSerialNumber));
        Assert.Equal((1u, 1u, 0u, 1u, 0u), (system.IsFileSystemMounted, system.IsSystemDrive, system.IsVolumeSnapshotted, system.IsNonRotational, system.IsThinProvisioned));
        Assert.Equal(("System", "NTFS", @"\Device\HarddiskVolume2"), (system.VolumeLabel, system.FileSystem, system.DeviceName));
        Assert.Equal(4u, system.DefragAction);

        Assert.Equal(2, system.VolumeActions.Count);
        var defrag = system.VolumeActions[0];
        Assert.Equal(VolumeAction.VOLUME_ACTION_TYPE.VACT_DEFRAGMENTATION, defrag.VolumeActionType);
        var status = defrag.FragmentationStatus!;
        Assert.Equal((1200ul, 300ul, 42ul, 150ul), (status.TotalFiles, status.TotalDirectories, status.FragmentedFiles, status.FragmentCount));
        Assert.Equal((3.5f, 2.25f), (status.FileFragmentationPercentAllFiles, status.FileFragmentationPercentMovableOnly));
        Assert.Equal((65536ul, 3.75, 1.125, 17ul), (status.AverageFileSize, status.AverageFragmentsInFragmentedFiles, status.AverageFragmentsForAllFiles, status.FreeSpaceFragments));
        Assert.Equal((40ul, 800_000ul, 2ul, 100_000ul), (status.MovedFiles, status.MovedBytes, status.CouldNotDefragmentFiles, status.CouldNotDefragmentBytes));
        // This action was written with two zero extension counts. It still gets an Extensions
        // object rather than null.
        Assert.NotNull(defrag.Extensions);

        var analysis = system.VolumeActions[1];
        Assert.Equal(VolumeAction.VOLUME_ACTION_TYPE.VACT_ANALYSIS, analysis.VolumeActionType);
        // The second action was written with its statistics flag at 0, so no FragmentationStatus
        // is read.
        Assert.Null(analysis.FragmentationStatus);

        var data = report.VolumeReports[1];
        Assert.Equal(((byte)'D', "Data"), (data.DriveLetter, data.VolumeLabel));
        // The data volume is written with an action count of 0.
        Assert.Empty(data.VolumeActions);
    }

    [Fact]
    public void FromReader_TruncatedStream_Throws()
    {
        var data = ReportWriter.Write();
        // Cutting the last 4 bytes makes the reader run off the end. It does not return a partial
        // report.
        Assert.Throws<EndOfStreamException>(() => Read(data[..^4]));
    }

    [Fact]
    public void FromReader_NegativeVersionNumber_Throws()
    {
        // A negative major version reaches the Version constructor, which throws
        // ArgumentOutOfRangeException for negative parts; FromReader lets it through.
        Assert.Throws<ArgumentOutOfRangeException>(() => Read(ReportWriter.Write(osMajor: -1)));
    }
}

/// <summary>
/// Classes in the same xUnit collection never run in parallel. This class relies on the working
/// directory that TempWorkingDirectory sets up.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public class GetAllReportsTests
{
    [Fact]
    public void GetAllReports_ReadsEachSubfolderAndSkipsACorruptReport()
    {
        using var folder = new TempWorkingDirectory();
        // When no report folder exists yet, the result is empty; nothing is thrown.
        Assert.Empty(DefragReport.GetAllReports());

        // There are three subfolders: one valid report, one 3-byte file and one with no file. Only
        // the valid one yields a report.
        var reports = Path.Combine(folder.Path, "pelnevex", "reports");
        Directory.CreateDirectory(Path.Combine(reports, "good"));
        Directory.CreateDirectory(Path.Combine(reports, "corrupt"));
        Directory.CreateDirectory(Path.Combine(reports, "empty"));
        File.WriteAllBytes(Path.Combine(reports, "good", "report.oodagtdat"), ReportWriter.Write());
        File.WriteAllBytes(Path.Combine(reports, "corrupt", "report.oodagtdat"), new byte[] { 1, 2, 3 });

        var report = Assert.Single(DefragReport.GetAllReports());
        Assert.Equal("WORKSTATION", report.MachineName);
        Assert.Equal(2, report.VolumeReports.Count);
    }
}
