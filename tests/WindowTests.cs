/*
 * Drives the real SetupForm inside the test process. Open builds and shows the window with
 * animations off, optionally with a saved game folder, and the helpers reach private controls by
 * field name through Support.Field. Dialogs answers modal dialogs: its handler gets each dialog
 * form and returns the result, and the texts it saw are kept in Seen. Returning None leaves a
 * dialog open for a later call. Support.Until polls a condition, because installs, checks and
 * dialogs finish later than the click that starts them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The main window's jobs (G1 to G10), each driven through the window as the program builds it.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// Opens the window as the program starts it. With a game, preferences are saved first, so the
    /// folder is restored and checked.
    /// </summary>
    static SetupForm Open(string preferences, string game = null)
    {
        // A static setting, so it stays off for every later window in the test process.
        SetupForm.NoAnimations = true;
        if (game != null) Engine.SavePreferences(preferences, new string[0], game);
        SetupForm form = new SetupForm(preferences);
        form.Show();
        // Install becomes enabled only after the folder passes the build check, which completes
        // after the window is shown.
        if (game != null) Assert.True(Support.Until(() => Support.Field<Button>(form, "install").Enabled), "supported game not accepted");
        return form;
    }

    /// <summary>
    /// allNodes holds one node per mod; after a reset, the tree shows all of them.
    /// </summary>
    static List<TreeNode> Mods(SetupForm form) { return Support.Field<List<TreeNode>>(form, "allNodes"); }

    /// <summary>
    /// Mod nodes carry their catalog element in Tag. Single fails when an id is missing or
    /// repeated.
    /// </summary>
    static TreeNode Mod(SetupForm form, string id) { return Mods(form).Single(node => (string)((XElement)node.Tag).Attribute("id") == id); }

    static string[] Checked(SetupForm form) { return Mods(form).Where(node => node.Checked).Select(node => (string)((XElement)node.Tag).Attribute("id")).ToArray(); }

    static Control Completion(SetupForm form) { return Support.Field<Panel>(form, "completion"); }

    [Fact]
    public void StartShowsCatalogWithPresetAndNextStartRestoresSelectionAndFolder()
    {
        // Build 151 is the installer's own, so no update notice covers the window.
        Support.Catalog(151);
        string preferences = Path.Combine(Support.Temp(), "preferences.xml"), game = Support.Game();
        string[] chosen;
        // A new preferences path, so the first-run preset is applied.
        SetupForm form = Open(preferences);
        {
            ModTree tree = form.Controls.OfType<ModTree>().Single();
            // The top-level nodes are the catalog categories, in order.
            Assert.Equal(new[] { "Приціли", "Бій", "Статистика", "Ангар", "Нагороди", "Графіка", "PMOD / Tweaker", "Озвучення", "Системні моди та віджети" }, tree.Nodes.Cast<TreeNode>().Select(node => node.Text));
            // Group nodes carry no catalog element in Tag.
            Assert.Contains(tree.Nodes[1].Nodes.Cast<TreeNode>(), node => node.Tag == null && node.Text == "Панель HP команд");
            Assert.Contains("garmetix-sight", Checked(form));
            Assert.DoesNotContain("session-statistics", Checked(form));
            Mod(form, "garmetix-sight").Checked = false;
            Mod(form, "session-statistics").Checked = true;
            Support.Field<TextBox>(form, "folder").Text = game;
            chosen = Checked(form);
            // Closing saves the preferences and disposes the window.
            form.Close();
        }
        // A new window on the same file restores the chosen mods and the folder.
        SetupForm again = Open(preferences);
        Assert.Equal(chosen, Checked(again));
        Assert.Equal(game, Support.Field<TextBox>(again, "folder").Text);
        again.Close();
    }

    [Fact]
    public void GameFolderIsFoundListedPickedAndCheckedForItsBuild()
    {
        Support.Catalog(151);
        string game = Support.Game(), other = Support.Game();
        // An uninstall entry lets discovery find the fixture game at start.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WOT.TEST"))
        {
            key.SetValue("DisplayName", "World of Tanks EU");
            key.SetValue("InstallLocation", game);
        }
        try
        {
            using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml")))
            {
                TextBox folder = Support.Field<TextBox>(form, "folder");
                Label status = Support.Field<Label>(form, "status");
                Button install = Support.Field<Button>(form, "install");
                Assert.True(Support.Until(() => folder.Text == game && install.Enabled), "game not found at start: " + status.Text);
                folder.Text = Support.Game("2.5.0.0");
                Assert.True(Support.Until(() => status.Text.Contains("не підтримується")), status.Text);
                Assert.False(install.Enabled);
                Assert.Equal(LauncherTheme.Gold, status.ForeColor);
                Button choose = form.Controls.OfType<Button>().Single(button => button.AccessibleName == "Вибрати клієнт гри");
                Support.Click(choose);
                Assert.True(Support.Until(() => status.Text == "Знайдено клієнтів: 1"), status.Text);
                // With the entry gone, the next click opens GameFolderDialog. The handler
                // navigates it to the other fixture and confirms.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WOT.TEST");
                using (new Dialogs(dialog => { ((GameFolderDialog)dialog).Navigate(other); return DialogResult.OK; }))
                {
                    Support.Click(choose);
                    Assert.True(Support.Until(() => folder.Text == other && install.Enabled), status.Text);
                    Assert.DoesNotContain("не підтримується", status.Text);
                }
            }
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WOT.TEST", false); }
    }

    [Fact]
    public void CheckboxColumnAndSelectionRules()
    {
        Support.Catalog(151);
        using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml")))
        {
            ModTree tree = form.Controls.OfType<ModTree>().Single();
            // Starts from an empty selection.
            Support.Click(Support.Button(form, "Очистити вибір"));
            TreeNode fog = Mod(form, "tweaker-SkyFog"), starry = Mod(form, "tweakerSkyStarry.wotmod");
            fog.EnsureVisible();
            tree.Update();
            // A point 15 px left of the label lands in the checkbox column; ToggleAt reports the
            // hit and toggles the node.
            Assert.True(tree.ToggleAt(new Point(fog.Bounds.Left - 15, fog.Bounds.Top + tree.ItemHeight / 2)));
            Assert.True(fog.Checked);
            // The two sky mods exclude each other: checking one unchecks the other.
            starry.Checked = true;
            Assert.False(fog.Checked);
            // The install button counts the one checked mod.
            Assert.Equal("Встановити 1 мод", Support.Field<Button>(form, "install").Text);
            TreeNode unavailable = Mod(form, "hd-minimap");
            // An unavailable mod refuses to be checked.
            unavailable.Checked = true;
            Assert.False(unavailable.Checked);
            // Checking one hangar variant also checks aslain.hangman_1.0.
            Mod(form, "hangar:winter").Checked = true;
            Assert.True(Mod(form, "aslain.hangman_1.0").Checked);
            // Switching to the other variant replaces the first, and the added mod stays checked.
            // The sky mod is left out of the comparison.
            Mod(form, "hangar:summer").Checked = true;
            Assert.Equal(new[] { "hangar:summer", "aslain.hangman_1.0" }, Checked(form).Where(id => id != "tweakerSkyStarry.wotmod"));
            // The preset button checks its own mods and unchecks the sky mod.
            Support.Click(Support.Button(form, "Набір GarmeTix"));
            Assert.Contains("garmetix-sight", Checked(form));
            Assert.DoesNotContain("tweakerSkyStarry.wotmod", Checked(form));
            // The buttons also change mods that a filter keeps out of the tree.
            HintTextBox search = form.Controls.OfType<HintTextBox>().Single();
            search.Text = "HP";
            // Clear also unchecks mods hidden by the search, so the button loses its count.
            Support.Click(Support.Button(form, "Очистити вибір"));
            Assert.Equal("Встановити", Support.Field<Button>(form, "install").Text);
            search.Text = "";
            // After the only-selected button and the preset, the empty-list message is hidden, and
            // the install text follows ModCount for the checked total.
            Support.Click(Support.Button(form, "Лише вибрані 0"));
            Support.Click(Support.Button(form, "Набір GarmeTix"));
            Assert.False(Support.Field<Label>(form, "emptyMods").Visible);
            Assert.Equal("Встановити " + SetupForm.ModCount(Checked(form).Length), Support.Field<Button>(form, "install").Text);
        }
    }

    [Fact]
    public void SearchShowsMatchesOrTheEmptyMessageAndResetBringsAllBack()
    {
        Support.Catalog(151);
        using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml")))
        {
            ModTree tree = form.Controls.OfType<ModTree>().Single();
            // Counts visible mod nodes on every level, skipping group nodes.
            Func<int> shown = () => tree.Nodes.Cast<TreeNode>().SelectMany(Flatten).Count(node => node.Tag is XElement);
            HintTextBox search = form.Controls.OfType<HintTextBox>().Single();
            // A term that matches exactly one mod.
            search.Text = "лампа";
            Assert.Equal(1, shown());
            search.Text = "no-match-xyz";
            Label empty = Support.Field<Label>(form, "emptyMods");
            Assert.True(empty.Visible);
            Assert.Contains("Модів не знайдено", empty.Text);
            // Reset clears the search and shows every mod again.
            Support.Click(Support.Button(form, "Скинути"));
            Assert.Equal("", search.Text);
            Assert.Equal(Mods(form).Count, shown());
            // A mod with only a version, 0.43, is within three releases of 0.45.
            Support.Click(Support.Button(form, "Нове й оновлене"));
            // The mod that has only a version, and no date, is listed.
            Assert.Contains(tree.Nodes.Cast<TreeNode>().SelectMany(Flatten), node => node.Tag is XElement && (string)((XElement)node.Tag).Attribute("id") == "lazermods-sight");
        }
    }

    /// <summary>
    /// Depth-first: the node itself, then each child's subtree.
    /// </summary>
    static IEnumerable<TreeNode> Flatten(TreeNode node) { return new[] { node }.Concat(node.Nodes.Cast<TreeNode>().SelectMany(Flatten)); }

    [Fact]
    public void PreviewEnlargesOnEnterAndClosesOnEscape()
    {
        Support.Catalog(151);
        using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml")))
        {
            // Selecting a mod fills the description and the picture.
            form.Controls.OfType<ModTree>().Single().SelectedNode = Mod(form, "garmetix-sight");
            PictureBox picture = Support.Field<PictureBox>(form, "picture"), zoom = Support.Field<PictureBox>(form, "zoomView");
            Assert.Contains("Автор: GarmeTix", Support.Field<TextBox>(form, "description").Text);
            // Tab from the button before it reaches the picture, whose keys then reach PreviewKey.
            form.SelectNextControl(Support.Button(form, "Що нового"), true, true, true, true);
            // The picture must hold focus for its key handling.
            Assert.True(picture.Focused);
            // Enter opens the enlarged view with the same image object.
            Support.Post(picture, 0x0100, (int)Keys.Return);
            Assert.True(Support.Until(() => zoom.Visible));
            Assert.Same(picture.Image, zoom.Image);
            // Escape closes it, and Space opens it again.
            Support.Post(picture, 0x0100, (int)Keys.Escape);
            Assert.True(Support.Until(() => !zoom.Visible));
            Support.Post(picture, 0x0100, (int)Keys.Space);
            Assert.True(Support.Until(() => zoom.Visible));
        }
    }

    [Fact]
    public void NewerBuildOpensUpdateNoticeAndManualCheckReportsNothingNewerOrFailure()
    {
        // Build 152 is newer than the installer's own, so the notice opens on its own.
        Support.Catalog(152);
        using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml")))
        {
            Assert.True(Support.Until(() => Support.Field<Panel>(form, "updatePanel") != null && Support.Field<Panel>(form, "updatePanel").Visible), "no update notice");
            Panel notice = Support.Field<Panel>(form, "updatePanel");
            Assert.Contains("Доступне оновлення 0.0.46", Support.Texts(notice));
            // The mod tree stays disabled until the notice is dismissed.
            Assert.False(form.Controls.OfType<ModTree>().Single().Enabled);
            Support.Click(notice.Controls[0].Controls.OfType<Button>().Single(button => button.Text.StartsWith("Пізніше")));
            Assert.False(notice.Visible);
            Assert.True(form.Controls.OfType<ModTree>().Single().Enabled);
            Support.Catalog(151);
            Label status = Support.Field<Label>(form, "status");
            // Every dialog is accepted while the two manual checks run.
            using (Dialogs dialogs = new Dialogs(dialog => DialogResult.OK))
            {
                // Clicking the status label starts a manual check; with 151, it reports that
                // nothing is newer.
                Support.Click(status);
                Assert.True(Support.Until(() => dialogs.Seen.Any(text => text.Contains("Новішого модпака ще немає"))));
                // A bad checksum makes the manual check report a failure.
                Support.Catalog(151, "bad");
                Support.Click(status);
                Assert.True(Support.Until(() => dialogs.Seen.Any(text => text.Contains("Не вдалося перевірити оновлення"))));
            }
            // Opened again while a dialog is open, the notice still gives the window back on close.
            using (new Dialogs(dialog => { Support.Click(Support.Button(form, "Оновлення 0.0.46")); return DialogResult.OK; }))
            {
                // The handler clicks the update button while the dialog is open, which reopens the
                // notice over it.
                Support.Click(status);
                Assert.True(Support.Until(() => Support.Field<Panel>(form, "updatePanel").Visible));
            }
            Support.Click(Support.Field<Panel>(form, "updatePanel").Controls[0].Controls.OfType<Button>().Single(button => button.Text.StartsWith("Пізніше")));
            // After the second dismissal, the tree, the folder box and the search box are all
            // enabled again.
            Assert.True(form.Controls.OfType<ModTree>().Single().Enabled && Support.Field<TextBox>(form, "folder").Enabled && form.Controls.OfType<HintTextBox>().Single().Enabled);
        }
    }

    [Fact]
    public void InstallPutsModsStateAndBackupInTheGameAndEndsOnCompletion()
    {
        Support.Catalog(151);
        string game = Support.Game();
        // Counts earlier lines of the Posts file, so only this install's post is checked.
        int posts = File.Exists(Support.Posts) ? File.ReadAllLines(Support.Posts).Length : 0;
        using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml"), game))
        using (Dialogs dialogs = new Dialogs(dialog => dialog is InstallConfirmation ? DialogResult.OK : DialogResult.None))
        {
            // The saved empty selection means no preset, so exactly these three are chosen. Only
            // the install confirmation is answered with OK.
            foreach (string id in new[] { "garmetix-sight", "session-statistics", "hide-server" }) Mod(form, id).Checked = true;
            Support.Click(Support.Field<Button>(form, "install"));
            // Waits until the completion panel shows; on a timeout, the status text explains why.
            Assert.True(Support.Until(() => Completion(form).Visible, 60), Support.Field<Label>(form, "status").Text);
            Assert.Contains("Вибрано модів: 3", dialogs.Seen.First());
            foreach (string file in new[] { "garmetix-sight.wotmod", "session-statistics.wotmod", "hide-server.wotmod" })
                Assert.True(File.Exists(Path.Combine(game, "mods", "2.4.1.0", file)), file);
            Assert.Equal("151", (string)XDocument.Load(Path.Combine(game, "wot-modpack-state.xml")).Root.Attribute("packBuild"));
            string details = Completion(form).Controls.OfType<TextBox>().Single().Text;
            Assert.Contains("• Приціл GarmeTix", details);
            // The completion details end with the backup folder path.
            Assert.True(Directory.Exists(details.Split('\n').Last().Trim()), details);
            // Waits for a posted line that carries build 151 and an installed id.
            Assert.True(Support.Until(() => File.Exists(Support.Posts) && File.ReadAllLines(Support.Posts).Skip(posts).Any(line => line.Contains("\"build\":151") && line.Contains("hide-server"))));
        }
    }

    [Fact]
    public void InstallWithoutCleanReplacesTheOtherVersionOfAMod()
    {
        Support.Catalog(151);
        string game = Support.Game(), mods = Path.Combine(game, "mods", "2.4.1.0");
        Directory.CreateDirectory(mods);
        // An older version of the chosen mod, plus an unrelated file.
        File.WriteAllText(Path.Combine(mods, "me.inq.hpe_2.0.wotmod"), "old");
        File.WriteAllText(Path.Combine(mods, "other.wotmod"), "kept");
        using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml"), game))
        using (Dialogs dialogs = new Dialogs(dialog => dialog is InstallConfirmation ? DialogResult.OK : DialogResult.None))
        {
            // This toggle click turns clean off, which is why the unrelated file survives.
            Support.Click(form.Controls.OfType<LauncherToggle>().Single());
            Mod(form, "me.inq.hpe_2.1").Checked = true;
            Support.Click(Support.Field<Button>(form, "install"));
            Assert.True(Support.Until(() => Completion(form).Visible, 60), Support.Field<Label>(form, "status").Text);
            // The confirmation reports one other version found.
            Assert.Contains("Знайдено інших версій: 1", dialogs.Seen.First());
            // The 2.0 file was replaced by 2.1, and other.wotmod was kept.
            Assert.Equal(new[] { "me.inq.hpe_2.1.wotmod", "other.wotmod" }, Directory.GetFiles(mods).Select(Path.GetFileName).OrderBy(name => name));
        }
    }

    [Fact]
    public void InstallStopsAtVersionNoticeForUnsupportedGameAndAsksForAMod()
    {
        Support.Catalog(151);
        string game = Support.Game();
        using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml"), game))
        using (Dialogs dialogs = new Dialogs(dialog => DialogResult.Cancel))
        {
            // Every dialog is cancelled. With nothing selected, install only asks for a mod.
            Support.Click(Support.Button(form, "Очистити вибір"));
            Support.Click(Support.Field<Button>(form, "install"));
            Assert.True(Support.Until(() => dialogs.Seen.Any(text => text.Contains("Вибери хоча б один мод"))));
            Mod(form, "garmetix-sight").Checked = true;
            // The game was updated after the folder was checked.
            File.WriteAllText(Path.Combine(game, "version.xml"), File.ReadAllText(Path.Combine(game, "version.xml")).Replace("2.4.1.0", "2.5.0.0"));
            // The build is checked again at install time, so a version notice appears and nothing
            // is written.
            Support.Click(Support.Field<Button>(form, "install"));
            Assert.True(Support.Until(() => dialogs.Seen.Any(text => text.StartsWith("GameVersionNotice") && text.Contains("Версія твоєї гри: 2.5.0.0"))));
            Assert.False(Directory.Exists(Path.Combine(game, "mods")));
            Assert.False(File.Exists(Path.Combine(game, "wot-modpack-state.xml")));
        }
    }

    [Fact]
    public void CacheButtonBacksUpAndClearsTheGameCache()
    {
        Support.Catalog(151);
        // XDG_CONFIG_HOME points at a temp folder holding a fake profile, and the finally block
        // restores it.
        string config = Support.Temp(), before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string profile = Path.Combine(config, "wargaming.net", "WorldOfTanks");
        Directory.CreateDirectory(Path.Combine(profile, "cache", "maps"));
        Directory.CreateDirectory(Path.Combine(profile, "shader_cache"));
        File.WriteAllText(Path.Combine(profile, "cache", "maps", "a.bin"), "map cache");
        File.WriteAllText(Path.Combine(profile, "shader_cache", "b.bin"), "shaders");
        // A file that is not cache and must survive the clear.
        File.WriteAllText(Path.Combine(profile, "preferences.xml"), "<root />");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml")))
            using (Dialogs dialogs = new Dialogs(dialog => DialogResult.OK))
            {
                Support.Click(Support.Button(form, "Очистити кеш гри"));
                Assert.True(Support.Until(() => dialogs.Seen.Any(text => text.Contains("Кеш очищено."))));
                // The first dialog lists the cache folders that will be cleared.
                Assert.Contains("Буде очищено: cache, shader_cache.", dialogs.Seen.First());
                // The backup folder is the line of the final message that contains CacheBackups.
                string backup = dialogs.Seen.Last(text => text.Contains("Кеш очищено.")).Split('\n').First(line => line.Contains("CacheBackups")).Trim();
                Assert.Equal("map cache", File.ReadAllText(Path.Combine(backup, "cache", "maps", "a.bin")));
                Assert.Equal("shaders", File.ReadAllText(Path.Combine(backup, "shader_cache", "b.bin")));
                // No .bin file remains anywhere in the profile.
                Assert.Empty(Directory.GetFiles(profile, "*.bin", SearchOption.AllDirectories));
                Assert.True(File.Exists(Path.Combine(profile, "preferences.xml")));
                Assert.True(Support.Until(() => form.Controls.OfType<ModTree>().Single().Enabled));
                // A second clear finds no known cache folders.
                Support.Click(Support.Button(form, "Очистити кеш гри"));
                Assert.True(Support.Until(() => dialogs.Seen.Any(text => text.Contains("Відомих папок кешу не знайдено"))));
            }
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }

    /// <summary>
    /// Chooses a row of the combo's drop-down list as a click on that row does.
    /// </summary>
    static void Choose(LauncherCombo combo, int index)
    {
        // Opening the combo creates the popup, whose host item wraps the list.
        Support.Click(combo);
        ListBox list = (ListBox)((ToolStripControlHost)Support.Field<ToolStripDropDown>(combo, "activePopup").Items[0]).Control;
        list.SelectedIndex = index;
        // OnMouseClick is protected, so it is invoked by reflection with a left click inside the
        // list.
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
    }

    static Func<Form, DialogResult> Report(string kind, string text, string screenshot, string archive)
    {
        // Shared by every call of the returned handler; it counts the waits for the typed key.
        int waits = 0;
        return dialog =>
        {
            ProblemReportDialog report = dialog as ProblemReportDialog;
            if (report != null)
            {
                HintTextBox input = Support.Field<HintTextBox>(report, "input");
                // A later tick saves, once the key typed after the choices has gone through the
                // dialog's own message loop; a key that never arrives cancels after three seconds.
                if (input.Text != "") return input.Text.EndsWith(".") ? DialogResult.OK : ++waits > 20 ? DialogResult.Cancel : DialogResult.None;
                // Row 0 picks the problem kind and row 1 the idea kind; only a problem has a mode,
                // here row 2.
                Choose(Support.Field<LauncherCombo>(report, "kind"), kind == "Проблема" ? 0 : 1);
                if (kind == "Проблема") Choose(Support.Field<LauncherCombo>(report, "mode"), 2);
                input.Text = text;
                // The caret goes to the end, so the posted character is appended.
                input.Select(text.Length, 0);
                Support.Post(input, 0x0102, '.');
                Button attach = report.Controls.OfType<Button>().Single(button => button.Text.StartsWith("＋"));
                // OnDragDrop is protected; a file drop carrying the screenshot attaches it as
                // dragging would.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(attach, new object[] {
                    new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { screenshot }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                // None keeps the dialog open for a later call. A disabled OK means the form is
                // incomplete, so the handler cancels.
                return report.Controls.OfType<Button>().Single(button => button.DialogResult == DialogResult.OK).Enabled ? DialogResult.None : DialogResult.Cancel;
            }
            // A dialog with a .zip name box is the save dialog: fill in the name and press Save.
            ComboBox name = dialog.Controls.OfType<ComboBox>().FirstOrDefault(box => box.Text.EndsWith(".zip"));
            // Other dialogs, such as notices, are accepted.
            if (name == null) return DialogResult.OK;
            name.Text = archive;
            dialog.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();
            return DialogResult.None;
        };
    }

    [Fact]
    public void ProblemReportSavesZipWithLogsDescriptionAndScreenshotAndIdeaSavesNoLogs()
    {
        Support.Catalog(151);
        string game = Support.Game(), folder = Support.Temp(), screenshot = Path.Combine(folder, "shot.png");
        // A small PNG to attach.
        using (Bitmap image = new Bitmap(20, 10)) image.Save(screenshot, ImageFormat.Png);
        using (SetupForm form = Open(Path.Combine(Support.Temp(), "preferences.xml"), game))
        {
            string problem = Path.Combine(folder, "problem.zip"), idea = Path.Combine(folder, "idea.zip");
            using (Dialogs dialogs = new Dialogs(Report("Проблема", "Зависає після бою", screenshot, problem)))
            {
                Support.Click(Support.Button(form, "Проблема / ідея"));
                // The log notice counts one log file in the problem archive.
                Assert.True(Support.Until(() => dialogs.Seen.Any(text => text.StartsWith("LogNotice") && text.Contains("Файлів журналу: 1"))));
            }
            using (ZipArchive zip = ZipFile.OpenRead(problem))
            {
                // Entries in this order: game log, description, screenshot, build description.
                Assert.Equal(new[] { "python.log", "Опис-проблеми.txt", "Скриншот.png", "Опис-збірки.txt" }, zip.Entries.Select(entry => entry.FullName));
                // The description starts with the chosen mode line, followed by the text with the
                // typed period.
                using (StreamReader reader = new StreamReader(zip.GetEntry("Опис-проблеми.txt").Open())) Assert.Equal("Режим: Випадковий бій\r\n\r\nЗависає після бою.", reader.ReadToEnd());
            }
            // Waits until the window is enabled again before the second report.
            Assert.True(Support.Until(() => form.Controls.OfType<ModTree>().Single().Enabled));
            using (Dialogs dialogs = new Dialogs(Report("Ідея", "Додати міні-карту", screenshot, idea)))
            {
                Support.Click(Support.Button(form, "Проблема / ідея"));
                Assert.True(Support.Until(() => File.Exists(idea) && dialogs.Seen.Any(text => text.StartsWith("LogNotice"))));
            }
            // An idea archive has no log entry.
            using (ZipArchive zip = ZipFile.OpenRead(idea)) Assert.Equal(new[] { "Опис-ідеї.txt", "Скриншот.png", "Опис-збірки.txt" }, zip.Entries.Select(entry => entry.FullName));
        }
    }
}
