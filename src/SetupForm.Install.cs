/*
 * Runs a mod installation when the user asks for it. It collects the selected mod ids, checks the
 * game folder, and asks for confirmation, with an option to clear the cache. It then installs and
 * verifies on a background thread, sending progress to the bar and the status label. The Enabled
 * state of the buttons, check boxes and mod tree is recorded up front, and the finally block
 * restores each one, whatever the outcome. An unsupported game version gets its own notice, which
 * can start an update check; any other exception is shown as a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

internal partial class SetupForm
{
    private async void OnInstall(object sender, EventArgs e)
    {
        // The snapshot comes first so finally can restore the exact prior states, even after an
        // early return that never disabled anything.
        Dictionary<Control, bool> stateBefore = Controls.Cast<Control>().Where(
            (Control c) => c is Button || c is CheckBox || c is ModTree)
            .ToDictionary((Control c) => c, (Control c) => c.Enabled);
        try
        {
            try
            {
                string[] ids = SelectedNodes().Select(NodeId).ToArray();
                if (ids.Length == 0)
                {
                    LauncherNotice.ShowNotice("Вибери хоча б один мод для встановлення.", "Не вибрано жодного мода", this);
                    return;
                }

                // Перевіряємо гру ще ДО того, як покажемо вікно підтвердження:
                // якщо папку не вдалося знайти — скажемо про це одразу, а не після кліку.
                Engine.ValidateGame(folder.Text);
                // This only runs once ValidateGame returns; if ValidateGame throws an
                // unsupported-version error, the catch below saves the preferences instead.
                SavePreferences();

                List<string> conflicts = Engine.Conflicts(folder.Text, ids);
                bool clearCache;
                using (InstallConfirmation confirmation = new InstallConfirmation(folder.Text, ids.Length, cleanPrevious, conflicts))
                {
                    if (confirmation.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // The choice is read while the dialog is still alive, before using disposes
                    // it.
                    clearCache = confirmation.ClearCache;
                }

                // Перед встановленням згортаємо довільну відкриту картку і повністю
                // забороняємо картці відкриватись, доки триває встановлення.
                hoverTimer.Stop();
                hoverPreview = false;
                updateHoverState();

                installing = true;
                progressBar.Visible = true;
                foreach (Control c in stateBefore.Keys)
                {
                    c.Enabled = false;
                }

                UseWaitCursor = true;
                progressBar.Value = 0;
                if (clearCache)
                {
                    status.Text = "Очищаю кеш гри…";
                    await ClearCacheBeforeInstallAsync();
                }

                status.Text = "Встановлення…";
                // The folder is copied to a local so the background lambdas never read folder.Text
                // off the UI thread.
                string gameRoot = folder.Text;
                // Progress created on the UI thread posts each report back to it, so this lambda
                // can touch controls. The value is clamped, so a report of 120 shows as 100 and -5
                // as 0.
                var progress = new Progress<Tuple<int, string>>((Tuple<int, string> state) =>
                {
                    progressBar.Value = Math.Max(0, Math.Min(100, state.Item1));
                    status.Text = state.Item2;
                });

                string logPath = await Task.Run(() => Engine.Install(gameRoot, ids, cleanPrevious, progress));

                // Verification starts only after Install finishes; if it throws, the generic catch
                // shows the message and no result is reported.
                await Task.Run(() => Engine.VerifyInstalled(gameRoot));

                progressBar.Value = 100;
                status.Text = "Готово. Встановлено вибраних модів: " + ids.Length;
                // Only components whose id attribute is among the installed ids are listed.
                string details = string.Join("\r\n", components.Where((XElement c) => ids.Contains((string)c.Attribute("id"))).Select(BulletedName));
                ModStats.SendAsync(ModpackUpdates.CurrentBuild, ids);
                ShowResult(ids.Length, details, logPath);
            }
            catch (UnsupportedGameVersionException gameVersion)
            {
                SavePreferences();
                using (GameVersionNotice notice = new GameVersionNotice(gameVersion.InstalledVersion, gameVersion.SupportedVersion))
                {
                    if (notice.ShowDialog(this) == DialogResult.Retry)
                    {
                        // The update check is not awaited, so the finally block runs right after
                        // the notice closes.
                        CheckForUpdateAsync(true);
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherNotice.ShowNotice(ex.Message, "Не вдалося встановити", this);
            }
        }
        finally
        {
            installing = false;
            progressBar.Visible = false;
            foreach (KeyValuePair<Control, bool> pair in stateBefore)
            {
                pair.Key.Enabled = pair.Value;
            }

            UseWaitCursor = false;
            // Compatibility is refreshed after every attempt, including a cancelled one.
            RefreshGameCompatibility();
        }
    }
}
