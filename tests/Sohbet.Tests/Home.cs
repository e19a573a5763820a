/*
 * Gives each test its own temporary directory, which serves as both HOME and working directory,
 * with the chrome.exe from the stubs folder copied under .local/share/Google/Chrome/Application.
 * Run starts the built Sohbet.exe under mono with that environment and waits for it to exit. The
 * remaining helpers then read what the run left behind: the browser's argument file, the Mono
 * registry uninstall entry, and a full file listing. Dispose deletes the directory.
 */
using System.Diagnostics;
using System.Xml.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/* A fresh HOME, also the working directory, with the stand-in browser placed; runs the built Sohbet.exe in it as a user would. */
sealed class Home : IDisposable
{
    public static readonly string Root = FindRoot();
    /* Built beside this test assembly's configuration (bin/<configuration>/net10.0). */
    static readonly string Exe = Path.Combine(Root, "src", "bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!, "net48", "Sohbet.exe");
    /// <summary>
    /// A new directory is created for each instance, so no test sees another test's files.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("sohbet-").FullName;
    public string Install => Path.Combine(Dir, ".local", "share", "Sohbet");
    string BrowserFile => Path.Combine(Dir, "tarayici.txt");
    /// <summary>
    /// Mono's file-backed registry keeps CurrentUser keys under ~/.mono/registry, and HOME points
    /// here.
    /// </summary>
    string RegistryFile => Path.Combine(Dir, ".mono", "registry", "CurrentUser", "software",
        "microsoft", "windows", "currentversion", "uninstall", "sohbet", "values.xml");

    public Home()
    {
        string browser = Path.Combine(Dir, ".local", "share", "Google", "Chrome", "Application");
        Directory.CreateDirectory(browser);
        File.Copy(Path.Combine(Root, "stubs", "chrome.exe"), Path.Combine(browser, "chrome.exe"));
    }

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void WriteConfig(params string[] lines)
    {
        Directory.CreateDirectory(Install);
        File.WriteAllLines(Path.Combine(Install, "ayarlar.txt"), lines);
    }

    public ProcessStartInfo Start(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file, args) { WorkingDirectory = Dir };
        start.Environment["HOME"] = Dir;
        // Makes Mono ignore case and backslash differences when it resolves file paths.
        start.Environment["MONO_IOMAP"] = "all";
        // Puts the stubs folder first on PATH so its executables are found before real ones. The
        // separator is the Unix colon.
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
        // The keys are copied with ToList, because removing entries while enumerating the live
        // collection would throw.
        foreach (string name in start.Environment.Keys.ToList())
            if (name == "DISPLAY" || name.StartsWith("XDG_")) start.Environment.Remove(name);
        return start;
    }

    public int Run(params string[] args)
    {
        using Process sohbet = Process.Start(Start("mono", new[] { Exe }.Concat(args).ToArray()))!;
        Assert.True(sohbet.WaitForExit(60000), "Sohbet did not end");
        return sohbet.ExitCode;
    }

    /* The stand-in browser's arguments; it is not waited for, so its file may come a little later. */
    public string[] BrowserArgs()
    {
        // Polls for up to 50 × 100 ms = 5 s. If the file never appears, ReadAllLines throws and
        // the test fails.
        for (int i = 0; i < 50 && !File.Exists(BrowserFile); i++) Thread.Sleep(100);
        Thread.Sleep(100);
        return File.ReadAllLines(BrowserFile);
    }

    /// <summary>
    /// Returns null when the key file is absent, which lets the uninstall tests check that the key
    /// was removed.
    /// </summary>
    public Dictionary<string, string>? Registry() => !File.Exists(RegistryFile) ? null :
        XDocument.Load(RegistryFile).Root!.Elements("value")
            .ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);

    public string[] Entries() => Directory.GetFileSystemEntries(Dir, "*", SearchOption.AllDirectories);

    public void Dispose() => Directory.Delete(Dir, true);
}
