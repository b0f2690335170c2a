/*
 * Builds a bootable WinPE image from the machine's winre.wim and manages the Windows recovery
 * environment around it. PrepareBootEnvironment drives the main path. PrepareRecoveryWim finds
 * winre.wim through ReAgent.xml and disk and partition queries, copies it to a folder on the
 * system drive, and registers a ramdisk boot entry through PrepareWinRE. The copy is then mounted
 * with DISM, filled with system DLLs, .NET runtimes, the product folder, exported registry files,
 * start.cmd and winpeshl.ini, and unmounted with the changes committed. Static helpers drive
 * reagentc, replace winre.wim from a file or ISO, compare its build with the running OS and create
 * a recovery partition. PrepareBootEnvironment, RestoreWinREusingISO and CheckWinREVersion pair
 * DismApi.Initialize with Shutdown, while MountRecoveryWim and UnmountRecoveryWim expect DISM to
 * be initialized already.
 */
using Microsoft.Dism;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Xml;


namespace WinREsupport
{
    /// <summary>
    /// Holds the product settings that PrepareBootEnvironment copies into the image. The public
    /// fields are read only while the image is being built, so the caller must set them before that
    /// call.
    /// </summary>
    public class WinRE
    {

        #region Fields

        /// <summary>
        /// Installed product folder. It is copied into the image and its path is rewritten inside
        /// the exported .reg files.
        /// </summary>
        private readonly string productDirectory;
        /// <summary>
        /// Short product name, used as the folder name inside the image, the folder on the system
        /// drive, the .wim file name and the boot entry text.
        /// </summary>
        private readonly string productShort;
        /// <summary>
        /// Progress callback passed to DISM for both mount and unmount.
        /// </summary>
        private readonly DismProgressCallback progressCallback;
        /// <summary>
        /// Command line that start.cmd runs with start /wait once the agent service is started.
        /// </summary>
        private readonly string productStartPath;
        
