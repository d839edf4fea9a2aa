/*
 * Installs the app from a zip bundle embedded in the executable, checking the whole bundle's
 * SHA-256 against BundleHash before anything is written. The bundle is read once into memory, and
 * each of Extract and Verify opens its own read-only archive over that same byte array. A normal
 * run reuses a versioned folder under LocalApplicationData if its files already match the bundle.
 * Otherwise it extracts into a staging folder beside it, verifies that, and moves it into place.
 * It then adds a Start menu shortcut and launches the app; --verify-only instead extracts to a
 * temporary folder, verifies, and deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TaleWeaveSetup
{
    internal static partial class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                byte[] data = ReadBundle();
                // Hex yields uppercase digits, so the comparison ignores case to accept BundleHash
                // in either case.
                if (!Hash(data).Equals(BundleHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("インストールデータの整合性を確認できませんでした。");
                }
                if (args.Length == 1 && args[0] == "--verify-only")
                {
                    // A fresh GUID name, formatted as 32 digits with no dashes, keeps repeated or
                    // concurrent checks from colliding.
                    string verify = Path.Combine(Path.GetTempPath(), "TaleWeaveVerify-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        Extract(data, verify);
                        // A file mismatch ends with exit code 2 once the folder is removed. Failures
                        // from the hash check or from extraction go to the catch block and show a
                        // message box instead.
                        if (!Verify(verify, data)) Environment.ExitCode = 2;
                    }
                    finally
                    {
                        if (Directory.Exists(verify)) Directory.Delete(verify, true);
                    }
                    return;
                }
                string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TaleWeave");
                // The folder name is tied to the bundle, e.g. a hash starting "AB12CD34" gives
                // "1.0.0-ab12cd34"; Substring throws if BundleHash has fewer than 8 characters.
                string final = Path.Combine(programs, "1.0.0-" + BundleHash.Substring(0, 8).ToLowerInvariant());
                // An existing folder whose every archived file matches in size and hash is reused
                // without extracting again.
                if (!Verify(final, data))
                {
                    Directory.CreateDirectory(programs);
                    // Staging sits in the same parent as the final folder, so Directory.Move is a
                    // rename within one volume, which Directory.Move requires.
                    string stage = Path.Combine(programs, ".install-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        Extract(data, stage);
                        if (!Verify(stage, data)) throw new InvalidDataException("展開したファイルの整合性を確認できませんでした。");
                        if (Directory.Exists(final))
                        {
                            // A folder that exists but failed Verify is left untouched, and the
                            // new copy goes to a sibling suffixed with the UTC time as
                            // yyyyMMddHHmmss.
                            final = Path.Combine(programs, "1.0.0-" + BundleHash.Substring(0, 8).ToLowerInvariant() + "-repair-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        }
                        Directory.Move(stage, final);
                    }
                    finally
                    {
                        // Once moved, the staging folder is gone; after a failure it is removed.
                        if (Directory.Exists(stage)) Directory.Delete(stage, true);
                    }
                }
                string exe = Path.Combine(final, "TaleWeave.exe");
                // Shortcut failures are swallowed inside CreateShortcut, so they never stop the
                // launch.
                CreateShortcut(exe);
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.WorkingDirectory = final;
                psi.UseShellExecute = true;
                Process.Start(psi);
                MessageBox.Show("TaleWeaveをインストールし、起動しました。\nスタートメニューにも追加されています。", "TaleWeave Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("インストールできませんでした。\n\n" + ex.Message, "TaleWeave Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static byte[] ReadBundle()
        {
            // The resource is copied into an array because the bytes are hashed, extracted and
            // verified separately.
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("TaleWeaveBundle"))
            {
                if (input == null) throw new InvalidDataException("内蔵データが見つかりません。");
                using (MemoryStream ms = new MemoryStream())
                {
                    input.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static void Extract(byte[] data, string root)
        {
            Directory.CreateDirectory(root);
            // The trailing separator stops a sibling such as "stage-x" from passing the prefix
            // test meant for "stage".
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (MemoryStream ms = new MemoryStream(data, false))
            using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries whose names climb out of the root with ".." or rooted paths resolve
                    // outside rootFull and abort the whole extraction.
                    if (!path.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("危険なファイルパスを拒否しました。");
                    }
                    // Zip directory entries have an empty Name because their FullName ends with
                    // '/'.
                    if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(path);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (Stream src = entry.Open())
                        using (FileStream dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            src.CopyTo(dst);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only if every file entry exists under root with equal length and SHA-256.
        /// Any exception counts as a mismatch. Files in the folder that the archive does not list
        /// are not examined.
        /// </summary>
        private static bool Verify(string root, byte[] data)
        {
            try
            {
                if (!Directory.Exists(root)) return false;
                string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (MemoryStream ms = new MemoryStream(data, false))
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        string path = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        // Checking length first avoids hashing files whose sizes already differ.
                        if (!path.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || new FileInfo(path).Length != entry.Length) return false;
                        using (Stream s = entry.Open()) using (FileStream f = File.OpenRead(path))
                        {
                            if (!Hash(s).Equals(Hash(f), StringComparison.OrdinalIgnoreCase)) return false;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) { return Hex(sha.ComputeHash(data)); }
        }

        private static string Hash(Stream data)
        {
            using (SHA256 sha = SHA256.Create()) { return Hex(sha.ComputeHash(data)); }
        }

        private static string Hex(byte[] bytes)
        {
            // BitConverter gives "AB-CD-…"; removing dashes leaves 64 uppercase hex digits for a
            // SHA-256 digest.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        private static void CreateShortcut(string exe)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TaleWeave");
                Directory.CreateDirectory(dir);
                // The shortcut is made through the WScript.Shell COM object with late binding, so
                // no interop assembly is referenced.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(Path.Combine(dir, "TaleWeave.lnk"));
                shortcut.TargetPath = exe;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
                // The ",0" suffix selects the first icon in the executable.
                shortcut.IconLocation = exe + ",0";
                shortcut.Description = "TaleWeave — 物語の続きを、あなたと。";
                shortcut.Save();
            }
            catch
            {
            }
        }
    }
}
