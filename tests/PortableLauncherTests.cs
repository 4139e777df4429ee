/*
 * Tests a launcher type loaded by reflection in three ways. The message-box cases call its private
 * Main in this process while a timer reads and closes the box. The start case runs the built
 * executable under mono with a fresh LOCALAPPDATA and compares the output of two runs. The rule
 * cases pass small in-memory zip archives to private Prepare, then alter the unpacked folder or
 * use bad entry names and expect exceptions. Every case works in its own new temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

static class Launcher
{
    /// <summary>
    /// GetType with true throws when the type is absent, so a missing type fails every test at
    /// class initialization.
    /// </summary>
    public static readonly Type Type = Assembly.Load("PortableLauncher").GetType("PortableLauncher", true);

    public static object Call(string name, params object[] arguments)
    {
        // Invoke wraps the callee's exception in TargetInvocationException; rethrowing the inner
        // one lets Assert.Throws see the launcher's own exception type.
        try { return Type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    public static string NewFolder()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets a distinct, empty
        // folder.
        string folder = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

// Jobs 1 and 2 open message boxes; they stay in this one class so that no two boxes are open at once.
public class MessageBoxJobs
{
    /// <summary>
    /// Returns the launcher's exit code, and as caption the title of the first form the timer
    /// closed, or null if no form was seen.
    /// </summary>
    static int Main(string argument, out string caption)
    {
        string shown = null;
        // Created on this thread, the timer ticks inside the box's modal loop and closes it.
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                // Ticks that come before the box opens return here instead of indexing an empty
                // collection.
                if (Application.OpenForms.Count == 0) return;
                shown = Application.OpenForms[0].Text;
                Application.OpenForms[0].Close();
            };
            timer.Start();
            // The string array is wrapped in object[] so it reaches Main as its single parameter
            // rather than being spread over params.
            int code = (int)Launcher.Call("Main", new object[] { new[] { argument } });
            // Main can only return once the tick has closed its box, so shown is set by then.
            caption = shown;
            return code;
        }
    }

    [Fact]
    public void HelpShowsTheHelpBoxAndExitsWithZero()
    {
        string caption;
        Assert.Equal(0, Main("--help", out caption));
        Assert.Equal("MEI löschen", caption);
    }

    [Fact]
    public void UnknownParameterShowsTheRefusalAndExitsWithTwo()
    {
        string caption;
        Assert.Equal(2, Main("--x", out caption));
        Assert.Equal("MEI löschen", caption);
    }
}

// Job 3 as a user runs it: the built launcher in its own process, under a new LOCALAPPDATA.
public class StartJob
{
    static string Start(string localAppData)
    {
        string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PortableLauncher.exe");
        // Redirecting standard output requires UseShellExecute to be false.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + launcher + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        // The child inherits this LOCALAPPDATA, so the launcher unpacks into the new folder.
        start.EnvironmentVariables["LOCALAPPDATA"] = localAppData;
        using (Process process = Process.Start(start))
        {
            // A fault would leave an error box open, so the launcher is not waited for without end.
            if (!process.WaitForExit(60000)) process.Kill();
            string output = process.StandardOutput.ReadToEnd();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    [Fact]
    public void StartUnpacksOnceAndStartsTheProgramEveryTime()
    {
        string localAppData = Launcher.NewFolder();
        string output = Start(localAppData);
        // Exactly one entry under the portable folder means the run created one unpack folder.
        string directory = Assert.Single(Directory.GetFileSystemEntries(Path.Combine(localAppData, "ZensatraSoftware", "MEILoeschen", "Portable")));
        Assert.Matches("^[0-9A-F]{64}$", Path.GetFileName(directory));
        // The started program prints its working directory and LOCALAPPDATA, so this proves it ran
        // inside the unpack folder.
        Assert.Contains(directory + " LOCALAPPDATA=" + localAppData, output);
        Assert.True(File.Exists(Path.Combine(directory, "OrdnerPapierkorb.exe")));
        // Identical output on the second run shows the same folder was used again.
        Assert.Equal(output, Start(localAppData));
    }
}

// The rules the start rests on, through Prepare with small archives.
public class PrepareRules
{
    static void Prepare(string root, params string[] names)
    {
        // leaveOpen true keeps the stream usable after the writing archive is disposed.
        MemoryStream data = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(data, ZipArchiveMode.Create, true))
            foreach (string name in names)
            {
                // Each entry holds its own name as UTF-8, so contents differ between entries.
                byte[] content = Encoding.UTF8.GetBytes(name);
                using (Stream entry = archive.CreateEntry(name).Open()) entry.Write(content, 0, content.Length);
            }
        // The stream must be rewound before the read-mode archive parses it.
        data.Position = 0;
        using (ZipArchive archive = new ZipArchive(data, ZipArchiveMode.Read))
            Launcher.Call("Prepare", root, "FINGERPRINT", archive);
    }

    [Theory]
    [InlineData("changed", "Eine Laufzeitdatei wurde verändert: OrdnerPapierkorb.exe")]
    [InlineData("extra", "Unerwartete Datei im Programmordner: extra")]
    [InlineData("missing", "Im Programmordner fehlen Laufzeitdateien.")]
    [InlineData("link", "Ein Windows-Verweis verhindert den Start")]
    public void AChangedUnpackedFolderIsRefused(string change, string message)
    {
        string root = Launcher.NewFolder();
        string[] names = { "OrdnerPapierkorb.exe", "lib/data.txt" };
        Prepare(root, names);
        string directory = Path.Combine(root, "FINGERPRINT");
        // The new text has the same length as the original, 20 bytes, and differs only in the case
        // of one letter, so the refusal must come from comparing content, not size.
        if (change == "changed") File.WriteAllText(Path.Combine(directory, "OrdnerPapierkorb.exe"), "ordnerPapierkorb.exe");
        if (change == "extra") File.WriteAllText(Path.Combine(directory, "extra"), "");
        if (change == "missing") File.Delete(Path.Combine(directory, "lib", "data.txt"));
        // Runs ln -s on the host, so this case needs a system where ln exists.
        if (change == "link") Process.Start("ln", "-s /tmp \"" + Path.Combine(directory, "lib", "link") + "\"").WaitForExit();
        // The second Prepare meets the existing folder and has to check it.
        Exception error = Assert.Throws<IOException>(() => Prepare(root, names));
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public void BadArchivesAreRefused()
    {
        string root = Launcher.NewFolder();
        // An archive lacking the expected executable name is refused.
        Assert.Equal("Im Programmarchiv fehlt die ausführbare Datei.", Assert.Throws<InvalidDataException>(() => Prepare(root, "other.exe")).Message);
        // Two names that differ only in letter case are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => Prepare(root, "OrdnerPapierkorb.exe", "ordnerpapierkorb.EXE"));
        // A trailing dot, a trailing space and a parent-directory step are each refused.
        foreach (string name in new[] { "x.", "x ", "../x" })
            Assert.Equal("Ungültiger Dateiname im Programmarchiv.", Assert.Throws<InvalidDataException>(() => Prepare(root, "OrdnerPapierkorb.exe", name)).Message);
        // None of the refused archives leaves anything behind in root.
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }
}