        /// <summary>
        /// Registry key exported to product.reg by ExportProductRegistry.
        /// </summary>
        public string ProductRegistry = string.Empty;
        /// <summary>
        /// Registry key exported to class.reg by ExportClassRegistry.
        /// </summary>
        public string ProductClassRegistry = string.Empty;
        /// <summary>
        /// Service name used by SC CREATE and NET START in start.cmd.
        /// </summary>
        public string ProductAgentName = string.Empty;
        /// <summary>
        /// Binary path of the service that start.cmd registers, written verbatim into the SC CREATE
        /// line.
        /// </summary>
        public string ProductAgentPath = string.Empty;

        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the values; nothing is checked here. An empty productDirectory makes
        /// FixupRegFiles throw later.
        /// </summary>
        public WinRE(string productDirectory, string productShort, DismProgressCallback progressCallback, string productStartPath)
        {
            this.productDirectory = productDirectory;
            this.productShort = productShort;
            this.progressCallback = progressCallback;
            this.productStartPath = productStartPath;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Runs reagentc with /enable or /disable and waits for it. It returns true only for exit
        /// code 0.
        /// </summary>
        public static bool ControlRecoveryEnvironment(bool enable, bool rebuildXML = false, string? target = null)
        {
            Process reAgentControl = new Process();
            // Moves the existing ReAgent.xml aside, overwriting any earlier .bak, so reagentc runs
            // without it. File.Move throws if ReAgent.xml does not exist.
            if (rebuildXML)
            {
                File.Move(@"C:\Windows\System32\Recovery\ReAgent.xml", @"C:\Windows\System32\Recovery\ReAgent.xml.bak", true);
            }
            reAgentControl.StartInfo.FileName = "reagentc.exe";
            reAgentControl.StartInfo.Arguments = enable ? "/enable" : "/disable";
            reAgentControl.StartInfo.CreateNoWindow = true;
            // A target adds /setreimage /path to the same reagentc call, quoted so that paths with
            // spaces survive.
            if (!String.IsNullOrWhiteSpace(target))
            {
                reAgentControl.StartInfo.Arguments += $" /setreimage /path \"{target}\"";
            }
            reAgentControl.Start();
            reAgentControl.WaitForExit();

            return reAgentControl.ExitCode == 0;
        }

        /// <summary>
        /// Returns false as soon as an export or file-writing step reports failure. Exceptions,
        /// including OperationCanceledException on cancel, propagate to the caller. Because the
        /// flag is passed by ref, a value the caller stores into that variable while this runs is
        /// seen at the next check.
        /// </summary>
        public bool PrepareBootEnvironment(ref bool CancelPePrepare, out string exclusiveModeIdentifier)
        {
            var wimMountDir = "";
            var wimFile = "";
            var mounted = false;

            try
            {
                // DISM must be initialized before PrepareRecoveryWim and MountRecoveryWim. The
                // finally block shuts it down on every exit path.
                DismApi.Initialize(DismLogLevel.LogErrors);

                try
                {
                    // The first attempt trusts ReAgent.xml. A FileNotFoundException, when no image
                    // is found, triggers one retry that re-registers the recovery environment. A
                    // second failure propagates.
                    PrepareRecoveryWim(out wimMountDir, out wimFile, ref CancelPePrepare, out exclusiveModeIdentifier, false);
                }
                catch (FileNotFoundException)
                {
                    PrepareRecoveryWim(out wimMountDir, out wimFile, ref CancelPePrepare, out exclusiveModeIdentifier, true);
                }

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                // The boot entry and the copied wim already exist at this point. The finally block
                // only unmounts the image and does not remove them.
                MountRecoveryWim(wimMountDir, wimFile, progressCallback);
                // Set only after a successful mount, so the finally block never unmounts a
                // directory that was never mounted.
                mounted = true;

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                #region other non-registry parts (big ones)

                CopyAdditionalSystemDlls(wimMountDir);
                if (CancelPePrepare)
                    throw new OperationCanceledException();

                // These copies pass ignoreError false, so a failure throws and the image is still
                // unmounted in finally.
                CopyFolder(@"c:\Program Files\dotnet\host\fxr", Path.Combine(wimMountDir, @"program files\dotnet\host\fxr"), false);
                CopyFolder(@"c:\Program Files\dotnet\shared\Microsoft.NETCore.App", Path.Combine(wimMountDir, @"program files\dotnet\shared\Microsoft.NETCore.App"), false);
                CopyFolder(@"c:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App", Path.Combine(wimMountDir, @"program files\dotnet\shared\Microsoft.WindowsDesktop.App"), false);
                CopyFolder(productDirectory, Path.Combine(wimMountDir, productShort), false);
                
                
                string winSystemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string targetV4Dir = Path.Combine(wimMountDir, productShort, "v4.0.30319");
                
                if (!Directory.Exists(targetV4Dir))
                    Directory.CreateDirectory(targetV4Dir);
                // System32\.. resolves to the Windows folder, so this points at the Framework64
                // v4.0.30319 directory.
                string a64 = Path.Combine(winSystemDir, @"..", @"Microsoft.NET\Framework64\v4.0.30319", "WMINet_Utils.dll");
                string a64Dest = Path.Combine(wimMountDir, productShort, "v4.0.30319", "WMINet_Utils.dll");
                string arm64 = Path.Combine(winSystemDir, @"..", @"Microsoft.NET\FrameworkArm64\v4.0.30319", "WMINet_Utils.dll");
                // This equals a64Dest, so when both framework folders hold the DLL, the Arm64 copy
                // made second replaces the x64 one.
                string arm64Dest = Path.Combine(wimMountDir, productShort, "v4.0.30319", "WMINet_Utils.dll");
                
                // Missing source files are skipped silently, so a machine without one of the
                // architectures still passes.
                CopyOptionalFile(a64, a64Dest);
                CopyOptionalFile(arm64, arm64Dest);

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                #endregion

                // The order matters. FixupRegFiles reads the product.reg and class.reg files
                // written by the two exports, and start.cmd imports the fixed files.
                if (!ExportProductRegistry(wimMountDir))
                    return false; // if we didn't export reg key, we're screwed
                if (!ExportClassRegistry(wimMountDir))
                    return false; // if we didn't export reg key, we're screwed
                if (!FixupRegFiles(wimMountDir))
                    return false; // if we can't replace the reg key stuff correctly we're screwed
                if (!WriteStartCMD(wimMountDir))
                        return false; // winpe without this start.cmd doesn't make any sense, bail
                if (!WriteWinpeshlINI(wimMountDir))
                    return false; // winpe without winpeshl.ini doesn't make any sense either

                return true;
            }
            finally
            {
                // Resets the caller's cancel flag on every exit, including a cancel, so the next
                // run starts uncancelled.
                CancelPePrepare = false;
                if (mounted)
                    UnmountRecoveryWim(wimMountDir, progressCallback);
                DismApi.Shutdown();
            }
        }

        /// <summary>
        /// Mounts image index 1 read-write into wimMountDir, creating the directory first. DISM
        /// must already be initialized.
        /// </summary>
        public static void MountRecoveryWim(string wimMountDir, string wimFile, DismProgressCallback progressCallback)
        {
            Directory.CreateDirectory(wimMountDir);
            DismApi.MountImage(wimFile, wimMountDir, 1, false, DismMountImageOptions.Optimize, progressCallback, "MOUNT");
        }

        /// <summary>
        /// Outputs the mount directory and wim path, and outputs the new boot entry GUID as a
        /// string. Example: with system directory C:\Windows\System32 and productShort "Tool",
        /// wimFile is C:\Tool\Tool.wim and wimMountDir is C:\mount.
        /// </summary>
        public void PrepareRecoveryWim(out string wimMountDir, out string wimFile, ref bool cancel, out string exclusiveModeIdentifier, bool rebuildXML)
        {
            wimMountDir = "";
            wimFile = "";
            string winSystemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);

            // get winre.wim location from ReAgent.xml
            var partitions = GetRecoveryImagePath(false);
            // partitions is a lazy sequence, so Count and First each rerun the ReAgent.xml read
            // and the WMI and file checks.
            if (partitions.Count() == 0|| rebuildXML)
            {
                //maybe reagent xml is incorrect, so rebuild xml and try again
                ControlRecoveryEnvironment(false);
                // Disabling and then enabling with rebuildXML moves ReAgent.xml aside before
                // reagentc re-enables the environment, and the lookup is then repeated once.
                ControlRecoveryEnvironment(true,true);
                partitions = GetRecoveryImagePath(false);
                if (partitions.Count() == 0)
                    throw new FileNotFoundException("Recovery wim");
            }

            // Only the first candidate partition path is used, with winre.wim appended.
            var sourceWimPath = (partitions.First()) + "\\winre.wim";
            var fallbackWimPath = Path.Combine(winSystemDir, "recovery","winre.wim");
            var systemDrive = winSystemDir[0];
            // When the partition path has no winre.wim, the copy under System32\recovery is used
            // instead. If that is also absent, FileNotFoundException is thrown, which
            // PrepareBootEnvironment treats as the cue for its retry.
            if (!(File.Exists(sourceWimPath)))
            {
                sourceWimPath = fallbackWimPath;
            }
            if (!(File.Exists(sourceWimPath)))
            {
                throw new FileNotFoundException("Recovery wim");
            }
            // Clears read-only, hidden and system attributes on the source before it is copied.
            File.SetAttributes(sourceWimPath, FileAttributes.Normal);

            var extractedWimFolder = $"{systemDrive}:\\" + productShort;
            var extractedWimPath = Path.Combine(extractedWimFolder, productShort + ".wim");
            // Any previous working folder is deleted with its contents, so File.Copy never finds
            // an existing target.
            if (Directory.Exists(extractedWimFolder))
                Directory.Delete(extractedWimFolder, true);
            Directory.CreateDirectory(extractedWimFolder);
            File.Copy(sourceWimPath, extractedWimPath);

            wimMountDir = systemDrive + ":\\mount";
            wimFile = extractedWimPath;
            // Must run after the folder above exists, because PrepareWinRE copies boot.sdi into
            // it.
            exclusiveModeIdentifier = PrepareWinRE().ToString();
        }

