/*
 * Checks Engine's rules, the download helper and the cache helper directly in the test process,
 * against fixture folders made by Support.Game and Support.Temp. Most tests pair a refused case
 * with an accepted one, so each test pins a rule and its boundary. The rules covered are
 * version-agnostic mod keys, game folder checks, clean install with backup and verification,
 * guarded downloads, saved-selection mapping, registry and library discovery, and where a cache
 * backup may go.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The rules the jobs rest on: matching saved mods, game checks, install and verify, downloads,
/// discovery and the cache.
/// </summary>
public class RuleTests
{
    [Fact]
    public void SelectionKeyKeepsTheSameModAcrossVersions()
    {
        // Both drop the ending and the version, leaving "me.inq.hpe".
        Assert.Equal(Engine.SelectionKey("me.inq.hpe_2.1"), Engine.SelectionKey("me.inq.hpe_2.0.wotmod"));
        // Case is ignored, and a "-v1.5" suffix counts like "_1.4.2".
        Assert.Equal(Engine.SelectionKey("oldskool.invitesMgr_1.4.2"), Engine.SelectionKey("oldskool.invitesmgr-v1.5"));
        Assert.Equal(Engine.SelectionKey("tweakerSkyStarry.wotmod"), Engine.SelectionKey("tweakerSkyStarry"));
        // "-SkyFog" has no digits after the hyphen, so it stays and the keys differ.
        Assert.NotEqual(Engine.SelectionKey("tweaker-SkyFog"), Engine.SelectionKey("tweakerSkyStarry.wotmod"));
    }

    [Fact]
    public void ValidateGameRefusesOtherFoldersBuildsAndRealms()
    {
        // Assert.Throws matches the exact type, so a folder without the game files must raise a
        // plain Exception.
        Exception missing = Assert.Throws<Exception>(() => Engine.ValidateGame(Support.Temp()));
        Assert.Contains("WorldOfTanks.exe", missing.Message);
        // A fixture for another build; the exception names that build.
        UnsupportedGameVersionException build = Assert.Throws<UnsupportedGameVersionException>(() => Engine.ValidateGame(Support.Game("2.5.0.0")));
        Assert.Equal("2.5.0.0", build.InstalledVersion);
        string realm = Support.Game();
        // The same build in another realm, so the installed text gains the realm.
        File.WriteAllText(Path.Combine(realm, "version.xml"), File.ReadAllText(Path.Combine(realm, "version.xml")).Replace("<realm>EU", "<realm>NA"));
        Assert.Equal("2.4.1.0 NA", Assert.Throws<UnsupportedGameVersionException>(() => Engine.ValidateGame(realm)).InstalledVersion);
        // A default fixture passes without throwing.
        Engine.ValidateGame(Support.Game());
    }

    [Fact]
    public void CleanInstallBacksUpAndEmptiesModFoldersAndVerifyFindsABrokenFile()
    {
        string game = Support.Game(), mods = Path.Combine(game, "mods", "2.4.1.0"), res = Path.Combine(game, "res_mods", "2.4.1.0", "gui");
        Directory.CreateDirectory(mods);
        Directory.CreateDirectory(res);
        // Files from outside the catalog, one nested under res_mods, show that the backup keeps
        // subfolders.
        File.WriteAllText(Path.Combine(mods, "foreign.wotmod"), "foreign");
        File.WriteAllText(Path.Combine(res, "config.xml"), "config");
        // A clean install of one mod; the returned path is the backup folder.
        string backup = Engine.Install(game, new[] { "hide-server" }, true, null);
        Assert.Equal("foreign", File.ReadAllText(Path.Combine(backup, "mods", "2.4.1.0", "foreign.wotmod")));
        Assert.Equal("config", File.ReadAllText(Path.Combine(backup, "res_mods", "2.4.1.0", "gui", "config.xml")));
        Assert.Equal(new[] { "hide-server.wotmod" }, Directory.GetFiles(mods).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(game, "res_mods", "2.4.1.0")));
        Engine.VerifyInstalled(game);
        // Appending changes the hash, so verification must now fail.
        File.AppendAllText(Path.Combine(mods, "hide-server.wotmod"), "changed");
        Assert.Throws<IOException>(() => Engine.VerifyInstalled(game));
    }

    [Fact]
    public void FetchRefusesForeignHostsAndWrongChecksums()
    {
        XElement file = Engine.Catalog.Root.Elements("component").Single(c => (string)c.Attribute("id") == "hide-server").Element("file");
        string url = (string)file.Attribute("url"), sha = (string)file.Attribute("sha256");
        // Only the host is swapped, so the refusal comes from the host check and not from the
        // checksum.
        Assert.Throws<InvalidDataException>(() => RemoteFiles.Fetch(url.Replace("https://github.com", "https://example.com"), sha, null));
        Assert.Contains("Контрольна сума", Assert.Throws<InvalidDataException>(() => RemoteFiles.Fetch(url, new string('B', 64), null)).Message);
        // A failed checksum leaves no cache file under the claimed hash.
        Assert.False(File.Exists(Path.Combine(RemoteFiles.CacheDir, new string('B', 64) + ".bin")));
        string cached = Path.Combine(RemoteFiles.CacheDir, sha + ".bin");
        // Removed so that the 5-byte size limit meets a real download instead of a cached file.
        if (File.Exists(cached)) File.Delete(cached);
        Assert.Contains("завеликий", Assert.Throws<InvalidDataException>(() => RemoteFiles.Fetch(url, sha, null, 5)).Message);
        Directory.CreateDirectory(RemoteFiles.CacheDir);
        // A damaged cache entry under the right name must give way to a fresh download with the
        // right hash.
        File.WriteAllText(cached, "damaged");
        Assert.Equal(sha, RemoteFiles.HashFile(RemoteFiles.Fetch(url, sha, null)));
    }

    [Fact]
    public void UpdateSelectionMapsSavedModsToTheCatalogAndSkipsUnavailableOnes()
    {
        string preferences = Path.Combine(Support.Temp(), "preferences.xml");
        Engine.SavePreferences(preferences, new[] { "hd-minimap" }, "");
        // The only saved mod is unavailable, so nothing maps and the call throws.
        Assert.Throws<Exception>(() => Engine.UpdateSelection(preferences));
        Engine.SavePreferences(preferences, new[] { "me.inq.hpe_1.0", "hd-minimap" }, "");
        // The unavailable mod is still dropped, while the older saved version maps to the
        // catalog's 2.1 id.
        Assert.Equal(new[] { "me.inq.hpe_2.1" }, Engine.UpdateSelection(preferences));
    }

    [Fact]
    public void DiscoverGamesKeepsOnlyGameFoldersWithoutRepeats()
    {
        string game = Support.Game(), steam = Support.Temp(), library = Support.Temp();
        string steamGame = Path.Combine(library, "steamapps", "common", "World of Tanks");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // A library file in the vdf layout with tabs between key and value, matching the \s+ in
        // DiscoverGames.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
        Directory.CreateDirectory(steamGame);
        foreach (string name in new[] { "WorldOfTanks.exe", "version.xml" }) File.Copy(Path.Combine(game, name), Path.Combine(steamGame, name));
        string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        string[] keys = { "WOT.RULE.1", "WOT.RULE.2", "WOT.RULE.3" };
        // The same folder twice, once with a trailing slash, plus a folder without the game; only
        // one entry should survive.
        string[] locations = { game, game + "/", Support.Temp() };
        for (int i = 0; i < keys.Length; i++)
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall + keys[i])) { key.SetValue("DisplayName", "World of Tanks EU"); key.SetValue("InstallLocation", locations[i]); }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) key.SetValue("SteamPath", steam);
        // Registry finds come first, then the library game, with the repeat and the non-game
        // folder gone.
        try { Assert.Equal(new[] { game, steamGame }, Engine.DiscoverGames()); }
        finally
        {
            // false means a key that is already gone is not an error.
            foreach (string key in keys) Registry.CurrentUser.DeleteSubKeyTree(uninstall + key, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam", false);
        }
    }

    [Fact]
    public void CacheBackupMustLieOutsideTheProfileAndEmptyCachesAreSkipped()
    {
        string profile = Support.Temp();
        // An empty cache folder is not a candidate, and with no candidates BackupAndClear returns
        // null.
        Directory.CreateDirectory(Path.Combine(profile, "web_cache", "empty"));
        Assert.Empty(GameCache.Candidates(profile));
        Assert.Null(GameCache.BackupAndClear(profile, Support.Temp()));
        File.WriteAllText(Path.Combine(profile, "web_cache", "page.bin"), "page");
        // A backup folder inside the profile is refused, and the cache file stays in place.
        Assert.Throws<Exception>(() => GameCache.BackupAndClear(profile, Path.Combine(profile, "backup")));
        Assert.True(File.Exists(Path.Combine(profile, "web_cache", "page.bin")));
    }
}
