/*
 * Holds the installer's working logic, which the window, the command-line jobs and the self-test
 * all share. The mod catalog is parsed once from an embedded resource. Its version attribute names
 * the one game build accepted and also names the mods and res_mods subfolders that get written.
 * Saved preferences are matched to catalog entries through SelectionKey, so a mod saved in one
 * version maps to its current one. An install runs under the mutation lock in a fixed order: the
 * game is checked, the mod folders are backed up and then cleared or pruned, files are fetched and
 * copied, and last a state file is written that VerifyInstalled checks later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

/// <summary>
/// The installer's own work behind the window and the command line: the catalog, preferences,
/// game discovery and checks, and the install itself.
/// </summary>
internal static class Engine
{
    /// <summary>
    /// Parsed once, when the class is first used. SelfTest edits this in-memory tree, and every
    /// later read through Components sees that change.
    /// </summary>
    public static readonly XDocument Catalog = XDocument.Parse(Resource("catalog.xml"));

    /// <summary>
    /// Read again from the embedded resource on every access; it is not cached.
    /// </summary>
    public static string ChangeLog { get { return Resource("changelog.txt"); } }

    /// <summary>
    /// Looks up a manifest resource of this assembly by its exact name and returns it as text.
    /// </summary>
    static string Resource(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
    }

    /// <summary>
    /// Component elements in document order. Selected and UpdateSelection keep this order, not the
    /// order of the ids passed to them.
    /// </summary>
    static IEnumerable<XElement> Components { get { return Catalog.Root.Elements("component"); } }

    /// <summary>
    /// The game build the catalog is made for. A build counts as supported only when it equals this
    /// text, and it is the subfolder name under mods and res_mods.
    /// </summary>
    static string SupportedVersion { get { return (string)Catalog.Root.Attribute("version"); } }

    // The brand and preview art is not shipped, so blank placeholders stand in for it.
    static Bitmap Placeholder(int width, int height, Color color)
    {
        Bitmap bitmap = new Bitmap(width, height);
        using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(color);
        return bitmap;
    }

    public static Image Preview(XElement preview) { return Placeholder(640, 360, LauncherTheme.Secondary); }

    public static Image BrandLogo() { return Placeholder(170, 164, Color.Transparent); }

    public static Image Background() { return Placeholder(1600, 900, LauncherTheme.Background); }

    public static Icon BrandIcon() { return new Icon(SystemIcons.Application, 32, 32); }

    public static void RenderPreview(Control control, string path)
    {
        // Sized to the client area, so borders and the title bar never appear in the image.
        using (Bitmap bitmap = new Bitmap(control.ClientSize.Width, control.ClientSize.Height))
        {
            // Repaints at once, so the capture shows the current state rather than a stale frame.
            control.Refresh();
            // Mono's DrawToBitmap paints only the control itself, without its children, so there
            // the window is copied from the screen as it is drawn.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.ClientSize));
            else
            {
                // Child windows paint from the message queue, and only the part on the screen can
                // be copied; a smaller screen leaves the rest blank.
                Application.DoEvents();
                // The client area in screen coordinates, clipped to the screen the window is on; a
                // window partly off screen keeps only its visible part.
                Rectangle visible = Rectangle.Intersect(control.RectangleToScreen(control.ClientRectangle), Screen.FromControl(control).Bounds);
                // The destination is the visible corner in client coordinates. When the window's
                // top-left lies off screen, the copy lands at the matching offset, for example 40
                // px in, and the uncovered margin stays blank.
                if (!visible.IsEmpty) using (Graphics g = Graphics.FromImage(bitmap)) g.CopyFromScreen(visible.Location, control.PointToClient(visible.Location), visible.Size);
            }
            bitmap.Save(path, ImageFormat.Png);
        }
    }

    /// <summary>
    /// The build number inside version.xml's text, for example " v.2.4.1.0 #1234" gives "2.4.1.0".
    /// </summary>
    public static string GameBuild(string text) { return Regex.Match(text ?? "", @"\d+(\.\d+){2,}").Value; }

    public static bool SupportedBuild(string build) { return build == SupportedVersion; }

    /// <summary>
    /// The same mod in another version gives the same key: case, a ".wotmod" ending and a trailing
    /// version such as "_1.4.2" are dropped.
    /// </summary>
    public static string SelectionKey(string id)
    {
        // Lowercasing comes first, so "Sight_1.4.2.wotmod" becomes "sight_1.4.2.wotmod", then
        // "sight_1.4.2", then "sight". "sight-v1.5" ends the same way.
        string key = id.ToLowerInvariant();
        // Seven is the length of ".wotmod", and only a trailing ending is cut.
        if (key.EndsWith(".wotmod")) key = key.Substring(0, key.Length - 7);
        // The group can repeat, so stacked parts such as "_1.0-v2" are both removed. A separator
        // before the digits is required, so "tweaker-SkyFog" and "mod2" stay as they are.
        return Regex.Replace(key, @"([_-]v?\d+(\.\d+)*)+$", "");
    }

    public static void SavePreferences(string path, IEnumerable<string> ids, string folder)
    {
        // Creates the parent folder, which may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A null folder is written as an empty attribute. An empty id list still writes the file,
        // and ReadPreferences then reads it as a saved empty selection, not as a first run.
        new XElement("preferences", new XAttribute("folder", folder ?? ""), ids.Select(id => new XElement("mod", new XAttribute("id", id)))).Save(path);
    }

    /// <summary>
    /// Null when no preferences were saved yet, which is a first run.
    /// </summary>
    public static string[] ReadPreferences(string path, out string folder)
    {
        folder = null;
        if (!File.Exists(path)) return null;
        XElement root = XElement.Load(path);
        folder = (string)root.Attribute("folder");
        // Mod elements without an id are skipped, and duplicates are kept.
        return root.Elements("mod").Select(mod => (string)mod.Attribute("id")).Where(id => id != null).ToArray();
    }

    /// <summary>
    /// Turns the saved selection into current catalog ids for the update jobs, and throws when
    /// nothing usable remains.
    /// </summary>
    public static string[] UpdateSelection(string statePath)
    {
        string folder;
        // A missing preferences file counts as an empty selection, so it ends in the exception
        // below.
        string[] saved = ReadPreferences(statePath, out folder) ?? new string[0];
        HashSet<string> keys = new HashSet<string>(saved.Select(SelectionKey));
        // A component counts when it is not marked unavailable and its key matches a saved key.
        // The catalog's own id is returned, so a saved "me.inq.hpe_1.0" gives "me.inq.hpe_2.1".
        string[] ids = Components.Where(c => (string)c.Attribute("unavailable") != "true" && keys.Contains(SelectionKey((string)c.Attribute("id"))))
            .Select(c => (string)c.Attribute("id")).ToArray();
        // Also thrown when every saved mod is unavailable or missing from the catalog. A failed
        // silent install logs this message.
        if (ids.Length == 0) throw new Exception("Не знайдено збереженого вибору модів. Відкрий інсталятор і встанови моди вручну.");
        return ids;
    }

    /// <summary>
    /// Gathers candidate folders from uninstall entries and from the store client's library list,
    /// then keeps each real game folder once.
    /// </summary>
    public static List<string> DiscoverGames()
    {
        List<string> found = new List<string>();
        // Both hives and both the native and the 32-bit uninstall views are searched. An exception
        // while reading one view skips the rest of that view, but the other views are still
        // searched.
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            foreach (string uninstall in new[] { @"Software\Microsoft\Windows\CurrentVersion\Uninstall", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(uninstall))
                        if (key != null)
                            foreach (string name in key.GetSubKeyNames())
                                using (RegistryKey entry = key.OpenSubKey(name))
                                    if (entry != null && Convert.ToString(entry.GetValue("DisplayName")).IndexOf("World of Tanks", StringComparison.OrdinalIgnoreCase) >= 0)
                                        found.Add(Convert.ToString(entry.GetValue("InstallLocation")));
                }
                catch (Exception) { }
        // SteamPath and every library listed in its libraryfolders.vdf each give one candidate
        // under steamapps/common.
        try
        {
            using (RegistryKey steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            {
                string steamPath = steam == null ? null : steam.GetValue("SteamPath") as string;
                if (steamPath != null)
                {
                    // The client's own folder is also a library, so it is checked even when the
                    // vdf lists nothing.
                    List<string> libraries = new List<string> { steamPath };
                    string folders = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                    // Only values of the "path" key are read. The file stores doubled backslashes,
                    // so D:\\Games becomes D:\Games.
                    if (File.Exists(folders))
                        foreach (Match match in Regex.Matches(File.ReadAllText(folders), "\"path\"\\s+\"([^\"]+)\""))
                            libraries.Add(match.Groups[1].Value.Replace("\\\\", "\\"));
                    // Candidates are not checked here; the filter at the end drops libraries that
                    // hold no game.
                    found.AddRange(libraries.Select(library => Path.Combine(library, "steamapps", "common", "World of Tanks")));
                }
            }
        }
        catch (Exception) { }
        // Blank locations are dropped. Trailing separators are cut, so "C:\Game\" and "C:\Game"
        // are equal. Folders without the game files go, and repeats are removed ignoring case.
        // RuleTests expects registry finds to come before library finds.
        return found.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path.TrimEnd('\\', '/'))
            .Where(NativeFolderPicker.IsGameFolder).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Throws a plain Exception for a folder without the game files, and
    /// UnsupportedGameVersionException for another build or realm.
    /// </summary>
    public static void ValidateGame(string root)
    {
        if (!NativeFolderPicker.IsGameFolder(root)) throw new Exception("Вибери папку World of Tanks: у ній мають бути WorldOfTanks.exe та version.xml.");
        XElement version = XElement.Load(Path.Combine(root, "version.xml"));
        // A missing version element gives null, which GameBuild accepts.
        string build = GameBuild((string)version.Element("version"));
        // A missing meta or realm element counts as no realm, and surrounding whitespace is
        // ignored.
        string realm = ((string)version.Element("meta")?.Element("realm") ?? "").Trim();
        if (!SupportedBuild(build) || realm != "EU")
            throw new UnsupportedGameVersionException(build + (realm == "EU" ? "" : " " + realm), SupportedVersion + " EU");
    }

    static string[] ModFolders(string root)
    {
        return new[] { Path.Combine(root, "mods", SupportedVersion), Path.Combine(root, "res_mods", SupportedVersion) };
    }

    static string GamePath(string root, string path) { return Path.Combine(new[] { root }.Concat(path.Split('/')).ToArray()); }

    static IEnumerable<XElement> Selected(string[] ids) { return Components.Where(c => ids.Contains((string)c.Attribute("id"))); }

    /// <summary>
    /// Lists installed files that are another version of a file about to be installed, so that an
    /// install without clean can delete them.
    /// </summary>
    public static List<string> Conflicts(string root, string[] ids)
    {
        Dictionary<string, string> wanted = new Dictionary<string, string>();
        foreach (XElement file in Selected(ids).Elements("file"))
        {
            string name = Path.GetFileName((string)file.Attribute("path"));
            // Keyed by SelectionKey of the file name. When two selected files share a key, the
            // later one wins.
            wanted[SelectionKey(name)] = name;
        }
        // A file conflicts when its key matches but its name differs, ignoring case. An installed
        // "me.inq.hpe_2.0.wotmod" against a wanted "me.inq.hpe_2.1.wotmod" shares the key
        // "me.inq.hpe" and is listed. A file with the same name is left alone, because the copy
        // overwrites it. Subfolders are searched too.
        return ModFolders(root).Where(Directory.Exists).SelectMany(folder => Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            .Where(path => { string name; return wanted.TryGetValue(SelectionKey(Path.GetFileName(path)), out name) && !string.Equals(name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase); })
            .ToList();
    }

    /// <summary>
    /// Copies every file below source into target and keeps relative paths; empty folders are not
    /// recreated.
    /// </summary>
    static void CopyFolder(string source, string target)
    {
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // The relative part starts after source and one separator, so source must not end with
            // a separator.
            string destination = Path.Combine(target, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // Does not overwrite. Install always passes a backup folder with a new name.
            File.Copy(file, destination);
        }
    }

    /// <summary>
    /// Installs the given mods and returns the backup folder. The current mod folders are copied
    /// to the backup before anything is changed.
    /// </summary>
    public static string Install(string root, string[] ids, bool clean, IProgress<Tuple<int, string>> progress)
    {
        // Progress is optional; with a null reporter, every report does nothing.
        Action<int, string> report = (percent, message) => { if (progress != null) progress.Report(Tuple.Create(percent, message)); };
        // Everything from the game check to the state file runs while the lock is held, and
        // disposing releases the lock even when a step throws.
        using (MutationLock.Acquire())
        {
            // Checked before any file is touched.
            GameProcess.RequireClosed();
            ValidateGame(root);
            report(2, "Створюю резервну копію модів…");
            // The timestamp plus eight hex digits of a new GUID, so two installs in the same
            // second still get separate folders.
            string backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renrenor-Modpack", "Backups",
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(backup);
            foreach (string folder in ModFolders(root).Where(Directory.Exists))
                CopyFolder(folder, Path.Combine(backup, folder.Substring(root.TrimEnd('\\', '/').Length + 1)));
            // Clean empties both version folders but keeps the folders themselves. Without clean,
            // only other versions of the chosen mods are removed, and unrelated files stay.
            if (clean)
            {
                report(8, "Очищаю папки mods і res_mods…");
                foreach (string folder in ModFolders(root).Where(Directory.Exists))
                {
                    foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
                    foreach (string directory in Directory.GetDirectories(folder)) Directory.Delete(directory, true);
                }
            }
            else
            {
                report(8, "Прибираю інші версії вибраних модів…");
                // Computed before any new file is copied, so only files that were already there
                // are found.
                foreach (string file in Conflicts(root, ids)) File.Delete(file);
            }
            // A component with several file elements contributes all of them; unknown ids add
            // nothing.
            XElement[] files = Selected(ids).Elements("file").ToArray();
            // Records the installer's own build; the background update compares it with the
            // catalog build.
            XElement state = new XElement("state", new XAttribute("packBuild", ModpackUpdates.CurrentBuild));
            for (int i = 0; i < files.Length; i++)
            {
                string path = (string)files[i].Attribute("path");
                // Downloads span 10 to 95 percent. With four files, the reports are at 10, 31, 52
                // and 73.
                report(10 + i * 85 / Math.Max(1, files.Length), "Завантажую " + Path.GetFileName(path) + "…");
                // Fetch returns the path of the checked download. A missing size attribute is
                // passed as 0.
                string cached = RemoteFiles.Fetch((string)files[i].Attribute("url"), (string)files[i].Attribute("sha256"), null, (long?)files[i].Attribute("size") ?? 0L);
                string target = GamePath(root, path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwrites a file of the same name, which an install without clean may have
                // left.
                File.Copy(cached, target, true);
                // The hash is stored in upper case, and VerifyInstalled compares HashFile's result
                // with this text exactly.
                state.Add(new XElement("file", new XAttribute("path", path), new XAttribute("sha256", ((string)files[i].Attribute("sha256")).ToUpperInvariant())));
            }
            report(97, "Записую стан модпаку…");
            // Written last. If an earlier step fails, the state file is not updated, but the
            // backup already exists.
            state.Save(Path.Combine(root, "wot-modpack-state.xml"));
            report(100, "Моди встановлено.");
            return backup;
        }
    }

    /// <summary>
    /// Throws IOException at the first listed file that is missing or has another hash. A missing
    /// state file fails when it is loaded.
    /// </summary>
    public static void VerifyInstalled(string root)
    {
        foreach (XElement file in XElement.Load(Path.Combine(root, "wot-modpack-state.xml")).Elements("file"))
        {
            string path = GamePath(root, (string)file.Attribute("path"));
            if (!File.Exists(path) || RemoteFiles.HashFile(path) != (string)file.Attribute("sha256"))
                throw new IOException("Файл модпаку пошкоджено або відсутній: " + (string)file.Attribute("path"));
        }
    }

    /// <summary>
    /// Returns once the process with this id has ended; an id of zero or less means there is
    /// nothing to wait for. GetProcessById throws ArgumentException for a process that has already
    /// ended, and that counts as ended.
    /// </summary>
    public static void WaitForGame(int pid)
    {
        if (pid <= 0) return;
        // Polled: under Mono WaitForExit returns at once for a process that is not a child of this one.
        try { using (Process game = Process.GetProcessById(pid)) while (!game.HasExited) Thread.Sleep(250); }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// The copy sits where AutoUpdate.SetTask looks for the updater.
    /// </summary>
    public static void SaveUpdater(string root)
    {
        // Until this copy exists, the auto-update task command fails with exit code 3.
        string updater = Path.Combine(root, "modpack-updater", "LazerModsUpdater.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(updater));
        // Copies the running executable itself and replaces any older copy.
        File.Copy(Assembly.GetExecutingAssembly().Location, updater, true);
    }

    public static void RelaunchGame(string root)
    {
        // Starts the game from its own folder without the shell and does not wait for it; only the
        // process handle is released.
        Process.Start(new ProcessStartInfo(Path.Combine(root, "WorldOfTanks.exe")) { WorkingDirectory = root, UseShellExecute = false }).Dispose();
    }

    /// <summary>
    /// Runs the program's own checks on a fixture game folder in a temporary place and throws on
    /// the first failure. The windows use preferences files there, never the user's.
    /// </summary>
    public static void SelfTest()
    {
        // A separate folder for each run; the finally block removes it.
        string temp = Path.Combine(Path.GetTempPath(), "modpack-self-test-" + Guid.NewGuid().ToString("N"));
        string root = Path.Combine(temp, "World_of_Tanks_EU");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "WorldOfTanks.exe"), "");
        File.WriteAllText(Path.Combine(root, "version.xml"), "<version.xml>\r\n  <version> v.2.4.1.0 #1</version>\r\n  <meta>\r\n    <realm>EU</realm>\r\n  </meta>\r\n</version.xml>");
        try
        {
            // The checks run in order, and the first exception ends the self-test.
            ModStats.Test();
            ModpackUpdates.Test();
            AutoUpdate.Test();
            using (ProblemReportDialog dialog = new ProblemReportDialog()) { dialog.TestInput(); dialog.TestDropdowns(); }
            // The shipped catalog's dates age, while TestBadgesAndFilters expects its newest mod to be
            // added within the last 14 days, so the newest one is dated today in memory.
            Components.Where(c => c.Attribute("addedDate") != null).OrderByDescending(c => (string)c.Attribute("addedDate")).First()
                .SetAttributeValue("addedDate", DateTime.Today.ToString("yyyy-MM-dd"));
            // No file exists at first-run.xml, so ReadPreferences returns null and the window
            // takes its first-run path.
            using (SetupForm first = new SetupForm(Path.Combine(temp, "first-run.xml"))) first.TestFirstRunPreset();
            // The first component whose id changes under SelectionKey carries a version or an
            // ending. Its key plus "_0.1" is an older saved id that must map back to it.
            XElement versioned = Components.First(c => SelectionKey((string)c.Attribute("id")) != ((string)c.Attribute("id")).ToLowerInvariant());
            string older = SelectionKey((string)versioned.Attribute("id")) + "_0.1";
            SavePreferences(Path.Combine(temp, "saved.xml"), new[] { older }, root);
            using (SetupForm saved = new SetupForm(Path.Combine(temp, "saved.xml"))) saved.TestSavedSelection(older);
            // A saved but empty selection, so the main window does not start as a first run; its
            // folder points at the fixture.
            SavePreferences(Path.Combine(temp, "main.xml"), new string[0], root);
            using (SetupForm form = new SetupForm(Path.Combine(temp, "main.xml")))
            {
                // A newer build in the live catalog would open its overlay over the window under
                // test, so the automatic check that showing the window starts finds one running.
                typeof(SetupForm).GetField("checkingUpdates", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);
                form.TestCompatibilityGate(root);
                form.TestFolderFocus(root);
                // Invisible but shown, so handles, layout and painting exist for the visual
                // checks. DoEvents then handles the pending messages.
                form.Opacity = 0;
                form.Show();
                Application.DoEvents();
                form.TestVisuals();
                form.TestFontsChangelogAndTabOrder();
                form.TestCompactLayoutAndUtilities();
                form.TestCounts();
                form.TestPartsAndReset();
                form.TestBadgesAndFilters();
                form.TestGroupedSelection();
                form.TestUpdatePanel();
                form.TestCompletion();
            }
        }
        finally
        {
            // Cleanup errors are ignored, so they cannot replace an exception thrown by a check.
            try { Directory.Delete(temp, true); } catch (Exception) { }
        }
    }
}
