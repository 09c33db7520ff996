/*
 * Packs game logs and a user's description into a ZIP for feedback, shows the shell's folder
 * dialog to choose a game folder, and checks for, downloads and silently installs modpack updates.
 * On the update path, ModpackUpdates.Fetch reads a small JSON catalog from the test or stable
 * channel (a flag file selects it), Parse validates each field, and Download streams the installer
 * into a .part file while hashing it. AutoUpdate.Run chains these for a background run: it skips
 * while the game runs, compares the catalog version with the packBuild in the game folder's state
 * file, downloads, checks the game again and starts the installer with silent switches. SetTask
 * registers or removes a scheduled task through schtasks, using the XML from TaskXml. The two Test
 * methods check the parser and the task XML without network access and throw on the first
 * mismatch.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Web.Script.Serialization;
using System.Xml.Linq;

internal static class GameDiagnostics {
    /// <summary>
    /// Returns how many log files were copied. For an idea report the game folder is never touched,
    /// so no logs are added and the result is 0.
    /// </summary>
    public static int Export(string gameRoot, string destination, string[] mods, string problem = "", string battleMode = "Не вказано", string screenshot = null,
        string kind = "Проблема") {
        // The kind is compared as an exact string, and any other value is handled as a problem
        // report.
        bool idea = kind == "Ідея / пропозиція";
        if (!idea && !Directory.Exists(gameRoot)) throw new Exception("Вибери папку гри перед збиранням логів.");
        // Takes only top-level files named python, wot or game with a .log extension or a numbered
        // rotation such as game.log.3, ignoring case. Files that are reparse points, such as
        // symbolic links, are dropped.
        List<string> files = (idea ? Enumerable.Empty<string>() : Directory.GetFiles(gameRoot))
            .Where(path => Regex.IsMatch(Path.GetFileName(path), @"^(python|wot|game)\.(log|log\.\d+)$", RegexOptions.IgnoreCase))
            .Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0).ToList();
        // The path is resolved before the existence check so that the temporary archive goes into
        // the real destination folder. An existing file or folder there is never overwritten.
        destination = Path.GetFullPath(destination);
        if (File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Такий архів уже існує. Вибери іншу назву.");
        string screenshotExtension = null;
        if (!string.IsNullOrWhiteSpace(screenshot)) {
            screenshotExtension = Path.GetExtension(screenshot).ToLowerInvariant();
            if (!new[] { ".png", ".jpg", ".jpeg" }.Contains(screenshotExtension)) throw new IOException("Скриншот має бути PNG або JPG.");
            // Loading the image makes an unreadable or non-image file throw before any archive is
            // written. The image is disposed at once.
            using (Image ignored = Image.FromFile(screenshot)) { }
        }
        // Putting the temporary file beside the destination keeps the final File.Move within one
        // folder. The GUID keeps concurrent exports from colliding.
        string temporary = Path.Combine(Path.GetDirectoryName(destination), ".modpack-feedback-" + Guid.NewGuid().ToString("N") + ".partial");
        try {
            using (ZipArchive zip = ZipFile.Open(temporary, ZipArchiveMode.Create)) {
            foreach (string file in files) {
                ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileName(file));
                // FileShare.ReadWrite lets a log be read while another process still has it open
                // for writing.
                using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Stream target = entry.Open()) source.CopyTo(target);
            }
            // The entry name follows the kind: an idea gets a fixed heading line, and a problem
            // gets the battle mode as its first line.
            ZipArchiveEntry problemEntry = zip.CreateEntry(idea ? "Опис-ідеї.txt" : "Опис-проблеми.txt");
            // UTF8Encoding(false) writes the text without a byte-order mark.
            using (StreamWriter writer = new StreamWriter(problemEntry.Open(), new UTF8Encoding(false))) writer.Write(idea ? "Ідея / пропозиція\r\n\r\n" + problem : "Режим: " + battleMode + "\r\n\r\n" + problem);
            if (screenshotExtension != null) zip.CreateEntryFromFile(screenshot, "Скриншот" + screenshotExtension);
            ZipArchiveEntry listEntry = zip.CreateEntry("Опис-збірки.txt");
            // The mods are written one per line under the local timestamp. An empty array leaves
            // that section blank.
            using (StreamWriter writer = new StreamWriter(listEntry.Open(), new UTF8Encoding(false)))
                writer.Write("Модпак Renrenor 0.0.45\r\nЧас: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\nВибрані моди:\r\n" + string.Join("\r\n", mods) + "\r\n\r\nОпис користувача міститься в окремому текстовому файлі архіву.\r\nПеред надсиланням переглянь журнали: вони можуть містити нікнейм і локальні шляхи.\r\nПередай ZIP через Telegram: https://t.me/example_feedback\r\nАвтоматичного надсилання немає.");
            }
            // The archive is reopened only after the writing ZipArchive is disposed, which
            // completes the file. Each entry is then read to its end, so a damaged archive throws
            // here and the finally deletes it before any destination file exists.
            using (ZipArchive verification = ZipFile.OpenRead(temporary))
                foreach (ZipArchiveEntry entry in verification.Entries)
                    using (Stream input = entry.Open()) {
                        byte[] buffer = new byte[81920];
                        while (input.Read(buffer, 0, buffer.Length) > 0) { }
                    }
            // File.Move throws if the destination appeared in the meantime, and the finally then
            // removes the temporary file.
            File.Move(temporary, destination);
            return files.Count;
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// Shows the shell's common item dialog through hand-declared COM interfaces and returns the chosen
/// path.
/// </summary>
internal static class NativeFolderPicker {
    /// <summary>
    /// Both the executable and version.xml must be present. A missing or null folder fails the
    /// first test.
    /// </summary>
    public static bool IsGameFolder(string path) { return Directory.Exists(path) && File.Exists(Path.Combine(path, "WorldOfTanks.exe")) && File.Exists(Path.Combine(path, "version.xml")); }

    /// <summary>
    /// With ComImport and InterfaceIsIUnknown, calls are made by vtable slot position. Reordering,
    /// inserting or removing a member here makes every later call reach the wrong native function.
    /// </summary>
    [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so Pick can handle one status as a
        /// plain null result.
        /// </summary>
        [PreserveSig] int Show(IntPtr owner);
        void SetFileTypes(uint count, IntPtr filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out IntPtr name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int alignment);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
    }

    /// <summary>
    /// Only the leading members are declared, and their order must match the native slots just as
    /// in IFileDialog.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into a thrown exception.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, out IShellItem item);

    /// <summary>
    /// Returns null for the single status tested below, throws for other failures, and otherwise
    /// returns the path. The owner must not be null, because its Handle is read.
    /// </summary>
    public static string Pick(IWin32Window owner, string initial) {
        // Creates the COM object from its class id. The cast performs the interface query.
        IFileDialog dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")));
        IShellItem folder = null, result = null;
        IntPtr name = IntPtr.Zero;
        try {
            uint options;
            dialog.GetOptions(out options);
            // The current options are read first and three extra flags are ORed in, so the
            // dialog's defaults are kept.
            dialog.SetOptions(options | 0x20 | 0x40 | 0x800);
            dialog.SetTitle("Вибери папку World of Tanks");
            dialog.SetOkButtonLabel("Вибрати папку");
            // A start folder is set only when the initial path exists; otherwise the dialog keeps
            // its own default location.
            if (Directory.Exists(initial)) {
                Guid shellItemId = new Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE");
                SHCreateItemFromParsingName(Path.GetFullPath(initial), IntPtr.Zero, ref shellItemId, out folder);
                dialog.SetFolder(folder);
            }
            int status = dialog.Show(owner.Handle);
            // This status returns null without an exception. Marshal.ThrowExceptionForHR throws
            // only for failure codes, so success falls through to reading the result.
            if (status == unchecked((int)0x800704C7)) return null;
            Marshal.ThrowExceptionForHR(status);
            dialog.GetResult(out result);
            // The shell allocates the name. PtrToStringUni copies it into a managed string before
            // the finally frees the native memory with FreeCoTaskMem.
            result.GetDisplayName(0x80058000, out name);
            return Marshal.PtrToStringUni(name);
        } finally {
            // This runs on every exit, including the early null return, and releases only the
            // objects that were actually obtained.
            if (name != IntPtr.Zero) Marshal.FreeCoTaskMem(name);
            if (result != null) Marshal.ReleaseComObject(result);
            if (folder != null) Marshal.ReleaseComObject(folder);
            Marshal.ReleaseComObject(dialog);
        }
    }
}

/// <summary>
/// Data returned by Parse. File and Sha256 are either both null or both set, and Sha256 is always
/// uppercase hex.
/// </summary>
internal sealed class ModpackUpdate {
    public int Version;
    public string[] Notes;
    public string Download;
    public string File, Sha256;
    public string Label;
    /// <summary>
    /// Uses the catalog's displayVersion when present, otherwise "v" plus the build number; for
    /// example, 99 becomes "v99".
    /// </summary>
    public string DisplayVersion { get { return Label ?? "v" + Version; } }
}

internal static class ModpackUpdates {
    public const int CurrentBuild = 151;
    public const string StableCatalogUrl = "https://raw.githubusercontent.com/renrenor/wot-drops-miner-updates/main/modpack-version.json";
    public const string TestCatalogUrl = "https://raw.githubusercontent.com/renrenor/wot-drops-miner-updates/main/modpack-version-test.json";
    /// <summary>
    /// Only the existence of this file matters; its content is never read.
    /// </summary>
    public static string ChannelFlag {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renrenor", "Modpack", "channel-test"); }
    }
    public static bool TestChannel {
        // Any exception from the path lookup or from File.Exists counts as the stable channel.
        get { try { return File.Exists(ChannelFlag); } catch { return false; } }
    }
    public static string CatalogUrl { get { return TestChannel ? TestCatalogUrl : StableCatalogUrl; } }
    /// <summary>
    /// Throws InvalidDataException for every rejected field. The size limit counts UTF-8 bytes
    /// rather than characters, so each Cyrillic letter uses two of the 4096 bytes.
    /// </summary>
    public static ModpackUpdate Parse(string text) {
        if (Encoding.UTF8.GetByteCount(text) > 4096) throw new InvalidDataException("Update catalog too large");
        var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        object version;
        // JavaScriptSerializer yields an int for a small whole JSON number, so 99 passes while 1.5
        // or "99" fails the type test. The accepted range is 1 to 1000000.
        if (values == null || !values.TryGetValue("version", out version) || !(version is int) || (int)version < 1 || (int)version > 1000000)
            throw new InvalidDataException("Invalid update version");
        object notes;
        if (!values.TryGetValue("notes", out notes) || !(notes is IList)) throw new InvalidDataException("Invalid release notes");
        // The notes must be an array of at most 8 strings, each non-blank and at most 240
        // characters. An empty array is accepted.
        object[] items = ((IList)notes).Cast<object>().ToArray();
        if (items.Length > 8 || items.Any(value => !(value is string) || string.IsNullOrWhiteSpace((string)value) || ((string)value).Length > 240))
            throw new InvalidDataException("Invalid release notes");
        object download;
        // The download link must match this exact channel prefix followed by a numeric post id,
        // with nothing after it.
        if (!values.TryGetValue("download", out download) || !(download is string) ||
            !Regex.IsMatch((string)download, @"^https://t\.me/renrenor/[0-9]+$")) throw new InvalidDataException("Invalid download post");
        object objectFile, objectHash;
        string file = null, sha256 = null;
        bool hasFile = values.TryGetValue("file", out objectFile),
            hasHash = values.TryGetValue("sha256", out objectHash);
        // When both fields are absent, the update has no installer and Run will not install it.
        // When only one is present, the catalog is rejected.
        if (hasFile != hasHash) throw new InvalidDataException("Update file and checksum go together");
        if (hasFile) {
            // Only an .exe release asset of that repository is allowed. The tag and file name may
            // contain only letters, digits, dot, underscore and dash, which rules out extra path
            // segments or a query string.
            if (!(objectFile is string) || !Regex.IsMatch((string)objectFile, @"^https://github\.com/renrenor/wot-drops-miner-updates/releases/download/[A-Za-z0-9._-]+/[A-Za-z0-9._-]+\.exe$"))
                throw new InvalidDataException("Invalid update file");
            if (!(objectHash is string) || !Regex.IsMatch((string)objectHash, @"^[0-9A-Fa-f]{64}$")) throw new InvalidDataException("Invalid update checksum");
            // Uppercasing the hash lets Download compare it directly with BitConverter output.
            file = (string)objectFile; sha256 = ((string)objectHash).ToUpperInvariant();
        }
        object display;
        string displayVersion = null;
        if (values.TryGetValue("displayVersion", out display)) {
            Version parsed;
            // The value must parse as a Version with a build component: "0.0.2" has Build 2 and
            // passes, while "1.2" has Build -1 and is rejected.
            if (!(display is string) || !Version.TryParse((string)display, out parsed) || parsed.Build < 0) throw new InvalidDataException("Invalid display version");
            displayVersion = (string)display;
        }
        return new ModpackUpdate { Label = displayVersion, Version = (int)version, Notes = items.Cast<string>().ToArray(), Download = (string)download,
            File = file, Sha256 = sha256 };
    }
    public static ModpackUpdate Fetch() {
        // ORing TLS 1.2 into this process-wide setting keeps any protocols that are already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(CatalogUrl);
        // Redirects are not followed, so a redirect comes back as a non-200 response and is
        // rejected.
        request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.AllowAutoRedirect = false;
        request.UserAgent = "Renrenor-Modpack/0.0.45"; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Update catalog unavailable");
            using (Stream input = response.GetResponseStream())
            using (MemoryStream text = new MemoryStream()) {
                byte[] buffer = new byte[1024];
                // Each read is limited to 4097 minus the bytes already held, so at most 4097 bytes
                // are ever buffered. After 4096 bytes the next read asks for 1 byte, and receiving
                // it triggers the size error.
                for (int n; (n = input.Read(buffer, 0, Math.Min(buffer.Length, 4097 - (int)text.Length))) > 0; ) {
                    text.Write(buffer, 0, n);
                    if (text.Length > 4096) throw new InvalidDataException("Update catalog too large");
                }
                // The bytes are decoded as UTF-8, and Parse counts the byte length again.
                return Parse(Encoding.UTF8.GetString(text.ToArray()));
            }
        }
    }
    public static void Download(ModpackUpdate update, string target, Action<int> progress) {
        // A catalog without a file and checksum cannot be downloaded, and Run checks this before
        // calling.
        if (update.File == null || update.Sha256 == null) throw new InvalidDataException("Каталог не містить файлу оновлення");
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(update.File);
        request.Timeout = 30000; request.ReadWriteTimeout = 60000;
        // Redirects are followed here, up to five. The host the response finally came from is
        // checked after the request.
        request.AllowAutoRedirect = true; request.MaximumAutomaticRedirections = 5;
        request.UserAgent = "Renrenor-Modpack/0.0.45";
        // The .part file sits beside the target, and the target is replaced only after the hash
        // matches.
        string temporary = target + ".part";
        try {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                Uri final = response.ResponseUri;
                string host = final.Host.ToLowerInvariant();
                // The final URI must use https and have the host github.com or a subdomain of
                // githubusercontent.com. The leading dot in the suffix rejects a host like
                // xgithubusercontent.com.
                if (response.StatusCode != HttpStatusCode.OK || final.Scheme != "https" ||
                    (host != "github.com" && !host.EndsWith(".githubusercontent.com"))) throw new InvalidDataException("Неочікуване джерело оновлення: " + final.Host);
                long length = response.ContentLength, received = 0;
                // ContentLength is -1 when the size is unknown and passes this check, so the byte
                // count is also limited while reading.
                if (length > 419430400) throw new InvalidDataException("Файл оновлення завеликий");
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(temporary))
                using (SHA256 hash = SHA256.Create()) {
                    byte[] buffer = new byte[81920];
                    for (int n; (n = input.Read(buffer, 0, buffer.Length)) > 0; ) {
                        output.Write(buffer, 0, n);
                        // The hash is updated with exactly the bytes just written, so the file and
                        // the digest cover the same data.
                        hash.TransformBlock(buffer, 0, n, null, 0);
                        received += n;
                        if (received > 419430400) throw new InvalidDataException("Файл оновлення завеликий");
                        // Progress is an integer percentage reported only when the length is
                        // known; for example, 52428800 of 209715200 bytes gives 25.
                        if (progress != null && length > 0) progress((int)(received * 100 / length));
                    }
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    // BitConverter produces uppercase hex with dashes, and removing the dashes
                    // makes it comparable with the uppercased Sha256.
                    if (BitConverter.ToString(hash.Hash).Replace("-", "") != update.Sha256)
                        throw new InvalidDataException("Контрольна сума оновлення не збігається");
                }
            }
            // File.Move does not overwrite, so an old target is deleted first. The finally removes
            // the .part file on any failure.
            if (File.Exists(target)) File.Delete(target);
            File.Move(temporary, target);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Runs offline and throws on the first failed check. It starts by checking that the channel
    /// URLs are distinct and that CatalogUrl is the stable one when no flag file exists.
    /// </summary>
    public static void Test() {
        if (StableCatalogUrl.Contains("-test") || !TestCatalogUrl.StartsWith("https://raw.githubusercontent.com/renrenor/wot-drops-miner-updates/main/")
            || (!TestChannel && CatalogUrl != StableCatalogUrl))
            throw new Exception("Update channel broken");
        string valid = "{\"version\":99,\"notes\":[\"Оновлено модпак\"],\"download\":\"https://t.me/renrenor/1599\"}";
        // Raises the build to 105 and adds displayVersion, which must then be used as
        // DisplayVersion.
        ModpackUpdate parsed = Parse(valid.Replace("\"version\":99", "\"version\":105,\"displayVersion\":\"0.0.2\""));
        if (parsed.DisplayVersion != "0.0.2") throw new Exception("Semantic update version lost");
        ModpackUpdate update = Parse(valid);
        if (update.Version != 99 || update.Notes.Length != 1 || update.File != null) throw new Exception("Update parse failed");
        // A lowercase hash goes in and must come back uppercased.
        ModpackUpdate withFile = Parse(valid.Replace("}", ",\"file\":\"https://github.com/renrenor/wot-drops-miner-updates/releases/download/modpack-0.0.32/Renrenor-Modpack-Setup-2.4.1-0.0.32.exe\",\"sha256\":\"" + new string('a', 64) + "\"}"));
        if (withFile.File == null || withFile.Sha256 != new string('A', 64)) throw new Exception("Update file parse failed");
        // The cases are a file on another host, a file with no checksum, and a checksum that is
        // not 64 hex characters.
        string[] unsafeValues = {
            ",\"file\":\"https://example.com/x.exe\",\"sha256\":\"" + new string('a', 64) + "\"",
            ",\"file\":\"https://github.com/renrenor/wot-drops-miner-updates/releases/download/v/x.exe\"",
            ",\"file\":\"https://github.com/renrenor/wot-drops-miner-updates/releases/download/v/x.exe\",\"sha256\":\"abc\""
        };
        foreach (string text in unsafeValues) {
            bool rejected = false;
            try { Parse(valid.Replace("}", text + "}")); } catch { rejected = true; }
            if (!rejected) throw new Exception("Unsafe update file accepted");
        }
        // The cases are a version of 0, a foreign download link, a non-string note, and an input
        // of 4097 characters that exceeds the size limit.
        string[] invalid = {
            valid.Replace("99", "0"), valid.Replace("t.me/renrenor/1599", "example.com/file.exe"),
            valid.Replace("[\"Оновлено модпак\"]", "[5]"), new string('x', 4097)
        };
        foreach (string text in invalid) {
            bool rejected = false;
            try { Parse(text); } catch { rejected = true; }
            if (!rejected) throw new Exception("Invalid update accepted");
        }
    }
}

internal static class AutoUpdate {
    public const string TaskName = "LazerMods Modpack AutoUpdate";

    /// <summary>
    /// Appends one timestamped line. Any failure to write is swallowed so that logging cannot stop
    /// an update.
    /// </summary>
    public static void Log(string message) {
        try {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renrenor", "Modpack", "update.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " auto-update: " + message + Environment.NewLine);
        }
        catch { /* журнал недоступний — оновлення без журналу краще, ніж збій */ }
    }

    /// <summary>
    /// Checks only for the executable, a lighter test than IsGameFolder.
    /// </summary>
    static bool ValidRoot(string root) { return root != null && File.Exists(Path.Combine(root, "WorldOfTanks.exe")); }

    /// <summary>
    /// The process objects are disposed at once, since only their count is needed.
    /// </summary>
    static bool GameRunning() {
        Process[] running = Process.GetProcessesByName("WorldOfTanks");
        foreach (Process process in running) process.Dispose();
        return running.Length > 0;
    }

    /// <summary>
    /// Returns 0 when the state file is missing or unreadable, or when the attribute is absent or
    /// not a number. Run treats 0 as a reason not to update.
    /// </summary>
    public static int InstalledBuild(string root) {
        try {
            string build = (string)XDocument.Load(Path.Combine(root, "wot-modpack-state.xml")).Root.Attribute("packBuild");
            int result; return int.TryParse(build, out result) ? result : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Output is read to its end before waiting for exit. On failure, only the first word of the
    /// arguments, such as /Create, is logged with the exit code and output.
    /// </summary>
    static int Schtasks(string arguments) {
        ProcessStartInfo info = new ProcessStartInfo("schtasks.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(info)) {
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) Log("schtasks " + arguments.Split(' ')[0] + " exit " + process.ExitCode + ": " + output.Trim());
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Command, arguments and working folder are escaped with SecurityElement.Escape, so "W&amp;T"
    /// becomes "W&amp;amp;T" and parses back unchanged. The start time is local with no zone. The
    /// trigger repeats every three hours without end, new instances are ignored while one runs, and
    /// each run is limited to one hour.
    /// </summary>
    public static string TaskXml(string updater, string root, DateTime start) {
        Func<string, string> xml = (value) => SecurityElement.Escape(value);
        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
            "<RegistrationInfo><Author>Renrenor</Author><Description>Модпак LazerMods: фонове оновлення, коли гру закрито (вимикається в редакторі модів в ангарі).</Description></RegistrationInfo>" +
            "<Triggers><TimeTrigger><StartBoundary>" + start.ToString("yyyy-MM-dd'T'HH:mm:ss") + "</StartBoundary>" +
            "<Repetition><Interval>PT3H</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition><Enabled>true</Enabled></TimeTrigger></Triggers>" +
            "<Principals><Principal id=\"Author\"><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>" +
            "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
            "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>" +
            "<ExecutionTimeLimit>PT1H</ExecutionTimeLimit><Hidden>true</Hidden><Enabled>true</Enabled></Settings>" +
            "<Actions Context=\"Author\"><Exec><Command>" + xml(updater) + "</Command><Arguments>" + xml("--background-update --game \"" + root + "\"") +
            "</Arguments><WorkingDirectory>" + xml(Path.GetDirectoryName(updater)) + "</WorkingDirectory></Exec></Actions></Task>";
    }

    // 0 — успіх, інакше код причини для журналу
    public static int SetTask(string root, bool on) {
        // Every exception is logged and turned into code 1, so callers get a code and never an
        // exception.
        try {
        if (!on) {
            // When the task cannot be queried, for example because it does not exist, turning it
            // off counts as success and returns 0.
            int code = Schtasks("/Query /TN \"" + TaskName + "\"");
            if (code != 0) return 0;
            code = Schtasks("/Delete /F /TN \"" + TaskName + "\"");
            Log(code == 0 ? "task removed" : "task remove failed");
            return code;
        }
        if (!ValidRoot(root)) { Log("task: no game folder " + root); return 2; }
        // The trailing backslash is trimmed so that the quoted --game argument does not end in \",
        // which command-line parsing would read as an escaped quote.
        root = Path.GetFullPath(root).TrimEnd('\\');
        string updater = Path.Combine(root, "modpack-updater\\LazerModsUpdater.exe");
        if (!File.Exists(updater)) { Log("task: updater missing " + updater); return 3; }
        // The XML is written as UTF-16 to match its declaration, and the file is deleted in the
        // finally once schtasks has run.
        string file = Path.Combine(Path.GetTempPath(), "lazermods-autoupdate-task.xml");
        File.WriteAllText(file, TaskXml(updater, root, DateTime.Now.AddMinutes(10)), Encoding.Unicode);
        try {
            // /F replaces an existing task of the same name, so repeated calls update the
            // schedule.
            int code = Schtasks("/Create /F /TN \"" + TaskName + "\" /XML \"" + file + "\"");
            Log(code == 0 ? "task created for " + root : "task create failed");
            return code;
        }
        finally { File.Delete(file); }
        }
        catch (Exception error) { Log("task error: " + error.Message); return 1; }
    }

    // Тиха перевірка та встановлення без вікна: збій чи гра в процесі — без наслідків.
    public static int Run(string root) {
        // Returns 0 when there is nothing to do or the run is skipped or postponed, 2 without a
        // game folder, 1 on any exception, and otherwise the installer's exit code.
        try {
            if (!ValidRoot(root)) { Log("no game folder " + root); return 2; }
            if (GameRunning()) { Log("game is running, skipped"); return 0; }
            ModpackUpdate update = ModpackUpdates.Fetch();
            int built = InstalledBuild(root);
            // Installs only when the installed build is known, the catalog build is higher and an
            // installer is listed; for example, installed 150 and catalog 151 with a file
            // proceeds.
            if (built == 0 || update.Version <= built || update.File == null) return 0;
            string setup = Path.Combine(Path.GetTempPath(), "LazerMods-Setup-" + update.Version + ".exe");
            ModpackUpdates.Download(update, setup, null);
            // The game is checked again because it may have started during a slow download.
            if (GameRunning()) { Log("game started during download, postponed " + update.DisplayVersion); return 0; }
            Log("installing " + update.DisplayVersion + (ModpackUpdates.TestChannel ? " [TEST channel]" : "") + " (build " + update.Version + ", was " + built + ")");
            try {
                // Waits for the installer and returns its exit code. The finally then deletes the
                // setup file and ignores any error from the delete.
                using (Process process = Process.Start(setup, "--silent-install --quiet --no-launch --game \"" + root + "\"")) {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            finally {
                try { File.Delete(setup); } catch { }
            }
        }
        catch (Exception error) { Log("failed: " + error.Message); return 1; }
    }

    /// <summary>
    /// Uses paths containing &amp; and checks that the parsed XML gives back the exact command and
    /// arguments, and that StartWhenAvailable is true.
    /// </summary>
    public static void Test() {
        string xml = TaskXml("C:\\Games\\W&T\\modpack-updater\\LazerModsUpdater.exe", "C:\\Games\\W&T", new DateTime(2026, 11, 28, 12, 0, 0));
        XDocument document = XDocument.Parse(xml);
        XNamespace task = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        XElement exec = document.Root.Element(task + "Actions").Element(task + "Exec");
        if ((string)exec.Element(task + "Command") != "C:\\Games\\W&T\\modpack-updater\\LazerModsUpdater.exe" ||
            (string)exec.Element(task + "Arguments") != "--background-update --game \"C:\\Games\\W&T\"" ||
            (string)document.Root.Element(task + "Settings").Element(task + "StartWhenAvailable") != "true") throw new Exception("Auto-update task XML broken");
    }
}
