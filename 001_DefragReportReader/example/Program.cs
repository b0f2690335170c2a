// Prints one report file read with FromReader, or with no argument every report GetAllReports finds.
using System.Text;
using DefragReportReader;

// Holds either the single report read from the given file or every report found. The printing loop
// below treats both cases the same way.
List<DefragReport> reports;
if (args.Length > 0)
{
    // Strings are decoded as UTF-16 through Encoding.Unicode. The using declaration closes the
    // file when this block ends, which is after FromReader has finished reading it.
    using var reader = new BinaryReader(File.OpenRead(args[0]), Encoding.Unicode);
    reports = new List<DefragReport> { DefragReport.FromReader(reader) };
}
else
{
    // With no argument, the count line is printed once, before any report.
    reports = DefragReport.GetAllReports();
    Console.WriteLine($"{reports.Count} report(s) found");
}

foreach (var report in reports)
{
    var header = report.ReportHeader;
    Console.WriteLine($"Report {header.GuidReport} (tag {report.Tag}, version {report.Version})");
    Console.WriteLine($"  Machine {report.MachineName} ({header.GuidMachine}), job {report.JobName} ({header.GuidJob})");
    Console.WriteLine($"  Source {header.ReportSource}, {header.ActionStartUTC:u} to {header.ActionEndUTC:u}, finished {header.FinishedCompletely}, flags {header.UsageFlags}");
    Console.WriteLine($"  OS {report.OsVersion} SP {report.OsServicePackMajor}.{report.OsServicePackMinor}, platform {report.OsPlatformId}, suite {report.OsSuiteMask}, product type {report.OsProductType}");
    Console.WriteLine($"  Agent {report.AgentVersion}");
    foreach (var volume in report.VolumeReports)
    {
        // DriveLetter is cast to char so that a character code prints as a letter. For example, 67
        // prints as "C".
        Console.WriteLine($"  Volume {(char)volume.DriveLetter}: {volume.VolumeLabel} ({volume.FileSystem}, {volume.DeviceName}), {volume.TotalClusterCount} clusters, {volume.FreeClusterCount} free");
        foreach (var action in volume.VolumeActions)
        {
            Console.WriteLine($"    {action.VolumeActionType}: end status {action.EndStatus}");
            var status = action.FragmentationStatus;
            // FragmentationStatus may be null. An action without it prints only its type and end
            // status.
            if (status != null)
                Console.WriteLine($"      {status.TotalFiles} files, {status.FragmentedFiles} fragmented ({status.FileFragmentationPercentAllFiles}%), {status.FragmentCount} fragments, {status.MovedFiles} moved");
        }
    }
}
