/*
 * Starts the launcher and picks a mode from the first command-line argument: a lock probe, a
 * self-test, a catalog check, scheduling or running background updates, an update or silent
 * install through UpdateRunner, or, with no arguments, a splash screen followed by the setup
 * window. UpdateRunner does its work inside an UpdateProgressForm's Shown handler, so
 * Application.Run blocks until that handler closes the form, and the exit code is set from inside
 * the handler. An apply run downloads the newer build and starts it with --silent-install, passing
 * the game folder and the process id to wait for; that run then waits, installs and relaunches.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml.Linq;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        try {
            // Returns 2 when Acquire succeeds (the lock is released at once by the using block)
            // and 0 when Acquire throws IOException; any other exception reaches the outer catch
            // and yields 1.
            if (args.Length > 0 && args[0] == "--probe-mutation-lock") {
                try { using (MutationLock.Acquire()) return 2; }
                catch (IOException) { return 0; }
            }
            if (args.Length > 0 && args[0] == "--self-test") {
                // Animations are switched off before the self-test runs.
                SetupForm.NoAnimations = true; Engine.SelfTest(); return 0;
            }
            if (args.Length > 0 && args[0] == "--check-updates") {
                ModpackUpdate update = ModpackUpdates.Fetch();
                // "newer" is true only when the fetched Version is greater than CurrentBuild.
                Console.WriteLine("Catalog build: " + update.Version + "; newer: " + (update.Version > ModpackUpdates.CurrentBuild) + "; download: " + update.Download);
                return 0;
            }
            if (args.Length > 0 && args[0] == "--auto-update-task")
                return AutoUpdate.SetTask(UpdateRunner.Arg(args, "--game"), UpdateRunner.Arg(args, "--state") == "on");
            if (args.Length > 0 && args[0] == "--background-update")
                return AutoUpdate.Run(UpdateRunner.Arg(args, "--game"));
            // Both modes show a progress form, so visual styles are set before UpdateRunner
            // creates it.
            if (args.Length > 0 && (args[0] == "--apply-update" || args[0] == "--silent-install")) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                return UpdateRunner.Run(args);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // ShowDialog blocks until the splash timer closes it; only then does the setup form
            // become the main message loop.
            using (SplashForm splash = new SplashForm()) splash.ShowDialog();
            Application.Run(new SetupForm(null));
            return 0;
        } catch (Exception exp) {
            // When any argument was given, the exception goes to standard error instead of a
            // dialog, and the exit code is 1.
            if (args.Length > 0) { Console.Error.WriteLine(exp); return 1; }
            LauncherNotice.ShowNotice(exp.Message, "Помилка");
            return 1;
        }
    }
}
static class UpdateRunner {
    /// <summary>
    /// Returns the item after the first occurrence of name, or null if name is absent or is the
    /// last item; for example { "--game", "D:\G" } gives "D:\G" for "--game" and null for
    /// "--wait-pid".
    /// </summary>
    public static string Arg(string[] args, string name) {
        int index = Array.IndexOf(args, name);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
    public static int Run(string[] args) {
        // A missing --wait-pid becomes "0", and an unparsable value leaves pid at 0 because
        // TryParse fails.
        string root = Arg(args, "--game"); int pid; int.TryParse(Arg(args, "--wait-pid") ?? "0", out pid);
        bool quiet = args.Contains("--quiet");
        // The root must contain the game executable; without it, quiet runs only log and others
        // show a notice.
        if (root == null || !File.Exists(Path.Combine(root, "WorldOfTanks.exe"))) {
            if (quiet) AutoUpdate.Log("no game folder: " + root);
            else LauncherNotice.ShowNotice("Не знайдено папку гри для оновлення.", "Оновлення модпаку");
            return 1;
        }
        // Stays 1 unless one of the branches below reaches its end without an exception.
        int code = 1;
        UpdateProgressForm form = new UpdateProgressForm();
        // A quiet run still needs the form as its message loop, because the work starts from
        // Shown, so the form is made invisible instead of skipped.
        if (quiet) { form.ShowInTaskbar = false; form.TopMost = false; form.Opacity = 0; form.WindowState = FormWindowState.Minimized; }
        // The handler is async, so the code after each await resumes on the UI thread and can call
        // the form directly.
        form.Shown += async delegate {
            try {
                if (args[0] == "--apply-update") {
                    form.Report(0, "Перевіряю нову версію…");
                    ModpackUpdate update = await Task.Run(delegate { return ModpackUpdates.Fetch(); });
                    // Stops when the catalog build is not newer or has no file; the thrown message
                    // carries the manual download address.
                    if (update.Version <= ModpackUpdates.CurrentBuild || update.File == null)
                        throw new Exception("Нової версії для автоматичного оновлення немає. Завантаж інсталятор з " + update.Download);
                    string target = Path.Combine(Path.GetTempPath(), "GarmeTix-Setup-" + update.Version + ".exe");
                    await Task.Run(delegate { ModpackUpdates.Download(update, target, delegate(int percent) {
                        // Download percent is scaled into 0–60 of the bar; for example 50% reports
                        // 50*60/100 = 30.
                        form.Report(percent * 60 / 100, "Завантажую Модпак GarmeTix " + update.DisplayVersion + "… " + percent + "%");
                    }); });
                    // The downloaded program is started in install mode with the same game folder
                    // and wait pid; this process then closes its form with code 0.
                    Process.Start(target, "--silent-install --game \"" + root + "\" --wait-pid " + pid);
                    code = 0;
                } else {
                    form.Report(62, "Чекаю, поки закриється гра…");
                    // Blocks a worker thread until the process given by --wait-pid has exited, so
                    // files are not replaced while the game runs.
                    await Task.Run(delegate { Engine.WaitForGame(pid); });
                    string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renrenor", "Modpack", "preferences.xml");
                    // The ids to install come from the saved selection in local application data.
                    string[] ids = Engine.UpdateSelection(state);
                    // Install progress is scaled into 65–95; a report of 50 gives 65 + 50*30/100 =
                    // 80. The Progress object is created on the UI thread, so its callbacks are
                    // posted there.
                    await Task.Run(delegate { return Engine.Install(root, ids, true, new Progress<Tuple<int, string>>(delegate(Tuple<int, string> report) { form.Report(65 + report.Item1 * 30 / 100, report.Item2); })); });
                    form.Report(96, "Оновлюю копію оновлювача…");
                    // A failure to save the updater copy is ignored and the install is still
                    // reported as finished.
                    try { await Task.Run(delegate { Engine.SaveUpdater(root); }); } catch (Exception) { }
                    form.Report(100, "Готово: Модпак GarmeTix 0.0.45. Запускаю гру…");
                    // Keeps the final message on screen for 1.2 seconds before the game starts and
                    // the form closes.
                    await Task.Delay(1200);
                    if (!args.Contains("--no-launch") && !quiet) Engine.RelaunchGame(root);
                    code = 0;
                    if (quiet) AutoUpdate.Log("installed 0.0.45");
                }
            } catch (Exception exp) {
                form.Hide();
                // Quiet runs log and close here and return, because the close below would
                // otherwise follow a notice meant for the user.
                if (quiet) { AutoUpdate.Log("failed: " + exp.Message); form.Close(); return; }
                LauncherNotice.ShowNotice("Оновлення не вдалося: " + exp.Message + "\r\n\r\nМодпак можна поставити вручну з https://modpack-channel.example/1599", "Оновлення модпаку");
            }
            form.Close();
        };
        Application.Run(form);
        return code;
    }
}
sealed class UpdateProgressForm : Form {
    private readonly Label text = new Label(); private readonly ProgressBar bar = new ProgressBar();
    public UpdateProgressForm() {
        Text = "Оновлення Модпак GarmeTix"; Icon = Engine.BrandIcon();
        ClientSize = new Size(560, 150); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; TopMost = true;
        BackColor = LauncherTheme.Panel;
        Controls.Add(new Label { Text = "Модпак GarmeTix", ForeColor = LauncherTheme.Gold, Font = new Font("Segoe UI", 15, FontStyle.Bold), Location = new Point(22, 16), AutoSize = true });
        text.ForeColor = Color.White; text.Font = new Font("Segoe UI", 10); text.Location = new Point(24, 58); text.Size = new Size(512, 22); Controls.Add(text);
        bar.Location = new Point(24, 92); bar.Size = new Size(512, 22); bar.Maximum = 100; Controls.Add(bar);
    }
    public void Report(int percent, string message) {
        // Worker threads call this during download; it re-posts itself to the UI thread with
        // BeginInvoke and returns at once. The value is clamped, so 120 shows as 100 and -5 as 0.
        if (InvokeRequired) { BeginInvoke((Action)(delegate { Report(percent, message); })); return; }
        bar.Value = Math.Max(0, Math.Min(100, percent)); text.Text = message;
    }
    protected override void OnFormClosing(FormClosingEventArgs e) { base.OnFormClosing(e); }
}
class SplashForm : Form {
    private readonly Image logo = Engine.BrandLogo();
    private readonly Image backdrop = LauncherTheme.Dim(Engine.Background());
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    public SplashForm() {
        Text = "Модпак GarmeTix"; Icon = Engine.BrandIcon(); ClientSize = new Size(820, 510); FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(20, 23, 28); BackgroundImage = backdrop; BackgroundImageLayout = ImageLayout.Stretch;
        Controls.Add(new Label { Text = "Модпак GarmeTix", ForeColor = LauncherTheme.Gold, BackColor = Color.Transparent, Font = new Font("Segoe UI", 25, FontStyle.Bold), Location = new Point(30, 32), Size = new Size(500, 60) });
        Controls.Add(new Label { Text = "Вибирай моди під свій стиль гри", ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI", 12F), Location = new Point(33, 105), Size = new Size(480, 35) });
        // The timer starts only once the window is shown and closes it after 1400 ms, which ends
        // the ShowDialog call in Main.
        timer.Interval = 1400; timer.Tick += delegate { timer.Stop(); Close(); }; Shown += delegate { timer.Start(); };
    }
    /// <summary>
    /// Disposing the form also releases the timer, both images and the icon it created.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); logo.Dispose(); backdrop.Dispose(); if (Icon != null) Icon.Dispose(); } base.Dispose(disposing); }
}
/// <summary>
/// HoverNode tracks the node under the mouse, repainting only the rows that change. Clicks left of
/// a node's text are taken over in WndProc: a band before a group node expands or collapses it, and
/// the 26-pixel band just before any node changes its check state.
/// </summary>
class ModTree : TreeView {
    public TreeNode HoverNode;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")] private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

    protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.Style |= 0x80; return cp; } }

    public ModTree() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

    /// <summary>
    /// Sent after the base call, because SendMessage needs the window handle that now exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs args) { base.OnHandleCreated(args); SendMessage(Handle, 0x112C, (IntPtr)4, (IntPtr)4); }

    /// <summary>
    /// Repaints the full-width strip of one row; nodes with no on-screen height are skipped.
    /// </summary>
    private void RefreshRow(TreeNode node) {
        if (node == null) return;
        Rectangle b = node.Bounds;
        if (b.Height <= 0) return;
        Invalidate(new Rectangle(0, node.Bounds.Top, ClientSize.Width, ItemHeight));
    }

    protected override void OnMouseMove(MouseEventArgs args) {
        TreeNode node = GetNodeAt(args.Location);
        // Only a change of hover node causes repaints, and both the old and the new row are
        // redrawn so the highlight moves.
        if (!object.ReferenceEquals(node, HoverNode)) {
            TreeNode old = HoverNode;
            HoverNode = node;
            RefreshRow(old);
            RefreshRow(node);
        }
        base.OnMouseMove(args);
    }

    protected override void OnMouseLeave(EventArgs args) {
        TreeNode old = HoverNode;
        HoverNode = null;
        RefreshRow(old);
        base.OnMouseLeave(args);
    }

    /// <summary>
    /// Walks the parent chain only, so a node does not count as inside itself.
    /// </summary>
    private static bool IsInside(TreeNode node, TreeNode group) {
        for (TreeNode p = node.Parent; p != null; p = p.Parent) if (object.ReferenceEquals(p, group)) return true;
        return false;
    }

    public bool ToggleAt(Point point) {
        TreeNode node = GetNodeAt(point);
        if (node == null) return false;
        // The hit zone spans the 26 pixels left of the node's bounds; with Left = 80, X from 54
        // through 79 toggles.
        int ex = node.Bounds.Left - 26;
        if (point.X < ex || point.X >= node.Bounds.Left) return false;
        // TopNode is saved and restored around the change so the list does not scroll; errors
        // while restoring are ignored.
        TreeNode top = TopNode;
        BeginUpdate();
        try {
            SelectedNode = node;
            XElement tag = node.Tag as XElement;
            bool radio = node.Tag is string || (tag != null && tag.Attribute("exclusive") != null);
            // Nodes tagged with a string, or with an "exclusive" attribute other than
            // "hangman-hangar", are always set to checked; all others flip their current state.
            node.Checked = radio && (tag == null || (string)tag.Attribute("exclusive") != "hangman-hangar") || !node.Checked;
        } finally {
            if (top != null) { try { TopNode = top; } catch { } }
            EndUpdate();
        }
        Invalidate();
        return true;
    }

    protected override void WndProc(ref Message message) {
        // This message is answered with 1 and never reaches the base class.
        if (message.Msg == 0x14) { message.Result = (IntPtr)1; return; }
        if (message.Msg == 0x201 || message.Msg == 0x203) {
            int lp = message.LParam.ToInt32();
            // LParam holds the point as two signed 16-bit halves, low word X and high word Y, so
            // negative coordinates survive the cast.
            Point p = new Point((short)(lp & 0xFFFF), (short)(lp >> 16));
            TreeNode node = GetNodeAt(p);
            // Only group nodes (Tag null) use the band from Left-50 up to Left-26, which toggles
            // expansion instead of a check.
            if (node != null && node.Tag == null && p.X >= node.Bounds.Left - 50 && p.X < node.Bounds.Left - 26) {
                TreeNode top = TopNode;
                // The top row is not restored when collapsing a node that contains it, since it
                // would then be hidden; for example, collapsing an expanded group whose child is
                // the top row lets the tree pick its own top.
                bool keepTop = top != null && !(node.IsExpanded && IsInside(top, node));
                BeginUpdate();
                node.Toggle();
                if (keepTop) { try { TopNode = top; } catch { } }
                EndUpdate();
                // The base handler is skipped for handled clicks, so focus is set here by hand.
                Focus();
                return;
            }
            if (ToggleAt(p)) { Focus(); return; }
        }
        base.WndProc(ref message);
    }
}
class LauncherWindow : Form {
    [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    /// <summary>
    /// Sets three window attributes once the handle exists; when dwmapi.dll or the function cannot
    /// be found, the window opens without them.
    /// </summary>
    protected override void OnHandleCreated(EventArgs args) {
        base.OnHandleCreated(args);
        try {
            int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            int border = 0x0C0A09; DwmSetWindowAttribute(Handle, 35, ref border, 4);
            int caption = 0xF3F3F3; DwmSetWindowAttribute(Handle, 36, ref caption, 4);
        } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
    }
}
