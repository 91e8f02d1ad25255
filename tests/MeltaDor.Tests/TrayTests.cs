/*
 * Drives the tray application through reflection, clicking its tray icon's context menu items by
 * index and checking the effects on a named mutex, dialog titles, icon visibility and files under
 * /tmp. xUnit builds a new class instance for each test, so each test gets its own tray context.
 * Effects that land in files are polled with WaitFor rather than checked once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class TrayTests
{
    static readonly Type Tray = Type.GetType("MeltaDor, MeltaDor");
    const string Service = "/tmp/Selmeto.service";

    /// <summary>
    /// The true argument lets a non-public parameterless constructor be used.
    /// </summary>
    readonly ApplicationContext tray = (ApplicationContext)Activator.CreateInstance(Tray, true);

    NotifyIcon Icon => (NotifyIcon)Tray.GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);

    void Click(int item) => Icon.ContextMenuStrip.Items[item].PerformClick();

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, then asserts once more so a timeout
    /// fails the test.
    /// </summary>
    static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    /// <summary>
    /// A missing or non-numeric file reads as 0, which these tests treat as stopped.
    /// </summary>
    static long Started()
    {
        try { return long.Parse(File.ReadAllText(Service)); } catch { return 0; }
    }

    [Fact]
    public void StartReturnsWhileAnotherInstanceHoldsTheMutex()
    {
        // Holding the named mutex here makes Main see another instance; it must return within five
        // seconds instead of running.
        using (new Mutex(true, "MeltaDorMutex"))
        {
            var main = new Thread(() => Tray.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            main.IsBackground = true;
            main.Start();
            Assert.True(main.Join(5000));
        }
    }

    [Fact]
    public void ExitEndsTheRun()
    {
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        int ticks = 0;
        // If clicking item 8 ends Application.Run, no second tick happens and ticks stays 1;
        // otherwise the second tick calls ExitThread and the assertion fails.
        timer.Tick += (s, e) => { if (++ticks == 1) Click(8); else tray.ExitThread(); };
        timer.Start();
        Application.Run(tray);
        timer.Dispose();
        Assert.Equal(1, ticks);
    }

    [Fact]
    public void StartStopAndRestartTheService()
    {
        File.Delete(Service);
        Click(0);
        WaitFor(() => Started() > 0);
        Click(1);
        WaitFor(() => Started() == 0);
        // Seeding "1" means the restart must write a larger value to pass.
        File.WriteAllText(Service, "1");
        Click(2);
        WaitFor(() => Started() > 1);
    }

    [Fact]
    public void OpenDashboardUsesTheConfiguredPortElse3000()
    {
        string dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/FantaCore";
        Directory.CreateDirectory(dir);
        File.WriteAllText(dir + "/fantacore.config.json", "{ \"port\": 8123 }");
        File.WriteAllText("/tmp/browser.log", "");
        Click(4);
        WaitFor(() => File.ReadAllText("/tmp/browser.log").Contains("http://127.0.0.1:8123"));
        File.Delete(dir + "/fantacore.config.json");
        Click(4);
        WaitFor(() => File.ReadAllText("/tmp/browser.log").Contains("http://127.0.0.1:3000"));
    }

    [Fact]
    public void UninstallAsksThenRunsTheUninstallerOrSaysItIsMissing()
    {
        string dir = Path.GetDirectoryName(Tray.Assembly.Location);
        File.Delete(dir + "/unins000.exe");
        File.WriteAllText("/tmp/unins000.log", "");
        // The first click is answered OK, then OK on the missing-uninstaller notice; the second is
        // cancelled; the third is confirmed.
        var answers = new[] { DialogResult.OK, DialogResult.OK, DialogResult.Cancel, DialogResult.OK };
        var seen = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // Each open form still without a result gets the next answer in order, which closes
            // it.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.DialogResult == DialogResult.None).ToList())
            {
                seen.Add(box.Text);
                box.DialogResult = answers[seen.Count - 1];
            }
        };
        timer.Start();
        Click(6);
        Assert.True(Icon.Visible);
        Click(6);
        Assert.True(Icon.Visible);
        File.Copy(Environment.GetEnvironmentVariable("PATH").Split(':')[0] + "/unins000.exe", dir + "/unins000.exe");
        Click(6);
        timer.Dispose();
        Assert.False(Icon.Visible);
        WaitFor(() => File.ReadAllText("/tmp/unins000.log").Contains(dir));
        Assert.Equal(new[] { "Uninstall Fantacore?", "Fantacore", "Uninstall Fantacore?", "Uninstall Fantacore?" }, seen);
    }
}
