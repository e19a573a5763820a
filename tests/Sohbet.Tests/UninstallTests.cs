/// <summary>
/// One test installs, plants a Desktop shortcut, and then checks that --kaldir --sessiz removes the
/// entry, the shortcut and the folder, polling up to 10 s for the folder. The other compares full
/// listings to prove that uninstalling an empty home creates nothing.
/// </summary>
public class UninstallTests
{
    [Fact]
    public void Uninstall_RemovesEntryShortcutAndInstallFolder()
    {
        using var home = new Home();
        home.WriteConfig("yerel_ip=127.0.0.1");
        Assert.Equal(0, home.Run());
        string shortcut = Path.Combine(home.Dir, "Desktop", "Sohbet.lnk");
        File.WriteAllText(shortcut, "");

        Assert.Equal(0, home.Run("--kaldir", "--sessiz"));

        Assert.Null(home.Registry());
        Assert.False(File.Exists(shortcut));
        for (int i = 0; i < 100 && Directory.Exists(home.Install); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(home.Install));
    }

    [Fact]
    public void Uninstall_WhereNothingIsInstalled_StartsAndCreatesNothing()
    {
        using var home = new Home();
        string[] before = home.Entries();

        Assert.Equal(0, home.Run("--kaldir", "--sessiz"));

        Thread.Sleep(1000);
        Assert.Equal(before, home.Entries());
    }
}
