/*
 * Installs, updates or removes a per-user desktop app from one executable, chosen by command-line
 * switches: /uninstall selects removal and /S suppresses every prompt and message box. Install
 * closes any running copy and clears the install folder except the WebView2 profile. It then
 * unpacks the embedded app.zip resource, copies itself in as the uninstaller, writes shortcuts and
 * a per-user uninstall registry entry, and checks for the WebView2 runtime. Uninstall removes the
 * shortcuts and registry entry and hands folder deletion to a delayed cmd.exe helper. The static
 * silent flag, set once in Main, is read by Ask, Tell and Install to decide whether to show any
 * UI.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// EltaZo — Windows installer.
//
// The app's files are stored inside the installer itself, so no network is
// needed to install.

internal static class Setup
{
    const string AppName = "EltaZo";
    const string Version = "3.0.0";
    const string ExeName = "EltaZo.exe";
    /// <summary>
    /// No .exe extension, as Process.GetProcessesByName expects a bare process name.
    /// </summary>
    const string ProcessName = "EltaZo";
    // App-bundled WebView2 profile, kept across updates (holds the sign-in).
    const string ProfileDir = "EltaZo.exe.WebView2";
    const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EltaZo";
    const string WebView2Id = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    const string WebView2Download = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Set only in Main; when true, Ask answers yes without asking and Tell shows nothing.
    /// </summary>
    static bool silent;
    /// <summary>
    /// Per-user location under local application data, matching the per-user shortcuts and the HKCU
    /// uninstall key.
    /// </summary>
    static string InstallDir
    {
        get
        {
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(lad, "Programs", AppName);
        }
    }

    /// <summary>
    /// Matches whole arguments ignoring case, so "/s" counts but "/Silent" does not.
    /// </summary>
    static bool HasArg(string[] args, string name)
    {
        foreach (string a in args) if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static bool Ask(string question)
    {
        if (silent) return true;
        return MessageBox.Show(question, AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    static void Tell(string text, MessageBoxIcon icon)
    {
        if (!silent) MessageBox.Show(text, AppName, MessageBoxButtons.OK, icon);
    }

    /// <summary>
    /// Exit codes: 0 after success or when the user declines, 1 when an exception escapes Install
    /// or Uninstall, 2 when a silent install finds no WebView2.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        silent = HasArg(args, "/S");
        bool uninstall = HasArg(args, "/uninstall");
        try
        {
            return uninstall ? Uninstall() : Install();
        }
        catch (Exception ex)
        {
            // Every escaping failure lands here; in silent mode the message is suppressed and only
            // the exit code reports it.
            Tell(AppName + (uninstall ? " could not be removed." : " could not be installed.")
                + "\n\n" + ex.Message, MessageBoxIcon.Error);
            return 1;
        }
    }

    static int Install()
    {
        string dir = InstallDir;
        // The main executable's presence only changes the prompt wording; the update and
        // first-install paths are otherwise the same.
        bool existing = File.Exists(Path.Combine(dir, ExeName));
        string prompt = existing
            ? "Update EltaZo to version " + Version + "?\n\nYou will stay signed in."
            : "Install EltaZo " + Version + " on this computer?\n\nThe app needs an internet connection.";
        if (!Ask(prompt)) return 0;

        Cursor.Current = Cursors.WaitCursor;
        // The running app must exit first, or its locked files would make the deletions below
        // fail.
        CloseRunningApp();

        // Replace the app's own files, but never the WebView2 profile: that
        // folder is the app's sign-in. Wiping it would sign learners out.
        Directory.CreateDirectory(dir);
        foreach (string sub in Directory.GetDirectories(dir))
        {
            if (string.Equals(Path.GetFileName(sub), ProfileDir, StringComparison.OrdinalIgnoreCase)) continue;
            DeleteWithRetry(sub, true);
        }
        // Top-level files go too, including an earlier Uninstall.exe; each delete gets retries in
        // case a just-closed process still holds a handle.
        foreach (string f in Directory.GetFiles(dir)) DeleteWithRetry(f, false);

        // Unpack the app files bundled in the installer.
        Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip");
        if (payload == null) throw new InvalidOperationException("The installer is damaged (app files missing). Please download it again.");
        using (payload)
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            // The trailing separator stops a sibling folder whose name merely begins with the
            // install folder's name from passing the prefix check.
            string root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(dir, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // Entries that resolve outside the install folder are skipped; for example
                // "../x.dll" resolves to dir's parent and is never written.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                // An empty Name marks a directory entry (FullName ends in '/'), so only the folder
                // is made; file entries get their parent folder first and overwrite any existing
                // file.
                if (e.Name.Length == 0) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target, true); }
            }
        }

        string exe = Path.Combine(dir, ExeName);

        // Keep a copy of the installer in the install folder to act as the uninstaller.
        string uninstallCopy = Path.Combine(dir, "Uninstall.exe");
        // Location is the running installer's own path; when run again with /uninstall, the copy
        // takes the removal branch in Main.
        File.Copy(Assembly.GetExecutingAssembly().Location, uninstallCopy, true);

        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            AppName + ".lnk"), exe, dir);
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            AppName + ".lnk"), exe, dir);

        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", AppName);
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", AppName);
            k.SetValue("DisplayIcon", exe + ",0");
            k.SetValue("InstallLocation", dir);
            k.SetValue("URLInfoAbout", "https://learning-app.example");
            k.SetValue("UninstallString", "\"" + uninstallCopy + "\" /uninstall");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The size is stored in kilobytes and leaves out the profile, e.g. 5,242,880 bytes
            // gives 5120.
            k.SetValue("EstimatedSize", (int)(DirectorySize(dir) / 1024), RegistryValueKind.DWord);
        }

        Cursor.Current = Cursors.Default;

        // The app shows its window through WebView2. Make sure it's here.
        if (!HasWebView2())
        {
            // A silent install reports the missing runtime only through exit code 2, with the
            // files, shortcuts and registry entry already in place.
            if (silent) return 2;
            Tell("EltaZo is installed, but this computer needs Microsoft Edge WebView2 to show it." +
                "\n\nMicrosoft's official download page will open now. Install WebView2, then open EltaZo from the Start menu.",
                MessageBoxIcon.Warning);
            Process.Start(WebView2Download);
            return 0;
        }

        // Launches only in interactive mode, with the install folder as the working directory.
        if (!silent)
        {
            var go = new ProcessStartInfo(exe);
            go.WorkingDirectory = dir;
            go.UseShellExecute = true;
            Process.Start(go);
        }
        return 0;
    }

    static int Uninstall()
    {
        if (!Ask("Remove EltaZo from this computer?")) return 0;
        CloseRunningApp();
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk"));
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"));
        // False makes a missing key no error; any other failure is ignored as well, so the folder
        // removal still runs.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }

        // This process is running from inside the folder it deletes, so hand the
        // removal to a helper that waits a moment before cleaning up.
        var helper = new ProcessStartInfo("cmd.exe",
            "/c timeout /t 4 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"");
        // The four-second timeout gives this process time to exit before rmdir removes the whole
        // folder, profile included.
        helper.CreateNoWindow = true;
        helper.UseShellExecute = false;
        // The temp folder as working directory keeps the helper itself from holding the folder it
        // removes.
        helper.WorkingDirectory = Path.GetTempPath();
        Process.Start(helper);
        // Returns right after starting the helper without waiting for it, so whether the folder
        // was removed is never checked.
        Tell("EltaZo was removed.", MessageBoxIcon.Information);
        return 0;
    }

    static void CloseRunningApp()
    {
        // Each match is asked to close its main window and given 3 s, then killed and given up to
        // 5 s more; errors for one process are ignored so the rest are still handled.
        foreach (Process p in Process.GetProcessesByName(ProcessName))
        {
            try
            {
                p.CloseMainWindow();
                if (!p.WaitForExit(3000)) { p.Kill(); p.WaitForExit(5000); }
            }
            catch { }
        }
        // This pause runs even when no process was found.
        Thread.Sleep(1500);
    }

    static void DeleteWithRetry(string path, bool directory)
    {
        // Makes up to 11 attempts, 500 ms apart (about 5 s in all), on IO and access errors; the
        // 11th such failure is rethrown, and other exception types propagate at once.
        for (int i = 0; ; i++)
        {
            try
            {
                if (directory) Directory.Delete(path, true); else File.Delete(path);
                return;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (i >= 10) throw;
                Thread.Sleep(500);
            }
        }
    }

    static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    static long DirectorySize(string dir)
    {
        long total = 0;
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            // A substring match, so any path containing the profile folder name anywhere is
            // excluded.
            if (f.IndexOf(ProfileDir, StringComparison.OrdinalIgnoreCase) >= 0) continue;
            total += new FileInfo(f).Length;
        }
        return total;
    }

    static bool HasWebView2()
    {
        // Checks the machine-wide Edge update client key under both the 32-bit and native registry
        // paths, then the per-user key; a key counts only when it has a "pv" value.
        string[] roots =
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + WebView2Id,
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2Id,
        };
        foreach (string r in roots)
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(r))
                if (k != null && k.GetValue("pv") != null) return true;
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\" + WebView2Id))
            if (k != null && k.GetValue("pv") != null) return true;
        return false;
    }

    static void CreateShortcut(string linkPath, string target, string workingDir)
    {
        // Late binding means no interop assembly is needed: WScript.Shell comes from an assembly
        // named WScript when one can be loaded, else from its ProgID.
        Type t = Type.GetType("WScript.Shell, WScript") ?? Type.GetTypeFromProgID("WScript.Shell");
        // The returned shortcut object is then driven through reflection on its runtime type.
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workingDir });
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { AppName });
        // Nothing is written to disk until Save, so the properties above must be set first.
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }
}
