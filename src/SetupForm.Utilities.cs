/*
 * Runs the setup form's background utilities: an update check, saving a problem-report archive,
 * and clearing the game cache after a backup. Slow work runs on the thread pool through Task.Run,
 * and the code after each await resumes on the form's thread to update controls. The UI entry
 * points return early while installing or utilityBusy is set, and checkingUpdates lets only one
 * update fetch run at a time. Failures are caught and shown in notices, so no exception escapes
 * the async void handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class SetupForm : LauncherWindow
{
    /// <summary>
    /// manual is true when the user asked for the check, which decides whether a "nothing newer"
    /// result or a failure is reported.
    /// </summary>
    async void CheckForUpdateAsync(bool manual)
    {
        // OR-ing keeps a manual request made while an automatic check is already running, so that
        // check reports its result; finally clears the flag.
        manualUpdateRequested |= manual;
        if (checkingUpdates) return;
        checkingUpdates = true;
        try
        {
            var update = await Task.Run(()=>ModpackUpdates.Fetch());
            // The form may have closed during the fetch, and touching its controls after that
            // would fail.
            if (IsDisposed || Disposing) return;
            // Only a version above the current build is stored as an available update.
            if (update.Version<=ModpackUpdates.CurrentBuild)
            {
                if (manualUpdateRequested) LauncherNotice.ShowNotice("Новішого модпака ще немає. Після оновлення WoT дочекайся сумісної збірки. Твій вибір модів збережено.", "Оновлення модпака", this);
                return;
            }
            availableUpdate=update;
            // Searches only the form's direct child buttons by text prefix; after being
            // relabelled, the button no longer matches, so later checks leave it alone.
            var infoButton=Controls.OfType<Button>().FirstOrDefault(item=>item.Text.StartsWith("Що нового"));
            if (infoButton!=null)
            {
                infoButton.Text="Оновлення "+update.DisplayVersion;
                infoButton.AccessibleName="Доступна нова версія модпака";
            }
            // While an install, a utility or the completion screen is active, the update is only
            // recorded in availableUpdate and on the button.
            if (!installing && !utilityBusy && !completion.Visible) ShowUpdatePanel();
        }
        catch
        {
            // Automatic checks fail silently; only a manual request shows the error.
            if (manualUpdateRequested && !IsDisposed) LauncherNotice.ShowNotice("Не вдалося перевірити оновлення. Перевір інтернет або відкрий останній модпак у Telegram: t.me/renrenor/1599.", "Перевірка недоступна", this);
        }
        finally
        {
            checkingUpdates=false;
            manualUpdateRequested=false;
        }
    }

    /// <summary>
    /// Walks depth-first, yielding each control before its children; root itself is not yielded.
    /// </summary>
    static IEnumerable<Control> AllControls(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var grandChild in AllControls(child)) yield return grandChild;
        }
    }

    /// <summary>
    /// Unlike AllControls, yields the starting node itself first, then its subtree in pre-order.
    /// </summary>
    static IEnumerable<TreeNode> Descendants(TreeNode node)
    {
        yield return node;
        foreach (TreeNode child in node.Nodes)
        {
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Cancelling either dialog returns before anything is written; the export runs only after both
    /// are confirmed.
    /// </summary>
    async void BugReportAsync()
    {
        if (installing || utilityBusy) return;
        try
        {
            using(var dialog=new ProblemReportDialog())
            {
                if (dialog.ShowDialog(this)!=DialogResult.OK) return;
                // The default file name carries the local time to the second, so repeated reports
                // get distinct names.
                using(var save=new SaveFileDialog{Title="Зберегти повідомлення",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.Personal),FileName="Renrenor-feedback-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip",Filter="ZIP-архів|*.zip",DefaultExt="zip",AddExtension=true,CheckPathExists=true,RestoreDirectory=true,AutoUpgradeEnabled=true})
                {
                    if (save.ShowDialog(this)!=DialogResult.OK) return;
                    // Values are read into locals on the UI thread because the export job runs on
                    // a pool thread.
                    var gameRoot=folder.Text;
                    var destination=save.FileName;
                    var problem=dialog.Problem;
                    var battle=dialog.BattleMode;
                    var screenshot=dialog.Screenshot;
                    var kind=dialog.Kind;
                    // Each selected node's Tag must be an XElement; any other Tag makes the cast
                    // throw, which the outer catch reports.
                    var mods=SelectedNodes().Select(node=>(string)((XElement)node.Tag).Attribute("name")).ToArray();
                    // Export's integer result is shown to the user as the number of log files
                    // added.
                    int logs=await RunUtilityAsync("Зберігаю повідомлення та архів…",()=>GameDiagnostics.Export(gameRoot,destination,mods,problem,battle,screenshot,kind));
                    status.Text="Повідомлення збережено. Прикріпи ZIP у чаті @example_helpdesk.";
                    // For the idea kind, the notice leaves out the log count.
                    using(var notice=new LogNotice((kind=="Ідея / пропозиція"?"Ідею додано до архіву.":"Опис проблеми додано. Файлів журналу: "+logs+".")+"\r\n\r\nЗараз відкриється папка з архівом і Telegram @example_helpdesk. Прикріпи ZIP у чаті вручну. Перед надсиланням переглянь архів: логи можуть містити нікнейм і локальні шляхи."))notice.ShowDialog(this);
                    // /select opens Explorer with the archive highlighted; if that fails, the full
                    // path goes to the status line instead.
                    try{Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+destination+"\"") { UseShellExecute=true });}catch{status.Text="Архів збережено: "+destination;}
                    OpenLink("https://t.me/example_helpdesk");
                }
            }
        }
        catch(Exception ex)
        {
            status.Text="Повідомлення не збережено.";
            LauncherNotice.ShowNotice(ex.Message,"Не вдалося створити повідомлення",this);
        }
    }

    /// <summary>
    /// Never throws to its caller: any failure, including a running game, becomes a notice saying
    /// mods will still be installed. It does not go through RunUtilityAsync, so BeginUtility is not
    /// called here.
    /// </summary>
    async Task ClearCacheBeforeInstallAsync()
    {
        try
        {
            var processes=Process.GetProcessesByName("WorldOfTanks");
            bool running=processes.Length>0;
            // The process handles are disposed before the throw, so none are left open.
            foreach(var process in processes)process.Dispose();
            if (running) throw new Exception("Закрий World of Tanks перед очищенням кешу.");
            var profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"wargaming.net","WorldOfTanks");
            var backupRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Renrenor-Modpack","CacheBackups");
            await Task.Run(()=>
            {
                // Backup and clearing happen only when Candidates finds at least one cache folder.
                if (GameCache.Candidates(profile).Length>0) GameCache.BackupAndClear(profile,backupRoot);
            });
        }
        catch(Exception ex)
        {
            LauncherNotice.ShowNotice("Кеш гри не очищено: "+ex.Message+"\r\nМоди буде встановлено.","Кеш гри",this);
        }
    }

    /// <summary>
    /// The manual path: lists what was found and asks for confirmation before backing up and
    /// clearing.
    /// </summary>
    async void ClearGameCacheAsync()
    {
        if (installing || utilityBusy) return;
        try
        {
            var processes=Process.GetProcessesByName("WorldOfTanks");
            bool running=processes.Length>0;
            foreach(var process in processes)process.Dispose();
            if (running) throw new Exception("Закрий World of Tanks перед очищенням кешу.");
            var profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"wargaming.net","WorldOfTanks");
            // Candidates returns paths; their file names are listed in the confirmation text.
            var existing=await RunUtilityAsync("Перевіряю кеш гри…",()=>GameCache.Candidates(profile));
            if (existing.Length==0)
            {
                LauncherNotice.ShowNotice("Відомих папок кешу не знайдено. Налаштування залишаються без змін.","Кеш гри",this);
                return;
            }
            using(var dialog=new LauncherWindow{Text="Кеш World of Tanks",BackColor=LauncherTheme.Panel,ClientSize=new Size(690,340),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false})
            {
                dialog.Controls.Add(new Label{Text="Очистити кеш гри?",ForeColor=LauncherTheme.Gold,Font=new Font("Segoe UI",18f,FontStyle.Bold),Bounds=new Rectangle(24,22,640,45)});
                dialog.Controls.Add(new Label{Text="Буде очищено: "+string.Join(", ",existing.Select(Path.GetFileName))+".\r\n\r\nСпочатку буде створено й перевірено резервну копію кешу.\r\nНалаштування, preferences.xml, логи та повтори не змінюються.\r\nГра створить потрібний кеш при наступному запуску.",ForeColor=LauncherTheme.Text,Font=new Font("Segoe UI",11f),Bounds=new Rectangle(24,85,640,180)});
                var cancel=new LauncherButton{Text="Скасувати",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(324,276,155,40)};
                var clear=new LauncherButton{Text="Очистити кеш",DialogResult=DialogResult.OK,Bounds=new Rectangle(494,276,170,40)};
                LauncherTheme.Button(cancel,false);LauncherTheme.Button(clear,true);
                // CancelButton and AcceptButton bind Esc and Enter; closing the window also yields
                // a result other than OK, which aborts.
                dialog.Controls.Add(cancel);dialog.Controls.Add(clear);dialog.CancelButton=cancel;dialog.AcceptButton=clear;
                if (dialog.ShowDialog(this)!=DialogResult.OK)return;
            }
            var backupRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Renrenor-Modpack","CacheBackups");
            string backup=await RunUtilityAsync("Створюю резервну копію та очищаю кеш…",()=>GameCache.BackupAndClear(profile,backupRoot));
            // A null result from BackupAndClear is reported as an already empty cache.
            status.Text=backup==null?"Кеш уже порожній.":"Кеш очищено. Резервну копію збережено.";
            LauncherNotice.ShowNotice(backup==null?"Кеш уже порожній.":"Кеш очищено.\r\n\r\nРезервна копія:\r\n"+backup,"Готово",this);
        }
        catch(Exception ex){LauncherNotice.ShowNotice(ex.Message,"Кеш не очищено",this);}
    }

    /// <summary>
    /// Wraps a background job in the form's busy state and returns the job's value.
    /// </summary>
    async Task<T> RunUtilityAsync<T>(string message,Func<T> job)
    {
        // BeginUtility runs on the UI thread before the job starts; the Action it returns ends
        // that state.
        Action finish=BeginUtility(message);
        try
        {
            return await Task.Run(job);
        }
        finally
        {
            // Runs in finally, so the busy state ends even when the job throws; the exception
            // still reaches the caller's catch.
            finish();
        }
    }
}
