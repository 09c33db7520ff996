/*
 * Runs the command-line jobs end to end. Each test starts the built program as its own process
 * through Support.Run, waits for its exit code and output, then inspects the fixture game folder
 * and the shared update log. Support.Catalog decides which catalog build the started program sees,
 * and a second argument spoils its update checksum. Saved writes the preferences file that the
 * silent jobs read. LogSince limits log checks to lines written after a count taken before the
 * run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// The command-line jobs (C1 to C7), each run as its own process as users and the scheduled task
/// run it.
/// </summary>
public class CommandTests
{
    /// <summary>
    /// Shared across runs; tests count its lines before a run instead of deleting it.
    /// </summary>
    static string Log { get { return Path.Combine(Support.Data, "update.log"); } }

    /// <summary>
    /// A missing log counts as empty, and Skip drops the lines that were there before.
    /// </summary>
    static string[] LogSince(int lines) { return File.Exists(Log) ? File.ReadAllLines(Log).Skip(lines).ToArray() : new string[0]; }

    static int LogLength { get { return LogSince(0).Length; } }

    /// <summary>
    /// Saved ids may be older versions that the jobs map through SelectionKey. The folder stays
    /// empty, so the game comes from --game.
    /// </summary>
    static void Saved(params string[] ids) { Engine.SavePreferences(Path.Combine(Support.Data, "preferences.xml"), ids, ""); }

    [Fact]
    public void CheckUpdatesPrintsTheCatalogOrFails()
    {
        string output;
        // Build 152 is newer than the installer's own 151, as the printed "newer: True" shows.
        Support.Catalog(152);
        Assert.Equal(0, Support.Wait(Support.Run("--check-updates"), out output));
        Assert.Contains("Catalog build: 152; newer: True; download: https://t.me/renrenor/1600", output);
        // "bad" spoils the checksum, so the job exits with 1 and prints the checksum message.
        Support.Catalog(152, "bad");
        Assert.Equal(1, Support.Wait(Support.Run("--check-updates"), out output));
        Assert.Contains("Invalid update checksum", output);
    }

    [Fact]
    public void ApplyUpdateDownloadsTheNewInstallerWhichInstallsAndStartsTheGame()
    {
        Support.Catalog(152);
        // An older saved version, which installs only through mapping to the catalog's current id.
        Saved("garmetix-sight_0.9");
        string game = Support.Game(), output;
        // The program must wait for this process id before it installs.
        using (Process waited = Process.Start("sleep", "1"))
            Assert.Equal(0, Support.Wait(Support.Run("--apply-update --game \"" + game + "\" --wait-pid " + waited.Id), out output));
        // The test takes started.log as the sign that the game was started. The long limit allows
        // for running the downloaded installer.
        Assert.True(Support.Until(() => File.Exists(Path.Combine(game, "started.log")), 120), "game not started");
        Assert.True(File.Exists(Path.Combine(game, "mods", "2.4.1.0", "garmetix-sight.wotmod")));
        // The updater copy is saved for the scheduled task.
        Assert.True(File.Exists(Path.Combine(game, "modpack-updater", "LazerModsUpdater.exe")));
    }

    [Fact]
    public void SilentInstallInstallsTheSavedSelectionAndLogsQuietly()
    {
        Saved("hide-server", "tweakerSkyStarry");
        string game = Support.Game(), output;
        int before = LogLength;
        // The game with that id is not the program's child: it must still wait until it has ended.
        using (Process waited = Process.Start("sleep", "5"))
        {
            // The run must return only after the sleep process, which is not its child, has ended.
            // --no-launch keeps the game from starting.
            Assert.Equal(0, Support.Wait(Support.Run("--silent-install --game \"" + game + "\" --quiet --no-launch --wait-pid " + waited.Id), out output));
            Assert.True(waited.HasExited, "installed while the game was running");
        }
        // Exactly the two saved mods, and nothing else.
        Assert.Equal(new[] { "hide-server.wotmod", "tweakerSkyStarry.wotmod" }, Directory.GetFiles(Path.Combine(game, "mods", "2.4.1.0")).Select(Path.GetFileName).OrderBy(name => name));
        // 151 is the installer's own build, recorded as packBuild.
        Assert.Equal("151", (string)XDocument.Load(Path.Combine(game, "wot-modpack-state.xml")).Root.Attribute("packBuild"));
        Assert.True(File.Exists(Path.Combine(game, "modpack-updater", "LazerModsUpdater.exe")));
        Assert.Contains(LogSince(before), line => line.EndsWith("auto-update: installed 0.0.45"));
        // --no-launch leaves started.log absent.
        Assert.False(File.Exists(Path.Combine(game, "started.log")));
    }

    [Fact]
    public void SilentInstallWithoutSavedSelectionInstallsNothing()
    {
        // Without preferences, no selection maps, so the job exits with 1 and logs the failure.
        File.Delete(Path.Combine(Support.Data, "preferences.xml"));
        string game = Support.Game(), output;
        int before = LogLength;
        Assert.Equal(1, Support.Wait(Support.Run("--silent-install --game \"" + game + "\" --quiet --no-launch"), out output));
        Assert.Contains(LogSince(before), line => line.Contains("failed: Не знайдено збереженого вибору модів"));
        // The game folder is untouched; not even a mods folder is created.
        Assert.False(Directory.Exists(Path.Combine(game, "mods")));
    }

    [Fact]
    public void AutoUpdateTaskIsCreatedWithTheUpdaterAndRemoved()
    {
        // The task XML files are read from the folder named by SCHTASKS_DIR.
        string game = Support.Game(), tasks = Environment.GetEnvironmentVariable("SCHTASKS_DIR"), output;
        string task = Path.Combine(tasks, "LazerMods Modpack AutoUpdate.xml");
        // Exit code 2 for a game folder that does not exist, 3 for a real folder without the saved
        // updater copy.
        Assert.Equal(2, Support.Wait(Support.Run("--auto-update-task --game \"" + Path.Combine(game, "missing") + "\" --state on"), out output));
        Assert.Equal(3, Support.Wait(Support.Run("--auto-update-task --game \"" + game + "\" --state on"), out output));
        Engine.SaveUpdater(game);
        Assert.Equal(0, Support.Wait(Support.Run("--auto-update-task --game \"" + game + "\" --state on"), out output));
        // The Windows task scheduler XML namespace.
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        XElement exec = XDocument.Load(task).Root.Element(ns + "Actions").Element(ns + "Exec");
        // The task runs the copy that SaveUpdater made inside the game, with --background-update
        // for that game.
        Assert.Equal(Path.Combine(game, "modpack-updater\\LazerModsUpdater.exe"), (string)exec.Element(ns + "Command"));
        Assert.Equal("--background-update --game \"" + game + "\"", (string)exec.Element(ns + "Arguments"));
        Assert.Equal(0, Support.Wait(Support.Run("--auto-update-task --game \"" + game + "\" --state off"), out output));
        Assert.False(File.Exists(task));
        // Turning off a task that does not exist still succeeds.
        Assert.Equal(0, Support.Wait(Support.Run("--auto-update-task --game \"" + game + "\" --state off"), out output));
    }

    [Fact]
    public void BackgroundUpdateRunsTheNewerInstallerOnlyForAnOlderBuild()
    {
        Support.Catalog(152);
        Saved("session-statistics");
        string game = Support.Game(), output;
        // The installed build equals the catalog build, so nothing is installed.
        File.WriteAllText(Path.Combine(game, "wot-modpack-state.xml"), "<state packBuild=\"152\" />");
        int before = LogLength;
        Assert.Equal(0, Support.Wait(Support.Run("--background-update --game \"" + game + "\""), out output));
        Assert.False(Directory.Exists(Path.Combine(game, "mods")));
        // An older installed build triggers the update, which logs the version and build change
        // and installs the saved mod without starting the game.
        File.WriteAllText(Path.Combine(game, "wot-modpack-state.xml"), "<state packBuild=\"150\" />");
        Assert.Equal(0, Support.Wait(Support.Run("--background-update --game \"" + game + "\""), out output));
        Assert.Contains(LogSince(before), line => line.EndsWith("auto-update: installing 0.0.46 (build 152, was 150)"));
        Assert.Contains(LogSince(before), line => line.EndsWith("auto-update: installed 0.0.45"));
        Assert.True(File.Exists(Path.Combine(game, "mods", "2.4.1.0", "session-statistics.wotmod")));
        Assert.False(File.Exists(Path.Combine(game, "started.log")));
    }

    [Fact]
    public void BackgroundUpdateRefusesAnInstallerWithAnotherChecksum()
    {
        // A checksum of 64 "A" characters cannot match the installer download.
        Support.Catalog(152, new string('A', 64));
        Saved("session-statistics");
        string game = Support.Game(), output;
        File.WriteAllText(Path.Combine(game, "wot-modpack-state.xml"), "<state packBuild=\"150\" />");
        int before = LogLength;
        Assert.Equal(1, Support.Wait(Support.Run("--background-update --game \"" + game + "\""), out output));
        Assert.Contains(LogSince(before), line => line.EndsWith("failed: Контрольна сума оновлення не збігається"));
        // Refused before any mod folder is created.
        Assert.False(Directory.Exists(Path.Combine(game, "mods")));
    }

    [Fact]
    public void SelfTestPassesAndWritesThePreviews()
    {
        Support.Catalog(151);
        string folder = Path.GetDirectoryName(Support.Program), output;
        // Old previews are removed, so the assertion sees only what this run wrote.
        foreach (string png in Directory.GetFiles(folder, "installer-*.png")) File.Delete(png);
        // A longer limit, because the self-test drives the whole window.
        Assert.Equal(0, Support.Wait(Support.Run("--self-test"), out output, 300));
        // Exactly these four previews, sorted by name, appear beside the program.
        Assert.Equal(new[] { "installer-compact-preview.png", "installer-hover-preview.png", "installer-inline-changelog-preview.png", "installer-update-preview.png" },
            Directory.GetFiles(folder, "installer-*.png").Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void ProbeMutationLockTakesTheFreeLock()
    {
        string output;
        // The probe returns exit code 2 when it takes the lock that no one else holds.
        Assert.Equal(2, Support.Wait(Support.Run("--probe-mutation-lock"), out output));
    }
}
