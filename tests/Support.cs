using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Paths of the stand-ins that tests/run.sh starts, and small helpers that drive the program as a
/// user would: fresh game folders, clicks, waiting on the window, answering its dialogs.
/// </summary>
static class Support
{
    // The tests run in the runner's own AppDomain (tests/run.sh), whose base is the runner's folder.
    static readonly string Folder = Path.GetDirectoryName(typeof(Support).Assembly.Location);
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Folder, "..", "..", "..", "..", "stubs"));
    public static readonly string Program = Path.Combine(Folder, "Program.exe");
    public static string Posts { get { return Path.Combine(Stubs, ".state", "posts.log"); } }
    static string CatalogFile { get { return Path.Combine(Stubs, "www", "renrenor", "wot-drops-miner-updates", "main", "modpack-version.json"); } }
    public static string Installer { get { return Path.Combine(Stubs, "www", "renrenor", "wot-drops-miner-updates", "releases", "download", "modpack-0.0.46", "Renrenor-Modpack-Setup-2.4.1-0.0.46.exe"); } }
    public static string Data { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renrenor", "Modpack"); } }

    /// <summary>
    /// The update catalog served by the HTTPS stand-in; version 151 is not newer, so windows open
    /// without the update overlay. A null sha256 is the installer's own.
    /// </summary>
    public static void Catalog(int version, string sha256 = null)
    {
        File.WriteAllText(CatalogFile, "{\"version\":" + version + ",\"displayVersion\":\"0.0.46\",\"notes\":[\"Нова збірка\"],\"download\":\"https://t.me/renrenor/1600\"," +
            "\"file\":\"https://github.com/renrenor/wot-drops-miner-updates/releases/download/modpack-0.0.46/Renrenor-Modpack-Setup-2.4.1-0.0.46.exe\",\"sha256\":\"" + (sha256 ?? RemoteFiles.HashFile(Installer)) + "\"}");
    }

    public static string Temp()
    {
        string path = Path.Combine(Path.GetTempPath(), "modpack-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A fresh copy of the game stand-in; build replaces the supported "2.4.1.0" in version.xml.
    /// </summary>
    public static string Game(string build = "2.4.1.0")
    {
        string root = Path.Combine(Temp(), "World_of_Tanks_EU");
        Directory.CreateDirectory(root);
        foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "game"))) if (Path.GetFileName(file) != "started.log") File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(root, "version.xml"), File.ReadAllText(Path.Combine(root, "version.xml")).Replace("2.4.1.0", build));
        return root;
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    public static void Click(Control control)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
    }

    /// <summary>
    /// Posts a key message (WM_KEYDOWN 0x100, WM_CHAR 0x102) to the control through the message
    /// queue, as a key press arrives (Mono's XplatUI; SendKeys types nothing under Mono here).
    /// </summary>
    public static void Post(Control control, int message, int key)
    {
        Assembly forms = typeof(Control).Assembly;
        Type msg = forms.GetType("System.Windows.Forms.Msg");
        forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
            .Invoke(null, new object[] { control.Handle, Enum.ToObject(msg, message), (IntPtr)key, IntPtr.Zero });
    }

    public static Button Button(Control owner, string text)
    {
        return owner.Controls.OfType<Button>().First(button => button.Text.StartsWith(text));
    }

    /// <summary>
    /// Pumps the window's messages until the condition holds; false after the timeout.
    /// </summary>
    public static bool Until(Func<bool> condition, int seconds = 30)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public static string Texts(Control control)
    {
        return string.Join("\n", control.Controls.Cast<Control>().Select(child => child.Text + "\n" + Texts(child)));
    }

    public static Process Run(string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        return Process.Start(info);
    }

    public static int Wait(Process process, out string output, int seconds = 120)
    {
        string text = "";
        Thread reader = new Thread(() => text = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd());
        reader.Start();
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException("Program did not finish"); }
        reader.Join();
        output = text;
        return process.ExitCode;
    }
}

/// <summary>
/// Answers the modal dialogs that open while it lives: each open dialog is handed to the answer,
/// which returns the DialogResult to close it with; its texts are kept in Seen.
/// </summary>
sealed class Dialogs : IDisposable
{
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 };
    public readonly List<string> Seen = new List<string>();

    public Dialogs(Func<Form, DialogResult> answer)
    {
        timer.Tick += delegate
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible).ToArray())
            {
                Seen.Add(dialog.GetType().Name + ": " + dialog.Text + "\n" + Support.Texts(dialog));
                DialogResult result = answer(dialog);
                if (result != DialogResult.None) dialog.DialogResult = result;
            }
        };
        timer.Start();
    }

    public void Dispose() { timer.Dispose(); }
}
