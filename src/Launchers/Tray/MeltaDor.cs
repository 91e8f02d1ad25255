/*
 * A Windows tray app that starts, stops or restarts the Selmeto service through elevated net.exe
 * or cmd.exe, opens a local web dashboard and can launch an uninstaller. Main lets only one
 * instance run, then runs this context, whose constructor builds the icon and its menu. Each menu
 * item calls one static or instance action. A declined UAC prompt surfaces as Win32Exception and
 * is ignored. Uninstall and Dispose share the trayIcon field.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

class MeltaDor : ApplicationContext
{
    private const string ServiceName = "Selmeto";
    private readonly NotifyIcon trayIcon;

    public MeltaDor()
    {
        string exePath = Assembly.GetExecutingAssembly().Location;
        // Falls back to the generic application icon when none can be extracted.
        Icon icon = Icon.ExtractAssociatedIcon(exePath) ?? SystemIcons.Application;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Start Server",   null, (s, e) => ServiceAction("start"));
        menu.Items.Add("Stop Server",    null, (s, e) => ServiceAction("stop"));
        menu.Items.Add("Restart Server", null, (s, e) => RestartService());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Dashboard", null, (s, e) => OpenDashboard());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Uninstall Fantacore…", null, (s, e) => Uninstall());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (s, e) => Application.Exit());

        trayIcon = new NotifyIcon
        {
            Icon = icon,
            Text = "Fantacore",
            ContextMenuStrip = menu,
            Visible = true
        };
    }

    static void ServiceAction(string action)
    {
        try
        {
            // The runas verb with shell execute asks for UAC elevation, which net start/stop
            // needs; "stop" becomes "net.exe stop Selmeto".
            Process.Start(new ProcessStartInfo("net.exe", action + " " + ServiceName)
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
        catch (System.ComponentModel.Win32Exception) { } // elevation declined
    }

    static void RestartService()
    {
        // stop, wait 2 sec, start
        try
        {
            // One elevated cmd runs all three steps, so there is only one prompt; the & separators
            // run net start even if net stop fails.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c net stop " + ServiceName + " & timeout /t 2 /nobreak >nul & net start " + ServiceName)
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
        catch (System.ComponentModel.Win32Exception) { } // elevation declined
    }

    static void OpenDashboard()
    {
        // This port stays in use when the config is missing, unreadable, has no port key, or holds
        // a number too large for int.Parse.
        int port = 3000;
        try
        {
            string cfg = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "FantaCore", "fantacore.config.json");
            if (File.Exists(cfg))
            {
                // Matches a text like "port": 8080, so port becomes 8080.
                var m = Regex.Match(File.ReadAllText(cfg), @"""port""\s*:\s*(\d+)");
                if (m.Success) port = int.Parse(m.Groups[1].Value);
            }
        }
        catch { }
        try
        {
            // Shell execute opens the URL in the default browser; if that throws Win32Exception,
            // xdg-open is tried.
            Process.Start(new ProcessStartInfo("http://127.0.0.1:" + port) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Process.Start("xdg-open", "http://127.0.0.1:" + port);
        }
    }

    void Uninstall()
    {
        DialogResult r = MessageBox.Show(
            "This will stop the server and remove all application files.\n\nYour data will NOT be deleted.",
            "Uninstall Fantacore?",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        // Cancel, or closing the dialog, leaves everything unchanged.
        if (r != DialogResult.OK) return;

        // Inno Setup uninstaller next to the tray
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        string unins = Path.Combine(dir, "unins000.exe");
        if (!File.Exists(unins))
        {
            MessageBox.Show("Uninstaller not found.", "Fantacore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The icon is hidden while the uninstaller starts and shown again if launching it fails.
        trayIcon.Visible = false;
        try
        {
            Process.Start(new ProcessStartInfo(unins) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) // elevation declined
        {
            trayIcon.Visible = true;
            return;
        }
        // Exits only after the uninstaller has started.
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the NotifyIcon removes it from the tray.
        if (disposing && trayIcon != null) trayIcon.Dispose();
        base.Dispose(disposing);
    }

    [STAThread]
    static void Main()
    {
        bool created;
        // When created is false, another process already holds this named mutex, so this instance
        // returns at once; the using block keeps the mutex for the whole run.
        using (var mutex = new System.Threading.Mutex(true, "MeltaDorMutex", out created))
        {
            if (!created) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var tray = new MeltaDor()) Application.Run(tray);
        }
    }
}