        public static uint GetFirmwareType()
        {
            // The native call fills type only on success. A failed call returns 0 here.
            uint type = 0;
            if (GetFirmwareType(ref type))
                return type;
            else
                return 0;
        }

        public static bool IsWindowsUEFI()
        {
            // True only when the reported firmware type equals 2. A failed query yields 0 and
            // therefore false.
            return GetFirmwareType() == 2;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetFirmwareType(ref uint FirmwareType);
        /// <summary>
        /// Copies boot.sdi next to the extracted wim. It then creates two new BCD objects through
        /// WMI: a ramdisk device object for the SDI file and a boot entry whose device elements
        /// point through that ramdisk object at \&lt;productShort&gt;\&lt;productShort&gt;.wim. The
        /// paths refer to C: explicitly. The returned GUID has no braces because callers use
        /// Guid.ToString.
        /// </summary>
        public Guid PrepareWinRE() // returns the new boot entry id
        {
            File.Copy(@"C:\Windows\Boot\DVD\EFI\boot.sdi", "c:\\" + productShort + "\\boot.sdi", true);
            Guid peBootEntry = Guid.NewGuid();
            Guid bootSdiDevice = Guid.NewGuid();

            BcdStore.StaticScope = new ManagementScope(@"root\WMI");
            var store = new BcdStore("");


            // The enumeration result is discarded.
            store.EnumerateObjects(269484034U, out _);
            BcdStoreAccessor accessor;
            // Object ids are written as braced GUID strings, the form the later elements use to
            // reference the ramdisk object.
            store.CreateObject($"{{{peBootEntry}}}", 270532611U, out _);
            store.CreateObject($"{{{bootSdiDevice}}}", 805306368U, out _); // BcdDevice.ObjectType.RamdiskDeviceObject



            // Each accessor addresses one object by GUID, so the SDI settings go to the ramdisk
            // object and the following settings go to the boot entry.
            accessor = new BcdStoreAccessor(bootSdiDevice);
            accessor.SetPartitionDevice(0x31000003, 2, "", @"\DosDevices\C:");
            accessor.SetString(0x32000004, @"\" + productShort + "\\boot.sdi");



            accessor = new BcdStoreAccessor(peBootEntry);
            accessor.SetFileDevice(0x11000001, 4, "{" + bootSdiDevice + "}", $@"\{productShort}\{productShort}.wim", 2, "", @"\DosDevices\C:");
            // The loader file name depends on the firmware: winload.efi under UEFI and winload.exe
            // otherwise.
            if (IsWindowsUEFI())
                accessor.SetString(0x12000002, @"\windows\system32\winload.efi");
            else
                accessor.SetString(0x12000002, @"\windows\system32\winload.exe");

            accessor.SetString(0x12000004, productShort); // description
            accessor.SetFileDevice(0x21000001, 4, "{" + bootSdiDevice + "}", $@"\{productShort}\{productShort}.wim", 2, "", @"\DosDevices\C:");
            accessor.SetString(0x22000002, @"\windows");
            accessor.SetInteger(0x25000020, 0);
            accessor.SetBoolean(0x26000010, true);
            accessor.SetBoolean(0x26000022, true);

            return peBootEntry;
        }

        /// <summary>
        /// Copies a fixed list of System32 files and the ICU folder into the image's system32 and
        /// Globalization folders. Each copy swallows its own errors, so a missing file is skipped.
        /// The outer catch only sees failures in building the paths. PrepareBootEnvironment ignores
        /// the result.
        /// </summary>
        public static bool CopyAdditionalSystemDlls(string wimMountDir)
        {
            try
            {
                string winSystemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                var destination = Path.Combine(wimMountDir, @"windows\system32");
                CopyOptionalFile(Path.Combine(winSystemDir, "bcp47langs.dll"), Path.Combine(destination, "bcp47langs.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "mscms.dll"), Path.Combine(destination, "mscms.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "oledlg.dll"), Path.Combine(destination, "oledlg.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "coloradapterclient.dll"), Path.Combine(destination, "coloradapterclient.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "windowscodecsext.dll"), Path.Combine(destination, "windowscodecsext.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "shfolder.dll"), Path.Combine(destination, "shfolder.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "sc.exe"), Path.Combine(destination, "sc.exe"));
                CopyOptionalFile(Path.Combine(winSystemDir, "coremessaging.dll"), Path.Combine(destination, "coremessaging.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "textinputframework.dll"), Path.Combine(destination, "textinputframework.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "resourcepolicyclient.dll"), Path.Combine(destination, "resourcepolicyclient.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "icu.dll"), Path.Combine(destination, "icu.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "coreuicomponents.dll"), Path.Combine(destination, "coreuicomponents.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "dcomp.dll"), Path.Combine(destination, "dcomp.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "d3dcompiler_47.dll"), Path.Combine(destination, "d3dcompiler_47.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "ucrtbase_clr0400.dll"), Path.Combine(destination, "ucrtbase_clr0400.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "vcruntime140_1_clr0400.dll"), Path.Combine(destination, "vcruntime140_1_clr0400.dll"));
                CopyOptionalFile(Path.Combine(winSystemDir, "vcruntime140_clr0400.dll"), Path.Combine(destination, "vcruntime140_clr0400.dll"));
                CopyOptionalFolder(@"C:\windows\Globalization\ICU", Path.Combine(wimMountDir, @"windows\Globalization\ICU"));
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overwrites the destination and swallows every exception, including a missing source or
        /// destination folder.
        /// </summary>
        private static void CopyOptionalFile(string source, string destination)
        {
            try
            {
                File.Copy(source, destination, true);
            }
            catch { }
        }
        /// <summary>
        /// Swallows both the per-folder errors inside CopyFolder, via ignoreError true, and
        /// anything thrown outside it.
        /// </summary>
        private static void CopyOptionalFolder(string source, string destination)
        {
            try
            {
                CopyFolder(source, destination, true);
            }
            catch { }
        }

        /// <summary>
        /// Recursively mirrors sourceFolder into destFolder, overwriting files. With ignoreError
        /// true, an error stops only the remaining entries of the folder being copied, and the
        /// recursive caller goes on with its next subfolder. With false, the first error propagates
        /// all the way up.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder, bool ignoreError)
        {
            try
            {
                if (!Directory.Exists(destFolder))
                    Directory.CreateDirectory(destFolder);

                var files = Directory.GetFiles(sourceFolder);
                foreach (var file in files)
                {
                    var name = Path.GetFileName(file);
                    if (name != null)
                    {
                        string targetPath = Path.Combine(destFolder, name);
                        // Clears attributes and deletes an existing target first, so a read-only
                        // file already in the image does not block the overwrite.
                        if (File.Exists(targetPath))
                        {
                            File.SetAttributes(targetPath, FileAttributes.Normal);
                            File.Delete(targetPath);
                        }
                        File.Copy(file, targetPath, true);
                    }
                }

                var folders = Directory.GetDirectories(sourceFolder);
                foreach (var folder in folders)
                {
                    var name = Path.GetFileName(folder);
                    if (name != null)
                    {
                        var targetPath = Path.Combine(destFolder, name);
                        CopyFolder(folder, targetPath, ignoreError);
                    }
                }
            }
            catch
            {
                if (!ignoreError)
                    throw;
            }
        }

        public bool ExportProductRegistry(string wimmountdir)
        {
            // The file is written at the mount root, so it appears as X:\product.reg when
            // start.cmd imports it.
            var productRegPath = Path.Combine(wimmountdir, "product.reg");
            // Deleting first means reg.exe never finds an existing file at the target path.
            if (File.Exists(productRegPath))
                File.Delete(productRegPath);
            var exportInfo = new ProcessStartInfo("reg.exe");
            exportInfo.ArgumentList.Add("export");
            exportInfo.ArgumentList.Add(ProductRegistry);
            exportInfo.ArgumentList.Add(productRegPath);
            var proc = Process.Start(exportInfo);

            // Success requires that the process starts and exits with code 0. A null process
            // counts as failure.
            if (proc != null)
            {
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                    return false;
            }
            else return false;

            return true;
        }

        /// <summary>
        /// Exports ProductClassRegistry to class.reg with the same start and exit-code rules as
        /// ExportProductRegistry. It then writes net.reg, which start.cmd also imports.
        /// </summary>
        public bool ExportClassRegistry(string wimmountdir)
        {
            var classRegPath = Path.Combine(wimmountdir, "class.reg");
            if (File.Exists(classRegPath))
                File.Delete(classRegPath);
            var exportInfo = new ProcessStartInfo("reg.exe");
            exportInfo.ArgumentList.Add("export");
            exportInfo.ArgumentList.Add(ProductClassRegistry);
            exportInfo.ArgumentList.Add(classRegPath);
            var proc = Process.Start(exportInfo);
            
            if (proc != null)
            {
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                    return false;
            }
            else return false;
            
            var netRegPath = Path.Combine(wimmountdir, "net.reg");
            if (File.Exists(netRegPath))
                File.Delete(netRegPath);
            // In .reg syntax a doubled backslash is one character, so both values are stored as
            // x:\OOD\.
            var netRegContent = "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\.NETFramework]\r\n\"InstallRoot\"=\"x:\\\\OOD\\\\\"\r\n\"InstallRootArm64\"=\"x:\\\\OOD\\\\\"\r\n";
            File.WriteAllText(netRegPath, netRegContent);

            return true;
        }

        /// <summary>
        /// Rewrites the installed product path in product.reg and class.reg to the image path. The
        /// .reg files must already exist, or ReadAllText throws. It returns true whenever no
        /// exception occurs.
        /// </summary>
        public bool FixupRegFiles(string wimmountdir)
        {
            //modify reg file to use sane path

            // product.reg fixup
            var productRegPath = Path.Combine(wimmountdir, "product.reg");
            // reg.exe writes backslashes doubled, so the search text is doubled to match. Example:
            // C:\Program Files\Tool becomes C:\\Program Files\\Tool.
            var productPath = productDirectory.Replace(@"\", @"\\");
            // The replacement keeps the trailing-backslash form of productDirectory. C:\Tool\ maps
            // to x:\\Tool\\ and C:\Tool maps to x:\\Tool, using productShort "Tool". The verbatim
            // strings hold the doubled backslashes .reg escaping expects.
            var newProductPath = productDirectory[^1] == '\\' ? @"x:\\" + productShort + @"\\" : @"x:\\" + productShort;

            var productReg = File.ReadAllText(productRegPath);
            // string.Replace is ordinal and case-sensitive, so only exact-case occurrences of the
            // path are rewritten.
            productReg = productReg.Replace(productPath, newProductPath);
            File.WriteAllText(Path.Combine(wimmountdir, "product.reg"), productReg);

            // class.reg fixup
            var classRegPath = Path.Combine(wimmountdir, "class.reg");

            var classReg = File.ReadAllText(classRegPath);
            classReg = classReg.Replace(productPath, newProductPath);
            File.WriteAllText(Path.Combine(wimmountdir, "class.reg"), classReg);

            return true;
        }

        /// <summary>
        /// Writes start.cmd at the image root. The script runs in order: import the three .reg
        /// files, open START /MIN, register and start the agent service, run productStartPath and
        /// wait for it, then pause. It always returns true, and exceptions propagate.
        /// </summary>
        public bool WriteStartCMD(string wimmountdir)
        {
            var scString = $@"REG IMPORT X:\product.reg" + Environment.NewLine;
            scString += $@"REG IMPORT X:\class.reg" + Environment.NewLine;
            scString += $@"REG IMPORT X:\net.reg" + Environment.NewLine;
            scString += $@"START /MIN" + Environment.NewLine;
            // sc.exe requires a space after binpath= and type=. ProductAgentPath is quoted, but
            // productStartPath below is inserted as is.
            scString += $"SC CREATE {ProductAgentName} binpath= \"{ProductAgentPath}\" type= own" + Environment.NewLine;
            scString += "NET START \"" + ProductAgentName + "\"" + Environment.NewLine;
            scString += "start /wait " + productStartPath + Environment.NewLine;
            scString += "pause"; //debugging

            File.WriteAllText(Path.Combine(wimmountdir, "start.cmd"), scString);

            return true;
        }

        /// <summary>
        /// winpeshl.ini in system32 is read by WinPE at boot. Its [LaunchApp] entry makes cmd run
        /// X:\start.cmd. Both branches write the same content.
        /// </summary>
        public static bool WriteWinpeshlINI(string wimmountdir)
        {
            var winpeshlstring = @"[LaunchApp]" + Environment.NewLine;
            winpeshlstring += "AppPath=cmd /c X:\\start.cmd" + Environment.NewLine;

            var winpeshlpath = Path.Combine(wimmountdir, @"windows\system32\winpeshl.ini");
            if (!File.Exists(winpeshlpath))
            {
                File.WriteAllText(winpeshlpath, winpeshlstring);

                return true;
            }
            // overwrite the winpeshl if it exists
            File.SetAttributes(winpeshlpath, FileAttributes.Normal);
            File.Delete(winpeshlpath);
            File.WriteAllText(winpeshlpath, winpeshlstring);

            return true;
        }

        /// <summary>
        /// Unmounts with the changes committed, then deletes the mount directory even when the
        /// unmount throws. The non-recursive Directory.Delete needs the folder to be empty.
        /// </summary>
        public static void UnmountRecoveryWim(string wimMountDir, DismProgressCallback progressCallback)
        {
            try
            {
                DismApi.UnmountImage(wimMountDir, true, progressCallback, "UNMOUNT");
            }
            finally
            {
                Directory.Delete(wimMountDir);
            }
        }

        /// <summary>
        /// Yields candidate folders containing winre.wim as GLOBALROOT harddisk/partition paths,
        /// lazily. With onlyCorrect true, a ReAgent.xml that cannot be read yields nothing.
        /// Otherwise an unreadable or empty ReAgent.xml, or a disk that cannot be matched, switches
        /// to scanning disks 0 through 8 for partitions that hold \Recovery\WindowsRE\winre.wim.
        /// </summary>
        public static IEnumerable<string> GetRecoveryImagePath( bool onlyCorrect)
        {
            var found = GetReParameter(out ulong offset, out Guid guid, out uint id, out string? pathString);
            if (!found)
            {
                if (onlyCorrect)
                    yield break;
            }

            // Also invalid when ReAgent.xml parsed but every field is zero or empty.
            bool invalidEnvironment = !found || offset == 0 && guid == Guid.Empty && id == 0  && String.IsNullOrWhiteSpace(pathString);
            // Runs even when found is false, with the default values. An empty GUID and id 0 match
            // only a disk whose GUID and signature also match them.
            uint RecoveryDiskNumber = GetRecoveryDiskNumber(guid, id);
            invalidEnvironment |= (RecoveryDiskNumber == uint.MaxValue);
            if (invalidEnvironment)
            {
                for (uint currentDisk = 0; currentDisk < 9; currentDisk++)
                {
                    foreach (uint currentPartitionNumber in GetRecoveryPartitionNumber(currentDisk, offset, invalidEnvironment))
                    {
                        // uint.MaxValue is the end marker that GetRecoveryPartitionNumber always
                        // yields last, so it is skipped.
                        if (currentPartitionNumber != (uint.MaxValue))
                        {
                            RecoveryDiskNumber = currentDisk;                   
                            // Uses the path from ReAgent.xml when one was read, and the default
                            // \Recovery\WindowsRE otherwise.
                            yield return $@"\\.\GLOBALROOT\device\harddisk{RecoveryDiskNumber}\partition{currentPartitionNumber}{pathString ?? @"\Recovery\WindowsRE"}";
                        }
                    }
                  }
            }
            else
            {
                // Trusted path: only partitions on the matched disk whose offset equals the
                // ReAgent.xml offset are yielded, unless none match (see
                // GetRecoveryPartitionNumber).
                foreach (uint currentPartitionNumber in GetRecoveryPartitionNumber(RecoveryDiskNumber, offset, invalidEnvironment))
                {
                    if (currentPartitionNumber != (uint.MaxValue))
                    {
                        yield return $@"\\.\GLOBALROOT\device\harddisk{RecoveryDiskNumber}\partition{currentPartitionNumber}{pathString}";
                    }
                }
            }
        }
        /// <summary>
        /// Get winre.wim information from
        /// "C:\Windows\System32\Recovery\ReAgent.xml"
        /// </summary>
        public static bool GetReParameter(out ulong offset, out Guid guid, out uint id, out string? pathString)
        {
            // The outputs are reset first, so callers see zero, empty or null values on failure.
            offset = 0;
            guid = new Guid();
            id = 0;
            pathString = null;
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(File.ReadAllText(@"c:\windows\system32\recovery\reagent.xml"));
                var winreNodes = xdoc.GetElementsByTagName("WinreLocation");
                if (winreNodes.Count == 0)
                    return false;

                XmlNode? winre = winreNodes[0];
                if (winre == null)
                    return false;
                if (winre.Attributes == null)
                    return false;

                var offsetString = winre.Attributes["offset"]?.Value;
                var guidString = winre.Attributes["guid"]?.Value;
                var idString = winre.Attributes["id"]?.Value;
                // pathString is set before the completeness check, so a false return can still
                // carry the path attribute, and GetRecoveryImagePath then uses it.
                pathString = winre?.Attributes["path"]?.Value;
                if (offsetString is null || guidString is null || pathString is null || idString is null)
                    return false;

                offset = Convert.ToUInt64(offsetString);
                guid = Guid.Parse(guidString);
                id = Convert.ToUInt32(idString);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Yields partition numbers on one disk, then always yields uint.MaxValue as an end marker.
        /// Normally partitions whose offset equals offset match. In fallback mode every partition
        /// on the disk is considered, but only those holding Recovery\WindowsRE\winre.wim are kept.
        /// When nothing matched, partition numbers 0 through 9 are yielded: all of them without
        /// fallback, or only those with the file in fallback mode.
        /// </summary>
        public static IEnumerable<uint> GetRecoveryPartitionNumber(uint RecoveryDiskNumber, ulong offset, bool fallback)
        {
            bool invalid = true;
            foreach (Partition partition in Partition.GetInstances())
            {
                if (partition.DiskNumber == RecoveryDiskNumber && (offset == partition.Offset || fallback))
                {
                    if (fallback)
                    {
                        if (!File.Exists($@"\\.\GLOBALROOT\device\harddisk{RecoveryDiskNumber}\partition{partition.PartitionNumber}\Recovery\WindowsRE\winre.wim"))
                            continue;
                    }
                    invalid = false;
                    yield return partition.PartitionNumber;
                }
            }
            if (invalid)
            {
                for (uint currentPartitionNumber = 0; currentPartitionNumber <= 9; currentPartitionNumber++)
                {
                    if (!fallback || File.Exists($@"\\.\GLOBALROOT\device\harddisk{RecoveryDiskNumber}\partition{currentPartitionNumber}\Recovery\WindowsRE\winre.wim"))
                    {
                        yield return currentPartitionNumber;
                    }
                }
            }
            yield return uint.MaxValue;
        }

        /// <summary>
        /// Returns the number of the first disk whose signature equals id and whose GUID, when it
        /// has one, equals guid. A disk with a null GUID is matched by signature alone. It returns
        /// uint.MaxValue when no disk matches.
        /// </summary>
        public static uint GetRecoveryDiskNumber(Guid guid, uint id)
        {
            foreach (Disk disk in Disk.GetInstances())
            {
                if (disk.Guid != null)
                    if (!Guid.Parse(disk.Guid).Equals(guid))
                        continue;
                if (disk.Signature == id)
                    return disk.Number;
            }
            return uint.MaxValue;
        }

        /// <summary>
        /// Writes a diskpart script to the temp folder and runs it. The script shrinks volume C by
        /// 2000 MB, creates a primary NTFS partition labelled Recovery as drive R, and sets its id
        /// and GPT attributes. It returns true only for exit code 0.
        /// </summary>
        public static bool CreateRecoveryPartition()
        {

            var diskpartScriptPath = Path.Combine(Path.GetTempPath(), "diskpart.txt");
            
            var diskpartScript = 
                @"select vol c" + Environment.NewLine +
                @"shrink desired=2000 minimum=2000" + Environment.NewLine +
                @"create partition primary" + Environment.NewLine +
                @"format quick fs=ntfs label=""Recovery""" + Environment.NewLine +
                @"assign letter=""R""" + Environment.NewLine +
                @"set id=""de94bba4-06d1-4d40-a16a-bfd50179d6ac""" + Environment.NewLine +
                @"gpt attributes=0x8000000000000001" + Environment.NewLine;

            File.WriteAllText(diskpartScriptPath, diskpartScript);

            var diskpartInfo = new ProcessStartInfo("diskpart.exe");
            diskpartInfo.ArgumentList.Add("/s");
            diskpartInfo.ArgumentList.Add(diskpartScriptPath);
            var process = Process.Start(diskpartInfo);
            process.WaitForExit();

            return process.ExitCode == 0;
        }

        /// <summary>
        /// Attaches the image file and binds its volume to mountpoint only when a volume path is
        /// found. The object is returned either way, so the caller can detach it.
        /// </summary>
        private static VirtualDiskSupport MountVirtualDisk(string filename, string mountpoint)
        {
            VirtualDiskSupport virtualDisk = new VirtualDiskSupport();

            virtualDisk.AttachVirtualDisk(filename);
            var volumePath = virtualDisk.FindVirtualDiskVolumePath();
            if (!String.IsNullOrWhiteSpace(volumePath))
            {
                virtualDisk.MountVirtualDiskToDriveLetter(volumePath, mountpoint);
            }

            return virtualDisk;
        }

        /// <summary>
        /// Mounts an installation ISO at X:\, mounts index 1 of sources\install.wim read-only in a
        /// temp folder, and copies its winre.wim over System32\Recovery\winre.wim. Failures
        /// propagate after cleanup.
        /// </summary>
        public static void RestoreWinREusingISO(string isoPath)
        {
            var success = false;
            VirtualDiskSupport virtualDisk = null;
            try
            {
                virtualDisk = MountVirtualDisk(isoPath, @"X:\");

                

                string tempMount = Path.Combine(Path.GetTempPath(), "InstallWIM");
                // Clears any leftover temp mount folder so DISM mounts into an empty directory.
                if (Directory.Exists(tempMount))
                    Directory.Delete(tempMount, true);
                Directory.CreateDirectory(tempMount);

                string installWimPath = Path.Combine("X:", "sources", "install.wim");

                DismApi.Initialize(DismLogLevel.LogErrors);
                // Set right after Initialize, so Shutdown is called only when DISM was
                // initialized.
                success = true;

                DismApi.MountImage(installWimPath, tempMount, 1, true, DismMountImageOptions.Optimize);

                File.Copy(Path.Combine(tempMount, "Windows", "System32", "recovery", "winre.wim"), @"C:\Windows\System32\Recovery\winre.wim", true);
            }
            finally
            {
                if (success)
                {
                    // Unmounts every DISM-mounted image, not only this one, and discards changes.
                    foreach(var mountedImage in DismApi.GetMountedImages())
                    {
                        DismApi.UnmountImage(mountedImage.MountPath, false);
                    }
                    DismApi.Shutdown();
                }
                // Runs even when DISM never started, so the ISO is always detached once attached.
                virtualDisk?.DetachVirtualDisk();

            }
        }

        /// <summary>
        /// Returns null when the file is missing or has no product version. Example: "10.0.19041.1"
        /// parses to Build 19041.
        /// </summary>
        private static Version GetWindowsVersionFromExecutable(string executable)
        {
            if (!File.Exists(executable))
                return null;
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(executable);
            if (versionInfo.ProductVersion == null)
                return null;
            return Version.Parse(versionInfo.ProductVersion);
        }

        public static Version GetWindowsVersion()
        {
            return GetWindowsVersionFromExecutable(Path.Combine(Environment.SystemDirectory, "ntdll.dll"));
        }

        /// <summary>
        /// True when any image in winrePath\winre.wim has the same build number as ntdll.dll.
        /// Example: image build 19041 on an OS with build 19045 gives false. A null OS version
        /// makes every comparison false.
        /// </summary>
        public static bool CheckWinREVersion(string winrePath)
        {
            var found = false;
            DismApi.Initialize(DismLogLevel.LogErrorsWarningsInfo);
            try
            {
                foreach (DismImageInfo image in DismApi.GetImageInfo(Path.Combine(winrePath, "winre.wim")))
                {
                    int buildNumber = image.ProductVersion.Build;

                    if (buildNumber == GetWindowsVersion()?.Build)
                    { 
                        found = true;
                        break;
                    }
                }
            }
            finally
            {
                DismApi.Shutdown();
            }
            return found;
        }

        /// <summary>
        /// Replaces System32\Recovery\winre.wim with the given file and re-enables the recovery
        /// environment. It returns the result of the final reagentc /enable.
        /// </summary>
        public static bool RepairRecoveryEnvironment(string winre)
        {
            var tempfilename = Path.GetTempFileName();
            var currentwimfile = @"c:\windows\system32\Recovery\winre.wim";
            // The temp copy keeps the data available even when winre is the same file deleted
            // below.
            File.Copy(winre, tempfilename, true);

            ControlRecoveryEnvironment(false);
            if (File.Exists(currentwimfile))
            {
                File.Delete(currentwimfile);
            }
            File.Copy(tempfilename, currentwimfile, true);
            // ReAgent.xml is renamed, overwriting any earlier ReAgent_Old.xml, before enabling
            // again. File.Move throws if ReAgent.xml is absent.
            File.Move(@"c:\windows\system32\Recovery\ReAgent.xml", @"c:\windows\system32\Recovery\ReAgent_Old.xml", true);
            return ControlRecoveryEnvironment(true);
        }
        #endregion
    }
}
