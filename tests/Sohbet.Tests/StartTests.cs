public class StartTests
{
    [Fact]
    public void Start_InstallsAndOpensTheChatInAnAppWindow()
    {
        using var home = new Home();
        home.WriteConfig("# ayarlar", "sunucu=https://sohbet.test/", "canli=", "yerel_ip=127.0.0.1");

        Assert.Equal(0, home.Run());

        Assert.True(File.Exists(Path.Combine(home.Install, "Sohbet.exe")));
        var entry = home.Registry()!;
        Assert.Equal("Sohbet", entry["DisplayName"]);
        Assert.Equal("\"" + Path.Combine(home.Install, "Sohbet.exe") + "\" --kaldir", entry["UninstallString"]);
        string[] args = home.BrowserArgs();
        Assert.Contains("--app=https://sohbet.test", args);
        Assert.Contains("--user-data-dir=" + Path.Combine(home.Install, "profil"), args);
        Assert.DoesNotContain(args, a => a.StartsWith("--host-resolver-rules"));
    }
}
