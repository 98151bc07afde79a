/*
 * Unpacks the embedded bridge program, SimConnect library, config and licence texts into a
 * per-user folder named after their hashes, using Place so an existing file is reused only if its
 * content matches. Main then does one of three things: writes a pass note for --bundle-check, runs
 * the bridge's self-test and waits for it, or starts the bridge and returns. Any failure sets exit
 * code 1 and is reported in a file (self-test) or a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
internal class AlriVexLauncher
{
    static string Hash(byte[] b)
    {
        // The result is uppercase hex with the dashes removed, 64 characters long.
        using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "");
    }

    static byte[] Resource(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            // GetManifestResourceStream returns null for an unknown name.
            if (s == null) throw new IOException("Missing bundled file: " + name);
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
    }

    static void Place(string path, byte[] bytes)
    {
        if (File.Exists(path))
        {
            // An existing file with different content is an error and is never overwritten.
            if (Hash(File.ReadAllBytes(path)) != Hash(bytes))
                throw new IOException("A runtime file was changed. Close Bridge and remove this runtime folder before retrying: " + Path.GetDirectoryName(path));
            return;
        }
        // Writing to a unique temp name and then moving it keeps a half-written file from
        // appearing under the final name.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, bytes);
        try
        {
            // If another launcher placed the same file first, the move fails, but that failure is
            // ignored when the contents match; finally removes the leftover temp file.
            try { File.Move(temp, path); }
            catch { if (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != Hash(bytes)) throw; }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            byte[] exe = Resource("Bridge.exe"), simconnect = Resource("SimConnect.dll");
            // The config and licence texts count too, so a launcher that changes only them does
            // not meet the files an older one placed.
            byte[] config = Resource("Bridge.config");
            string texts = Hash(config);
            foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                if (name.StartsWith("License.")) texts += Hash(Resource(name));
            // Gives a 46-character tag, so changing any bundled file yields a new folder.
            string tag = Hash(exe).Substring(0, 20) + "-" + Hash(simconnect).Substring(0, 12) + "-" + Hash(Encoding.UTF8.GetBytes(texts)).Substring(0, 12);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlriVexSim", "BridgeRuntime", tag);
            Directory.CreateDirectory(dir);
            Place(Path.Combine(dir, "PRIVOMEX-Bridge.exe"), exe);
            Place(Path.Combine(dir, "SimConnect.dll"), simconnect);
            Place(Path.Combine(dir, "PRIVOMEX-Bridge.exe.config"), config);
            Directory.CreateDirectory(Path.Combine(dir, "licenses"));
            foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                if (name.StartsWith("License."))
                {
                    // "License." has 8 characters, so "License.MIT.txt" becomes "MIT.txt".
                    string file = name.Substring(8);
                    // Rejects names with directory parts so every file stays inside licenses.
                    if (Path.GetFileName(file) != file) throw new IOException("Invalid license resource");
                    Place(Path.Combine(dir, "licenses", file), Resource(name));
                }
            if (args.Length == 1 && args[0] == "--bundle-check")
            {
                File.WriteAllText(Path.Combine(dir, "bundle-check.txt"), "PASS embedded Bridge and SimConnect extracted and SHA256-verified.\r\n" + dir);
                return;
            }
            // Any other arguments start the bridge with no arguments.
            string arguments = args.Length == 1 && args[0] == "--self-test" ? "--self-test" : "";
            using (var p = Process.Start(new ProcessStartInfo(Path.Combine(dir, "PRIVOMEX-Bridge.exe"), arguments) { WorkingDirectory = dir, UseShellExecute = false }))
            {
                // A normal launch does not wait for the bridge to exit.
                if (arguments != "")
                {
                    p.WaitForExit();
                    Environment.ExitCode = p.ExitCode;
                    string report = Path.Combine(dir, "Unified-self-test.txt");
                    if (p.ExitCode != 0 || !File.Exists(report))
                        throw new IOException("Packaged Bridge self-test failed; inspect " + dir);
                    File.Copy(report, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packaged-self-test.txt"), true);
                }
            }
        }
        catch (Exception ex)
        {
            Environment.ExitCode = 1;
            // Only the first argument is checked here, unlike the exact single-argument test
            // above.
            if (args.Length > 0 && args[0] == "--self-test")
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packaged-self-test-error.txt"), ex.ToString());
            else MessageBox.Show(ex.Message, "AlriVex Bridge could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
