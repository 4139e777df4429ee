/*
 * Launches a bundled program after unpacking it from the embedded payload.zip into a per-user
 * folder named after the SHA-256 of the payload. A named mutex derived from that hash serialises
 * concurrent launches while Prepare extracts and verifies the files. On first run the files are
 * extracted into a fresh temporary folder, verified, then moved into place. Later runs only
 * re-verify the existing folder before starting the program without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;

internal static class PortableLauncher
{
    const string Program = "OrdnerPapierkorb.exe";
    const string AppName = "MEI löschen";
    /// <summary>
    /// Case-insensitive keys mean two archive entries differing only by case make the Add in
    /// Prepare throw.
    /// </summary>
    static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    [STAThread]
    static int Main(string[] arguments)
    {
        // Only no arguments or a single help flag are accepted; anything else returns exit code 2.
        bool knownArguments = arguments.Length == 0 || (arguments.Length == 1 && (arguments[0] == "--help" || arguments[0] == "-h"));
        if (!knownArguments) { MessageBox.Show("Unbekannte Parameter. Verwende --help.", AppName); return 2; }
        if (arguments.Length == 1) { MessageBox.Show("Ohne Parameter öffnet sich die Ordnerauswahl.\n--help oder -h zeigt diese Hilfe.\nDie Ordnerbearbeitung wird in der Oberfläche bestätigt.", AppName); return 0; }

        try
        {
            string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // Falls back to the shell folder when the variable is empty, relative or points
            // nowhere; the chosen value is also passed to the child process.
            if (string.IsNullOrEmpty(localAppData) || !Path.IsPathRooted(localAppData) || !Directory.Exists(localAppData))
                localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(localAppData)) throw new IOException("Windows meldet keinen lokalen Benutzerordner.");
            string root = Path.Combine(localAppData, "ZensatraSoftware", "MEILoeschen", "Portable");
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                string fingerprint = Digest(payload);
                // Digest reads the stream to its end, so it must be rewound before ZipArchive
                // reads the central directory.
                payload.Position = 0;
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                using (Mutex mutex = new Mutex(false, @"Local\MEILoeschenPortable-" + fingerprint))
                {
                    bool locked;
                    try { locked = mutex.WaitOne(TimeSpan.FromMinutes(2)); }
                    catch (AbandonedMutexException) { locked = true; }
                    if (!locked) throw new IOException("Ein anderer Start bereitet die Laufzeitdateien noch vor.");
                    try
                    {
                        string directory = Prepare(root, fingerprint, archive);
                        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(directory, Program));
                        start.WorkingDirectory = directory;
                        start.UseShellExecute = false;
                        start.EnvironmentVariables["LOCALAPPDATA"] = localAppData;
                        // The process handle is disposed at once; the launcher neither waits for
                        // nor reports the child's exit code.
                        using (Process.Start(start)) { }
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show("Die Standalone-App konnte nicht gestartet werden.\n\n" + error.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Every entry name is validated before anything is written to disk. Because extraction goes to
    /// a unique temporary folder and is moved only after Verify succeeds, the fingerprint folder
    /// never exists half-written.
    /// </summary>
    static string Prepare(string root, string fingerprint, ZipArchive archive)
    {
        EnsureDirectory(root);
        string directory = Path.Combine(root, fingerprint);
        Dictionary<string, ZipArchiveEntry> files = new Dictionary<string, ZipArchiveEntry>(PathComparer);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Directory entries end in '/', which leaves an empty final segment that Target
            // rejects, so the archive must list only files.
            string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            Target(directory, relative);
            files.Add(relative, entry);
        }
        if (!files.ContainsKey(Program)) throw new InvalidDataException("Im Programmarchiv fehlt die ausführbare Datei.");
        if (!Directory.Exists(directory))
        {
            string start = Path.Combine(root, ".start-" + Guid.NewGuid().ToString("N"));
            EnsureDirectory(start);
            foreach (KeyValuePair<string, ZipArchiveEntry> file in files)
            {
                string destination = Target(start, file.Key);
                EnsureDirectory(Path.GetDirectoryName(destination));
                file.Value.ExtractToFile(destination);
            }
            Verify(start, files);
            Directory.Move(start, directory);
        }
        else Verify(directory, files);
        return directory;
    }

    static string Target(string root, string relative)
    {
        foreach (string part in relative.Split(Path.DirectorySeparatorChar))
        {
            // Rejects empty segments, trailing dots or spaces and invalid characters; for example
            // "a/../b" fails because ".." ends with a dot.
            if (string.IsNullOrEmpty(part) || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("Ungültiger Dateiname im Programmarchiv.");
        }
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // Appending the separator stops a sibling such as "root2\x" from passing as being under
        // "root".
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dateiname liegt außerhalb des Programmordners.");
        return full;
    }

    static void EnsureDirectory(string directory)
    {
        string parent = Path.GetDirectoryName(directory);
        // Recursing to the drive root first means every ancestor, not just the leaf, is checked
        // for a reparse point.
        if (parent != null) EnsureDirectory(parent);
        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
        CheckLink(directory);
    }
    static void CheckLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Ein Windows-Verweis verhindert den Start: " + path);
    }
    static void Verify(string directory, Dictionary<string, ZipArchiveEntry> files)
    {
        // Walks the tree with an explicit stack. Empty folders are tolerated, but every file must
        // match an archive entry by relative path, length and hash.
        Stack<string> pending = new Stack<string>();
        pending.Push(directory);
        int count = 0;
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            CheckLink(current);
            foreach (string entry in Directory.EnumerateFileSystemEntries(current))
            {
                CheckLink(entry);
                if (Directory.Exists(entry)) pending.Push(entry);
                else
                {
                    // Strips the root plus its separator, giving the same key format that Prepare
                    // stored.
                    string relative = entry.Substring(directory.Length + 1);
                    ZipArchiveEntry zipEntry;
                    if (!files.TryGetValue(relative, out zipEntry)) throw new IOException("Unerwartete Datei im Programmordner: " + relative);
                    using (Stream expected = zipEntry.Open(), actual = File.OpenRead(entry))
                        if (actual.Length != zipEntry.Length || Digest(expected) != Digest(actual)) throw new IOException("Eine Laufzeitdatei wurde verändert: " + relative);
                    count++;
                }
            }
        }
        // Unexpected files already throw and keys are unique, so a count shortfall can only mean
        // missing files.
        if (count != files.Count) throw new IOException("Im Programmordner fehlen Laufzeitdateien.");
    }

    static string Digest(Stream file)
    {
        // Produces 64 uppercase hex characters with the dashes removed, usable directly in folder
        // and mutex names.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
    }
}
