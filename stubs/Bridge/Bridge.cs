/*
 * Stand-in for the PRIVOMEX bridge program, which is not in this repository. It does only what the
 * launcher relies on: --self-test checks its runtime folder, writes Unified-self-test.txt into the
 * working folder and exits 0 only when every check passes; with no arguments it notes its start in
 * Bridge.log there and exits.
 */
using System;
using System.IO;
internal class Bridge
{
    static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        if (args.Length == 1 && args[0] == "--self-test")
        {
            string config = Path.Combine(dir, "PRIVOMEX-Bridge.exe.config");
            string[] lines =
            {
                Check("SimConnect.dll loads from " + dir, () => Same(SimConnectLibrary.Location(), Path.Combine(dir, "SimConnect.dll"))),
                Check("PRIVOMEX-Bridge.exe.config is in force", () => File.Exists(config) && Same(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, config))
            };
            File.WriteAllLines("Unified-self-test.txt", lines);
            return Array.TrueForAll(lines, l => l.StartsWith("PASS")) ? 0 : 1;
        }
        File.AppendAllText("Bridge.log", DateTime.Now.ToString("s") + " Bridge started in " + Environment.CurrentDirectory + Environment.NewLine);
        return 0;
    }

    static string Check(string name, Func<bool> test)
    {
        bool pass;
        // A library that fails to load throws when the check runs, which makes it a FAIL line.
        try { pass = test(); }
        catch (Exception) { pass = false; }
        return (pass ? "PASS " : "FAIL ") + name;
    }

    static bool Same(string a, string b)
    {
        return Path.GetFullPath(a) == Path.GetFullPath(b);
    }
}
