/*
 * Installs, launches and uninstalls a per-user chat client that runs as a Chromium app window.
 * Main first loads the ayarlar.txt settings into the static server, live and lanIp fields. It then
 * either uninstalls, or copies the executable into the local application data folder, refreshes
 * the shortcuts and HKCU uninstall entry, and starts Edge or Chrome with a dedicated profile
 * directory. Browser processes are recognised by that profile path in their WMI command line, so a
 * second launch can bring the existing window forward and uninstall can kill them first. If a TLS
 * probe finds the server at the configured LAN address, the browser resolves both host names to
 * that address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Sohbet
{
    const string AppName = "Sohbet";
    const string AppVersion = "1.1.0";
    const string ExeName = "Sohbet.exe";
    const string RegistryPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Sohbet";
    const string DefaultServer = "chat-server.example";
    const string DefaultLive = "chat-server-live.example";
    const string DefaultLanIp = "192.168.1.11";
    const int LanTimeoutMs = 900;

    /// <summary>
    /// Mutable copies of the defaults that LoadConfig may overwrite. Launch and LanIdentityOk read
    /// them later, so LoadConfig has to run before either.
    /// </summary>
    static string server = DefaultServer;
    static string live = DefaultLive;
    static string lanIp = DefaultLanIp;

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // The config file lives in the install folder, so on a first run from elsewhere
            // nothing is found and the defaults stand. WriteConfigIfMissing creates the file
            // later, and edits to it take effect on the next start.
            LoadConfig();
            if (HasArg(args, "--kaldir") || HasArg(args, "/kaldir"))
            {
                // The silent flag is checked separately, so either uninstall spelling can be
                // combined with it, as in the registered QuietUninstallString.
                Uninstall(HasArg(args, "--sessiz"));
                return;
            }
            // Any exception from installing or launching lands in the catch below and is shown as
            // a warning box. One example is the IOException CopySelf throws after its retries.
            EnsureInstalled();
            Launch();
        }
        catch (Exception ex)
        {
            Show("Sohbet calistirilamadi.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Matches whole arguments only, ignoring case: "--KALDIR" matches, "--kaldir=1" does not. A
    /// null array yields false.
    /// </summary>
    static bool HasArg(string[] args, string needle)
    {
        if (args == null) return false;
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    static string InstallDir()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppName);
    }

    /* Kisayollari her acilista yeniler; yurutulen dosya kurulum dizininde degilse kendini oraya kopyalar ve kayit girdisi olusturur. */
    static void EnsureInstalled()
    {
        string self = Application.ExecutablePath;
        string dir = InstallDir();
        string target = Path.Combine(dir, ExeName);

        Directory.CreateDirectory(dir);
        WriteConfigIfMissing(dir);
        CreateShortcuts(dir, target);

        // When already running from the install folder, the copy and the registry entry are
        // skipped. Those two steps therefore happen only when the program is started from
        // somewhere else, while shortcuts are refreshed on every start.
        if (SamePath(self, target)) return;

        CopySelf(self, target);
        WriteRegistry(target, dir);
    }

    /// <summary>
    /// GetFullPath resolves relative segments before a case-insensitive compare. Any exception
    /// counts as different paths, which leads to a copy attempt.
    /// </summary>
    static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /* Yuklemeci aciksa kilitli olabilir; birkac kez deneyip anlasilir hata verir. */
    static void CopySelf(string self, string target)
    {
        // Up to 8 tries with a 350 ms pause after each failure, about 2.8 s in all. The last
        // exception becomes the inner exception of the IOException thrown below.
        Exception last = null;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                File.Copy(self, target, true);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                Thread.Sleep(350);
            }
        }
        throw new IOException(
            "Program dosyasi yazilamadi: " + target
            + "\n\nSohbet penceresi aciksa kapatin ve tekrar deneyin.",
            last);
    }

    static void CreateShortcuts(string dir, string target)
    {
        string desktop = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "Sohbet.lnk");
        string startMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", "Sohbet.lnk");

        WriteShortcut(desktop, target, dir);
        WriteShortcut(startMenu, target, dir);
    }

    /* Kisayolu WScript.Shell COM nesnesi ile olusturur (projeye assembly referansi gerekmez). */
    static void WriteShortcut(string lnkPath, string target, string workingDir)
    {
        try
        {
            // The Start Menu Programs folder may not exist yet, so the shortcut's parent folder is
            // created first.
            string folder = Path.GetDirectoryName(lnkPath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            // The shell object is bound late by ProgID. If it is not registered the method quietly
            // returns, and the outer catch means a shortcut failure never stops installation.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            object shell = Activator.CreateInstance(shellType);
            object link = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell,
                new object[] { lnkPath });
            if (link == null) return;

            Type t = link.GetType();
            t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty,
                null, link, new object[] { target });
            t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty,
                null, link, new object[] { workingDir });
            // The ",0" suffix selects the first icon resource inside the executable.
            t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty,
                null, link, new object[] { target + ",0" });
            t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty,
                null, link, new object[] {
                    "Sohbet - grup sohbeti, sesli ve goruntulu gorusme" });
            t.InvokeMember("Save",
                System.Reflection.BindingFlags.InvokeMethod, null, link, null);

            Marshal.ReleaseComObject(link);
            Marshal.ReleaseComObject(shell);
        }
        catch { }
    }

    /* Windows Uygulamalar ve Ozellikler listesine kurulum HKCU altinda kaydedilir. */
    static void WriteRegistry(string target, string dir)
    {
        try
        {
            // CreateSubKey opens the key if it already exists, so each call rewrites every value.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (key == null) return;
                long sizeKb = 0;
                // Integer division truncates the size: 2,600,000 bytes gives 2539 KB. If the file
                // can't be read, the size stays 0.
                try { sizeKb = new FileInfo(target).Length / 1024; } catch { }

                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", AppVersion);
                key.SetValue("Publisher", AppName);
                key.SetValue("DisplayIcon", target);
                key.SetValue("InstallLocation", dir);
                // The path is quoted so spaces in the user's profile path survive. The --kaldir
                // argument routes back through Main into Uninstall.
                key.SetValue("UninstallString", "\"" + target + "\" --kaldir");
                key.SetValue("QuietUninstallString", "\"" + target + "\" --kaldir --sessiz");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("EstimatedSize", (int)sizeKb, RegistryValueKind.DWord);
            }
        }
        catch { }
    }

    /* Masaustu kisayolunun hemen silindigini gosterir; dosyalar arkadan temizlenir. */
    static void Uninstall(bool silent)
    {
        string dir = InstallDir();
        // Uses the presence of the executable in the install folder as the test for being
        // installed.
        if (!File.Exists(Path.Combine(dir, ExeName)))
        {
            if (!silent)
                Show("Sohbet bu bilgisayarda kurulu gorunmuyor.");
            return;
        }

        if (!silent)
        {
            DialogResult answer = MessageBox.Show(
                "Sohbet bu bilgisayardan kaldirilsin mi?\n\n" +
                "Masaustu kisayolu ve oturum bilgileri de silinir.",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
        }

        // Browser processes using the profile are killed first so the profile files are no longer
        // held open when the folder is deleted.
        CloseAppWindows(Path.Combine(dir, "profil"));
        DeleteShortcuts();
        // Passing false means a missing key does not throw.
        try { Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false); } catch { }

        /* Yurutulen dosya silinemez; bu yuzden gecikmeli cmd siler. */
        string cmd = "rmdir /s /q \"" + dir + "\"";
        // Each "ping -n 3" waits roughly two seconds, and rmdir is repeated three times. A later
        // try can still succeed if the folder was in use during an earlier one, for example while
        // this uninstaller is still showing its final message.
        StartDetached("cmd.exe",
            "/c ping -n 3 127.0.0.1 >nul & " + cmd + " & ping -n 3 127.0.0.1 >nul & " + cmd + " & ping -n 3 127.0.0.1 >nul & " + cmd);

        if (!silent)
            MessageBox.Show("Sohbet bilgisayardan kaldirildi.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The 1500 ms pause only happens when something was killed. It gives those processes time to
    /// exit before the folder is deleted.
    /// </summary>
    static void CloseAppWindows(string profile)
    {
        try
        {
            List<int> pids = FindRunningAppPids(profile);
            for (int i = 0; i < pids.Count; i++)
            {
                try { Process.GetProcessById(pids[i]).Kill(); } catch { }
            }
            if (pids.Count > 0) Thread.Sleep(1500);
        }
        catch { }
    }

    static void DeleteShortcuts()
    {
        string[] paths = new string[] {
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Sohbet.lnk"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs", "Sohbet.lnk")
        };
        for (int i = 0; i < paths.Length; i++)
        {
            try
            {
                if (File.Exists(paths[i])) File.Delete(paths[i]);
            }
            catch { }
        }
    }

    /// <summary>
    /// No shell and no window are used, and the caller does not wait, so the started command keeps
    /// running after this process exits.
    /// </summary>
    static void StartDetached(string file, string arguments)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = file,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    /// <summary>
    /// Lines are key=value. Blank lines and lines starting with '#' are skipped, as are lines with
    /// no '=' or with '=' first. Keys are trimmed and lowercased, so "Sunucu = x" works. Empty
    /// values keep the default, unknown keys are ignored, and a repeated key takes its last value.
    /// Any read error leaves the defaults in place.
    /// </summary>
    static void LoadConfig()
    {
        try
        {
            string path = Path.Combine(InstallDir(), "ayarlar.txt");
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string l = line.Trim();
                if (l.Length == 0 || l[0] == '#') continue;
                int eq = l.IndexOf('=');
                if (eq <= 0) continue;
                string key = l.Substring(0, eq).Trim().ToLowerInvariant();
                string value = l.Substring(eq + 1).Trim();
                if (value.Length == 0) continue;
                if (key == "sunucu") server = StripScheme(value);
                else if (key == "canli") live = StripScheme(value);
                else if (key == "yerel_ip") lanIp = value;
            }
        }
        catch { }
    }

    static string StripScheme(string value)
    {
        string v = value.Trim();
        if (v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            v = v.Substring(8);
        else if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            v = v.Substring(7);
        if (v.EndsWith("/")) v = v.Substring(0, v.Length - 1);
        return v;
    }

    /// <summary>
    /// An existing file is never overwritten, so user edits survive later starts. The file is
    /// written as UTF-8 without a byte order mark.
    /// </summary>
    static void WriteConfigIfMissing(string dir)
    {
        try
        {
            string path = Path.Combine(dir, "ayarlar.txt");
            if (File.Exists(path)) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Sohbet istemci ayarlari");
            sb.AppendLine("# Baska bir sunucuya baglanmak icin asagidaki adresleri degistirin.");
            sb.AppendLine("# Degisiklikler uygulamanin bir sonraki acilisinda gecerli olur.");
            sb.AppendLine();
            sb.AppendLine("# Sohbet sunucusunun adresi");
            sb.AppendLine("sunucu=" + DefaultServer);
            sb.AppendLine();
            sb.AppendLine("# Sesli/goruntulu gorusme sunucusunun adresi");
            sb.AppendLine("canli=" + DefaultLive);
            sb.AppendLine();
            sb.AppendLine("# Sunucunun ev agindaki (yerel) IP adresi.");
            sb.AppendLine("# Ev disindaysaniz bu ayar kullanilmaz.");
            sb.AppendLine("yerel_ip=" + DefaultLanIp);
            File.WriteAllText(path, sb.ToString(),
                new UTF8Encoding(false));
        }
        catch { }
    }

    /* Profil dizini zaten kullanimdaysa (ilk acilisi hala suruyor) ayni pencere one gelir. */
    static void Launch()
    {
        // FindBrowser returns null when none of its fixed locations exists, and nothing is started
        // in that case.
        string browser = FindBrowser();
        if (browser == null)
        {
            Show("Microsoft Edge veya Google Chrome bulunamadi.\n\n" +
                 "Sohbet bu tarayicilardan birini kullanir. Lutfen Microsoft Edge'i geri yukleyin.");
            return;
        }

        string dir = InstallDir();
        string profile = Path.Combine(dir, "profil");
        Directory.CreateDirectory(profile);

        // If matching processes exist but none owns a visible titled window, the code falls
        // through and starts the browser again with the same profile.
        List<int> running = FindRunningAppPids(profile);
        if (running.Count > 0)
        {
            IntPtr existing = FindWindowForPids(running);
            if (existing != IntPtr.Zero)
            {
                ShowWindow(existing, SW_RESTORE);
                SetForegroundWindow(existing);
                return;
            }
        }

        // The probe runs on every launch. The connect wait alone can take up to 900 ms per
        // attempt, so an unreachable LAN address adds about 1.8 s.
        bool lanOk = IsOurServerOnLan();

        StringBuilder args = new StringBuilder();
        args.Append("--app=https://").Append(server).Append(' ');
        args.Append("--user-data-dir=\"").Append(profile).Append("\" ");
        args.Append("--no-first-run ");
        args.Append("--no-default-browser-check ");
        args.Append("--test-type ");
        args.Append("--window-size=1180,820 ");
        if (lanOk)
        {
            args.Append("--host-resolver-rules=\"MAP ").Append(server).Append(' ').Append(lanIp);
            args.Append(", MAP ").Append(live).Append(' ').Append(lanIp).Append("\" ");
        }

        // Trim drops the trailing space left by the last appended argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = browser,
            Arguments = args.ToString().Trim(),
            UseShellExecute = false,
            WorkingDirectory = dir
        });
    }

    /// <summary>
    /// Edge is tried before Chrome, and the first existing path wins.
    /// </summary>
    static string FindBrowser()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string[] candidates = new string[] {
            Path.Combine(pfx86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf,    @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf,    @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pfx86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
        };

        for (int i = 0; i < candidates.Length; i++)
        {
            if (File.Exists(candidates[i])) return candidates[i];
        }
        return null;
    }

    static bool IsOurServerOnLan()
    {
        // The first attempt allows TLS 1.3 or 1.2. If that handshake fails for any reason, the
        // second attempt offers TLS 1.2 alone.
        SslProtocols[] attempts = new SslProtocols[] {
            SslProtocols.Tls12 | SslProtocols.Tls13,
            SslProtocols.Tls12
        };
        for (int i = 0; i < attempts.Length; i++)
        {
            if (LanIdentityOk(lanIp, attempts[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// Connects to port 443 on the LAN address and authenticates under the public server name, not
    /// the IP. The callback accepts only certificates with no policy errors. The certificate
    /// subject must also contain the server name, compared ignoring case. Every failure returns
    /// false, and finally closes the client on every path.
    /// </summary>
    static bool LanIdentityOk(string ip, SslProtocols protocols)
    {
        TcpClient client = null;
        try
        {
            client = new TcpClient();
            IAsyncResult connect = client.BeginConnect(ip, 443, null, null);
            // A false result from WaitOne means the 900 ms wait expired. EndConnect throws on a
            // refused connection, which the catch turns into false.
            if (!connect.AsyncWaitHandle.WaitOne(LanTimeoutMs, false)) return false;
            client.EndConnect(connect);

            using (SslStream ssl = new SslStream(client.GetStream(), false,
                       delegate(object s, X509Certificate cert, X509Chain chain,
                                SslPolicyErrors errors) { return errors == SslPolicyErrors.None; }))
            {
                ssl.AuthenticateAsClient(server, null, protocols, false);
                X509Certificate cert = ssl.RemoteCertificate;
                if (cert == null) return false;
                string subject = cert.Subject;
                return subject != null &&
                       subject.IndexOf(server, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        catch { return false; }
        finally { if (client != null) client.Close(); }
    }

    /// <summary>
    /// Searches the Edge and Chrome processes reported by WMI for ones whose command line contains
    /// the profile path, ignoring case. Entries without a command line are skipped. If the WMI
    /// query fails, an empty list is returned, so Launch starts a new window and uninstall kills
    /// nothing.
    /// </summary>
    static List<int> FindRunningAppPids(string profile)
    {
        List<int> pids = new List<int>();
        try
        {
            string query = "SELECT ProcessId, CommandLine FROM Win32_Process " +
                "WHERE Name='msedge.exe' OR Name='chrome.exe'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    object cmd = obj["CommandLine"];
                    if (cmd == null) continue;
                    if (cmd.ToString().IndexOf(profile, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    pids.Add(Convert.ToInt32(obj["ProcessId"]));
                }
            }
        }
        catch { }
        return pids;
    }

    /// <summary>
    /// Walks the top-level windows and picks the first one that is visible, has a non-empty title
    /// and belongs to a listed process. Returning false stops the enumeration. IntPtr.Zero is
    /// returned when no window matches.
    /// </summary>
    static IntPtr FindWindowForPids(List<int> pids)
    {
        IntPtr found = IntPtr.Zero;
        EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
        {
            uint windowPid;
            GetWindowThreadProcessId(hWnd, out windowPid);
            if ((int)windowPid >= 0 && pids.Contains((int)windowPid) &&
                IsWindowVisible(hWnd) && GetWindowTextLength(hWnd) > 0)
            {
                found = hWnd;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Restores a minimized window before SetForegroundWindow brings it forward.
    /// </summary>
    const int SW_RESTORE = 9;

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Used for every error and notice outside the uninstall confirmation, always with the warning
    /// icon.
    /// </summary>
    static void Show(string message)
    {
        MessageBox.Show(message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
