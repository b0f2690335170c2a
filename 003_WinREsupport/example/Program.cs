// Builds a boot environment for a product from the recovery image, as a caller of WinRE does:
// WinREsupport.Example <product folder> <short name> <start command> [registry key] [class key] [agent name] [agent path]
using WinREsupport;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <product folder> <short name> <start command> [registry key] [class key] [agent name] [agent path]");
    return 2;
}

var winRE = new WinRE(args[0], args[1], progress => Console.WriteLine($"{progress.UserData}: {progress.Current} of {progress.Total}"), args[2])
{
    ProductRegistry = args.ElementAtOrDefault(3) ?? string.Empty,
    ProductClassRegistry = args.ElementAtOrDefault(4) ?? string.Empty,
    ProductAgentName = args.ElementAtOrDefault(5) ?? string.Empty,
    ProductAgentPath = args.ElementAtOrDefault(6) ?? string.Empty,
};

try
{
    bool cancel = false;
    bool prepared = winRE.PrepareBootEnvironment(ref cancel, out string bootEntry);
    Console.WriteLine(prepared ? $"Boot environment prepared, boot entry {bootEntry}" : "The boot environment could not be prepared");
    return prepared ? 0 : 1;
}
catch (Exception ex)
{
    Console.WriteLine($"Stopped: {ex.GetType().Name}: {ex.Message}");
    return 1;
}
