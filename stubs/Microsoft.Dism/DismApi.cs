// Stand-in for the managed DISM API (Windows image servicing), which the NuGet registry here does not
// serve. It holds only the members WinREsupport calls, written from those calls. Mounts are kept in
// memory for the process: mounting creates the mount folder but unpacks no image, unmounting empties
// it again and commits nothing to the image. Image information is read from the WIM file's own XML
// metadata. It fails where DISM does: before Initialize, for a missing image file, and for unmounting
// a folder that is not mounted.
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors,
        LogErrorsWarnings,
        LogErrorsWarningsInfo,
    }

    public enum DismMountImageOptions
    {
        None,
        Optimize,
        CheckIntegrity,
    }

    public delegate void DismProgressCallback(DismProgress progress);

    public class DismProgress
    {
        public int Current { get; init; }
        public int Total { get; init; }
        public object? UserData { get; init; }
    }

    public class DismImageInfo
    {
        public Version ProductVersion { get; init; } = new Version();
    }

    public class DismMountedImageInfo
    {
        public string MountPath { get; init; } = string.Empty;
    }

    public class DismException : Exception
    {
        public DismException(string message) : base(message) { }
    }

    public static class DismApi
    {
        private static readonly List<DismMountedImageInfo> Mounts = new();
        private static bool initialized;

        public static void Initialize(DismLogLevel logLevel) => initialized = true;

        public static void Shutdown() => initialized = false;

        public static void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly, DismMountImageOptions options) =>
            MountImage(imageFilePath, mountPath, imageIndex, readOnly, options, null, null);

        public static void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly, DismMountImageOptions options, DismProgressCallback? progressCallback, object? userData)
        {
            CheckInitialized();
            if (!File.Exists(imageFilePath))
                throw new DismException($"The image file {imageFilePath} does not exist.");
            if (Find(mountPath) != null)
                throw new DismException($"An image is already mounted at {mountPath}.");

            progressCallback?.Invoke(new DismProgress { Current = 0, Total = 100, UserData = userData });
            Directory.CreateDirectory(mountPath);
            Mounts.Add(new DismMountedImageInfo { MountPath = Path.GetFullPath(mountPath) });
            progressCallback?.Invoke(new DismProgress { Current = 100, Total = 100, UserData = userData });
        }

        public static void UnmountImage(string mountPath, bool commitChanges) => UnmountImage(mountPath, commitChanges, null, null);

        public static void UnmountImage(string mountPath, bool commitChanges, DismProgressCallback? progressCallback, object? userData)
        {
            CheckInitialized();
            var mount = Find(mountPath) ?? throw new DismException($"No image is mounted at {mountPath}.");

            progressCallback?.Invoke(new DismProgress { Current = 0, Total = 100, UserData = userData });
            foreach (var entry in new DirectoryInfo(mount.MountPath).EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo folder)
                    folder.Delete(true);
                else
                    entry.Delete();
            }
            Mounts.Remove(mount);
            progressCallback?.Invoke(new DismProgress { Current = 100, Total = 100, UserData = userData });
        }

        public static IReadOnlyList<DismMountedImageInfo> GetMountedImages()
        {
            CheckInitialized();
            return Mounts.ToList();
        }

        /// <summary>
        /// Reads the version of each image from the XML resource that the WIM header points at.
        /// </summary>
        public static IReadOnlyList<DismImageInfo> GetImageInfo(string imageFilePath)
        {
            CheckInitialized();
            if (!File.Exists(imageFilePath))
                throw new DismException($"The image file {imageFilePath} does not exist.");

            using var reader = new BinaryReader(File.OpenRead(imageFilePath));
            if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "MSWIM\0\0\0")
                throw new DismException($"{imageFilePath} is not a WIM file.");
            reader.BaseStream.Position = 72;
            var xmlSize = (int)(reader.ReadUInt64() & 0x00FFFFFFFFFFFFFF);
            reader.BaseStream.Position = reader.ReadInt64();
            var xml = XDocument.Parse(Encoding.Unicode.GetString(reader.ReadBytes(xmlSize)).TrimStart('\uFEFF'));

            return xml.Root!.Elements("IMAGE").Select(image => image.Element("WINDOWS")?.Element("VERSION")).Select(version => new DismImageInfo
            {
                ProductVersion = new Version((int?)version?.Element("MAJOR") ?? 0, (int?)version?.Element("MINOR") ?? 0, (int?)version?.Element("BUILD") ?? 0, (int?)version?.Element("SPBUILD") ?? 0),
            }).ToList();
        }

        private static DismMountedImageInfo? Find(string mountPath) =>
            Mounts.Find(mount => string.Equals(mount.MountPath, Path.GetFullPath(mountPath), StringComparison.OrdinalIgnoreCase));

        private static void CheckInitialized()
        {
            if (!initialized)
                throw new DismException("DismApi.Initialize has not been called.");
        }
    }
}
