/*
 * Builds two launcher dialogs and a guarded routine that backs up and then empties the game's
 * cache folders. The feedback dialog collects a report kind, a battle mode, free text and an
 * optional screenshot path, and exposes them through read-only properties once it closes. Cache
 * clearing holds a named mutex and refuses reparse points. It copies every cache file into a fresh
 * backup folder and verifies each copy by hash. Only then does it require the game process to be
 * closed before deleting anything, and it restores deleted files if a step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Callers read Problem, Kind, BattleMode and Screenshot after the dialog returns OK. The OK button
/// is enabled only while the trimmed description is non-empty.
/// </summary>
class ProblemReportDialog : LauncherWindow {
 readonly HintTextBox input=new HintTextBox{Hint="Опиши ідею, проблему або побажання..."};
 readonly LauncherCombo mode=new LauncherCombo(),kind=new LauncherCombo();
 /// <summary>
 /// Set only after Image.FromFile has opened the file, so a non-null value is a path that was
 /// readable as an image at that moment; null means no attachment.
 /// </summary>
 string screenshot;
 public string Problem{get{return input.Text.Trim();}}
 public string BattleMode{get{return mode.SelectedItem as string??"Не вказано";}}
 public string Screenshot{get{return screenshot;}}
 public string Kind{get{return kind.SelectedItem as string??"Проблема";}}
 /// <summary>
 /// Self-check: whitespace-only text must keep OK disabled, multi-line text must round-trip, and
 /// choosing the second kind must disable mode. Kind is reset to index 0 at the end.
 /// </summary>
 public void TestInput(){
  var create=Controls.OfType<Button>().First(b=>b.DialogResult==DialogResult.OK);
  input.Text="   ";if(create.Enabled)throw new Exception("Empty problem must be rejected");
  input.Text="Зависання у бою.\r\nПісля пострілу.";
  if(!create.Enabled||Problem!="Зависання у бою.\r\nПісля пострілу.")throw new Exception("Problem description input failed");
  kind.SelectedIndex=1;
  if(mode.Enabled||Kind!="Ідея / пропозиція")throw new Exception("Idea mode failed");
  kind.SelectedIndex=0;
 }
 /// <summary>
 /// Drives the combos through their non-public OnClick and activePopup members to verify that every
 /// popup is disposed after a pick or a dismissal. The form is shown first so popups can open.
 /// Twelve rounds alternate index 0 and 1, so mode must be enabled exactly on even rounds.
 /// </summary>
 public void TestDropdowns(){
  Show();Application.DoEvents();
  var click=typeof(LauncherCombo).GetMethod("OnClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
  var popup=typeof(LauncherCombo).GetField("activePopup",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
  var select=typeof(ListBox).GetMethod("OnMouseClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
  for(int i=0;i<12;i++){
   click.Invoke(kind,new object[]{EventArgs.Empty});
   var drop=(ToolStripDropDown)popup.GetValue(kind);
   var list=(ListBox)((ToolStripControlHost)drop.Items[0]).Control;
   list.SelectedIndex=i%2;select.Invoke(list,new object[]{new MouseEventArgs(MouseButtons.Left,1,10,10,0)});
   Application.DoEvents();
   if(kind.SelectedIndex!=i%2||mode.Enabled!=(i%2==0)||!drop.IsDisposed)throw new Exception("Feedback dropdown lifecycle failed");
   if(mode.Enabled){
    click.Invoke(mode,new object[]{EventArgs.Empty});
    drop=(ToolStripDropDown)popup.GetValue(mode);
    drop.Close();Application.DoEvents();
    if(!drop.IsDisposed)throw new Exception("Dismissed dropdown not released");
   }
  }
  // Closing a popup and immediately clicking again must still leave the first popup disposed.
  click.Invoke(kind,new object[]{EventArgs.Empty});
  var rapid=(ToolStripDropDown)popup.GetValue(kind);rapid.Close();click.Invoke(kind,new object[]{EventArgs.Empty});Application.DoEvents();
  if(!rapid.IsDisposed)throw new Exception("Rapid dropdown dismissal leaked");
  // Hides the form while a popup is still open, then restores the default kind.
  click.Invoke(kind,new object[]{EventArgs.Empty});Hide();Application.DoEvents();kind.SelectedIndex=0;
 }
 public ProblemReportDialog() {
  Text="Зворотний зв’язок";ClientSize=new Size(740,570);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;BackColor=LauncherTheme.Panel;
  var heading=new Label{Text="Що сталося у грі?",Font=new Font("Segoe UI",18,FontStyle.Bold),ForeColor=LauncherTheme.Gold,Location=new Point(24,22),Size=new Size(690,40)};Controls.Add(heading);
  var prompt=new Label{Text="Опиши проблему, режим бою та дію, після якої вона виникла.",ForeColor=LauncherTheme.Muted,Font=new Font("Segoe UI",11),Location=new Point(24,72),Size=new Size(690,30)};Controls.Add(prompt);
  kind.AccessibleName="Тип повідомлення";mode.AccessibleName="Режим бою";input.AccessibleName="Опис проблеми або ідеї";
  // These bounds are temporary; they are overwritten further down.
  mode.SetBounds(24,112,280,30);mode.Font=new Font("Segoe UI",11);mode.Items.AddRange(new object[]{"Не вказано","Ангар","Випадковий бій","Натиск","Лінія фронту","Ранговий бій","Тренувальний бій","Інший режим"});mode.SelectedIndex=0;Controls.Add(mode);
  var attach=new LauncherButton{Text="＋ Додати скриншот   ·   PNG / JPG, необов’язково",Location=new Point(329,108),Size=new Size(385,40)};LauncherTheme.Button(attach,false);Controls.Add(attach);
  // Opening the file as an Image validates its content, and the using block releases the handle at
  // once, so only the path is kept. On failure any earlier attachment stays and a notice is shown.
  Action<string> addImage=delegate(string value){try{using(var image=Image.FromFile(value))screenshot=value;attach.Text="Скриншот: "+Path.GetFileName(value);}catch(Exception){LauncherNotice.ShowNotice("Не вдалося прочитати зображення. Вибери файл PNG або JPG.","Скриншот недоступний",this);}};
  attach.Click+=delegate{using(var dialog=new OpenFileDialog{Title="Вибери скриншот",Filter="Зображення PNG / JPG|*.png;*.jpg;*.jpeg",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),CheckFileExists=true,CheckPathExists=true,Multiselect=false,RestoreDirectory=true,AutoUpgradeEnabled=true})if(dialog.ShowDialog(this)==DialogResult.OK)addImage(dialog.FileName);};
  attach.AllowDrop=true;attach.DragEnter+=delegate(object sender,DragEventArgs e){e.Effect=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;};
  // Only the first dropped file is considered, filtered by extension here; addImage still checks
  // its content.
  attach.DragDrop+=delegate(object sender,DragEventArgs e){var files=e.Data.GetData(DataFormats.FileDrop) as string[];if(files!=null&&files.Length>0&&new[]{".png",".jpg",".jpeg"}.Contains(Path.GetExtension(files[0]).ToLowerInvariant()))addImage(files[0]);};
  input.SetBounds(24,162,690,210);input.Multiline=true;input.AcceptsReturn=true;input.ScrollBars=ScrollBars.Vertical;input.MaxLength=12000;input.Font=new Font("Segoe UI",11);input.BackColor=LauncherTheme.Secondary;input.ForeColor=LauncherTheme.Text;input.BorderStyle=BorderStyle.FixedSingle;LauncherTheme.DarkScroll(input);Controls.Add(input);
  Controls.Add(new Label{Text="Опис, режим, логи та скриншот буде збережено в ZIP. Відкриється Telegram @feedback_example — прикріпи архів вручну.",ForeColor=LauncherTheme.Muted,Font=new Font("Segoe UI",10),Location=new Point(24,395),Size=new Size(690,44)});
  var cancel=new LauncherButton{Text="Скасувати",DialogResult=DialogResult.Cancel,Location=new Point(24,471),Size=new Size(145,40)};LauncherTheme.Button(cancel,false);Controls.Add(cancel);CancelButton=cancel;
  var create=new LauncherButton{Text="Зберегти та відкрити Telegram",DialogResult=DialogResult.OK,Location=new Point(329,471),Size=new Size(385,40),Enabled=false};LauncherTheme.Button(create,true);Controls.Add(create);
  // Because Problem trims, text made only of spaces or line breaks keeps the button disabled.
  input.TextChanged+=delegate{create.Enabled=Problem.Length>0;};Shown+=delegate{if(kind.CanSelect)ActiveControl=kind;};
  // Final layout: kind takes the left slot and mode moves to the right.
  mode.SetBounds(329,112,385,30);kind.SetBounds(24,112,280,30);kind.BackColor=LauncherTheme.Secondary;kind.ForeColor=LauncherTheme.Text;kind.Font=new Font("Segoe UI",11);kind.Items.AddRange(new object[]{"Проблема","Ідея / пропозиція"});kind.SelectedIndex=0;Controls.Add(kind);
  var removeAttachment=new LauncherButton{Text="Прибрати",Bounds=new Rectangle(624,153,90,44),Visible=false};LauncherTheme.Button(removeAttachment,false);Controls.Add(removeAttachment);
  // With a screenshot, attach shrinks to 590 px so it ends at x=614, leaving a 10 px gap before
  // the 90 px remove button at x=624.
  Action syncAttachment=delegate{removeAttachment.Visible=screenshot!=null;attach.Width=screenshot==null?690:590;};
  // addImage signals success only by changing the button text, so TextChanged is the hook that
  // shows or hides the remove button.
  attach.TextChanged+=delegate{syncAttachment();};removeAttachment.Click+=delegate{screenshot=null;attach.Text="＋ Додати скриншот   ·   PNG / JPG, необов’язково";syncAttachment();};
  attach.SetBounds(24,153,690,44);
  // The note is found as the last Label added, which is the ZIP explanation; adding another Label
  // before this line would move the wrong control.
  input.Top=211;input.Height=200;cancel.Top=create.Top=516;var note=Controls.OfType<Label>().Last();note.Top=434;
  // Choosing the idea kind disables mode but does not reset it, so BattleMode still returns the
  // current selection.
  kind.SelectedIndexChanged+=delegate{bool idea=Kind=="Ідея / пропозиція";mode.Enabled=!idea;heading.Text=idea?"Поділись своєю ідеєю":"Що сталося у грі?";prompt.Text=idea?"Опиши, що хотів би додати або покращити в модпаку.":"Опиши проблему, режим бою та дію, після якої вона виникла.";note.Text=idea?"Ідея й зображення потраплять у ZIP без ігрових логів. Відкриється Telegram @feedback_example — прикріпи архів вручну.":"Опис, режим, логи та скриншот буде збережено в ZIP. Відкриється Telegram @feedback_example — прикріпи архів вручну.";};
 }
}

/// <summary>
/// Returns Retry for the update button, which Enter also triggers, and Cancel for close or Escape.
/// </summary>
class GameVersionNotice : LauncherWindow {
 public GameVersionNotice(string installed,string supported){
  Text="Оновлення World of Tanks";ClientSize=new Size(720,350);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;BackColor=LauncherTheme.Panel;
  Controls.Add(new Label{Text="Для цієї версії гри потрібен новий модпак",ForeColor=LauncherTheme.Gold,Font=new Font("Segoe UI",17,FontStyle.Bold),Bounds=new Rectangle(24,22,672,55)});
  Controls.Add(new Label{Text="Версія твоєї гри: "+installed+"\r\nЦей модпак підтримує: "+supported+"\r\n\r\nВстановлення зупинено. Файли гри не змінено.\r\nПеревір оновлення модпака — твій вибір модів збережеться.",ForeColor=LauncherTheme.Text,Font=new Font("Segoe UI",11),Bounds=new Rectangle(24,93,672,160)});
  var close=new LauncherButton{Text="Закрити",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(204,284,155,42)};LauncherTheme.Button(close,false);Controls.Add(close);CancelButton=close;
  var update=new LauncherButton{Text="Перевірити оновлення",DialogResult=DialogResult.Retry,Bounds=new Rectangle(375,284,320,42)};LauncherTheme.Button(update,true);Controls.Add(update);AcceptButton=update;
 }
}

/// <summary>
/// Session-local named mutex held for the lifetime of a using block. Construction fails immediately
/// instead of waiting when another holder exists.
/// </summary>
sealed class MutationLock : IDisposable {
 readonly Mutex mutex;
 MutationLock(){
  mutex=new Mutex(false,@"Local\Renrenor-Modpack-Mutations");bool acquired;
  // A zero timeout never blocks. An abandoned mutex still grants ownership to this caller, so it
  // counts as acquired.
  try{acquired=mutex.WaitOne(0);}catch(AbandonedMutexException){acquired=true;}
  // The handle is disposed before throwing because the caller never receives an object to dispose.
  if(!acquired){mutex.Dispose();throw new IOException("Інший інсталятор уже змінює моди або кеш. Дочекайся завершення.");}
 }
 public static MutationLock Acquire(){return new MutationLock();}
 /// <summary>
 /// ReleaseMutex must run on the thread that acquired the mutex.
 /// </summary>
 public void Dispose(){mutex.ReleaseMutex();mutex.Dispose();}
}

static class GameProcess {
 public static void RequireClosed(){
  // Only the count of matches matters; each Process object is disposed right away.
  var processes=Process.GetProcessesByName("WorldOfTanks");bool running=processes.Length>0;foreach(var p in processes)p.Dispose();
  if(running)throw new IOException("Закрий World of Tanks перед зміною файлів гри або кешу.");
 }
}

static class GameCache {
 /// <summary>
 /// Only these subfolders of the profile are ever backed up or cleared.
 /// </summary>
 static readonly string[] Names={"cache","web_cache","shader_cache","clan_cache","messenger_cache"};
 /// <summary>
 /// Rejects a reparse point at path or anywhere below it. The check runs before recursing, so a
 /// linked directory is never entered. GetAttributes throws if the path has disappeared.
 /// </summary>
 static void CheckTree(string path){
  if((File.GetAttributes(path)& FileAttributes.ReparsePoint)!=0)throw new Exception("Кеш містить посилання. Очищення зупинено.");
  if(Directory.Exists(path))foreach(var child in Directory.GetFileSystemEntries(path))CheckTree(child);
 }
 /// <summary>
 /// Walks from the full path up to the drive root and rejects any existing ancestor that is a
 /// reparse point.
 /// </summary>
 static void CheckRoot(string path){
  for(DirectoryInfo d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent)
   if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new Exception("Папка містить посилання.");
 }
 /// <summary>
 /// Returns an empty array for a missing profile. Empty cache trees are left out, so a profile with
 /// only empty folders yields nothing to clear.
 /// </summary>
 public static string[] Candidates(string profile){
  if(!Directory.Exists(profile))return new string[0];
  CheckRoot(profile);
  var found=Names.Select(n=>Path.Combine(profile,n)).Where(Directory.Exists).ToArray();
  foreach(var path in found)CheckTree(path);
  return found.Where(path=>Directory.GetFiles(path,"*",SearchOption.AllDirectories).Length>0).ToArray();
 }
 /// <summary>
 /// Base64 SHA-256 of the file contents, compared between each source file and its copy.
 /// </summary>
 static string Hash(string path){using(var file=File.OpenRead(path))using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(file));}
 public static string BackupAndClear(string profile,string backupRoot){using(MutationLock.Acquire())return BackupAndClearCore(profile,backupRoot);}
 static string BackupAndClearCore(string profile,string backupRoot){
  // Trimming the trailing separator makes "C:\P\" and "C:\P" equal, which the prefix test and
  // Substring(source.Length+1) rely on. For example, C:\P\cache\a.bin maps to cache\a.bin under
  // the target.
  string source=Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar);string backup=Path.GetFullPath(backupRoot).TrimEnd(Path.DirectorySeparatorChar);
  // A separator is appended before the prefix test, so C:\P\bak is rejected but a sibling such as
  // C:\Pbak is allowed.
  if(backup.Equals(source,StringComparison.OrdinalIgnoreCase)||backup.StartsWith(source+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Резервна копія має бути поза папкою профілю.");
  // Returns null without creating the backup folder when there is nothing to clear.
  var caches=Candidates(source);if(caches.Length==0)return null;CheckRoot(backup);Directory.CreateDirectory(backup);
  // A timestamp to the second plus eight GUID hex characters keeps two runs within the same second
  // in separate folders.
  string target=Path.Combine(backup,DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));Directory.CreateDirectory(target);
  // The file list is taken once, so files created later are neither copied nor deleted.
  var files=caches.SelectMany(path=>Directory.GetFiles(path,"*",SearchOption.AllDirectories)).ToArray();
  // The copy phase only reads the cache. A hash mismatch aborts before any deletion and leaves a
  // partial backup behind.
  foreach(var file in files){string destination=Path.Combine(target,file.Substring(source.Length+1));Directory.CreateDirectory(Path.GetDirectoryName(destination));File.Copy(file,destination);if(Hash(file)!=Hash(destination))throw new IOException("Не вдалося перевірити резервну копію кешу.");}
  // The game must be closed only for the deleting phase, which follows.
  GameProcess.RequireClosed();
  // Before each delete, links are checked again and the file is rehashed against its backup, so a
  // file changed since copying is never deleted without a matching backup.
  try{foreach(var file in files){CheckRoot(Path.GetDirectoryName(file));CheckTree(file);string destination=Path.Combine(target,file.Substring(source.Length+1));if(Hash(file)!=Hash(destination))throw new IOException("Кеш змінився під час очищення. Спробуй після закриття гри.");File.Delete(file);}}
  catch{foreach(var item in files)if(!File.Exists(item)){Directory.CreateDirectory(Path.GetDirectoryName(item));File.Copy(Path.Combine(target,item.Substring(source.Length+1)),item);}throw;}
  // Callers receive the path of the backup folder.
  return target;
 }
}
