using System.Diagnostics;
using System.Net.Sockets;

/* One class: both tests need the stand-in chat server on 127.0.0.1:443. */
public class LanRouteTests
{
    static string[] StartBesideServer(Home home, string certificateName)
    {
        home.WriteConfig("sunucu=sohbet.test", "canli=canli.sohbet.test", "yerel_ip=127.0.0.1");
        using Process server = Process.Start(home.Start(Path.Combine(Home.Root, "stubs", "sohbet-sunucu"), certificateName))!;
        try
        {
            // Allows up to 150 × 100 ms ≈ 15 s, and fails early if the server process has already
            // exited.
            for (int i = 0; !Listening(); i++)
            {
                Assert.True(i < 150 && !server.HasExited, "the stand-in server did not start");
                Thread.Sleep(100);
            }
            Assert.Equal(0, home.Run());
            return home.BrowserArgs();
        }
        finally
        {
            // The finally block stops the server even when an assert fails, which frees port 443
            // for the next test.
            Process.GetProcessById(server.Id).Kill();
            server.WaitForExit();
        }
    }

    static bool Listening()
    {
        // The connection is closed at once; only whether it succeeded matters.
        try { using var client = new TcpClient("127.0.0.1", 443); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void Start_MapsServerAndLiveToLanIp_WhenTheServerProvesItsIdentity()
    {
        using var home = new Home();
        Assert.Contains("--host-resolver-rules=MAP sohbet.test 127.0.0.1, MAP canli.sohbet.test 127.0.0.1",
            StartBesideServer(home, "sohbet.test"));
    }

    [Fact]
    public void Start_PassesNoMapping_WhenTheCertificateIsForAnotherName()
    {
        using var home = new Home();
        string[] args = StartBesideServer(home, "baska.test");
        Assert.Contains("--app=https://sohbet.test", args);
        Assert.DoesNotContain(args, a => a.StartsWith("--host-resolver-rules"));
    }
}
