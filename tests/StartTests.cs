using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartsWithoutNetworkInstallsTheBundleAndQuits()
    {
        // Fails early unless /dev/ttyS0 is absent or has a mount over it, so the program's port
        // scan cannot open the real console port.
        Assert.True(!File.Exists("/dev/ttyS0") || File.ReadAllText("/proc/self/mountinfo").Contains(" /dev/ttyS0 "), "the console port is not masked");
        // Nothing listens on a freshly freed port, so the program finds no network.
        using var player = new Player(Child.FreePort());
        player.WaitFor("| Version Checking...");
        player.WaitFor("| Network not found / Please connect to the network and use it.", onScreen: true);
        Assert.Equal(string.Join("\n",
            "| PRIVEDEX UPDATE TOOL (VER 1.0.0)   [window 764x538, small image]",
            "| Firmware Ver -",
            "| IMG Ver -",
            "| Course Ver -",
            "| Network not found / Please connect to the network and use it.",
            "| progress 0%   icon 64x64",
            "| buttons: DisUpdate Maximize"), player.Screen);
        // Even without a network, the first run installs the bundled 1.0.0 files into the data
        // folder.
        Assert.True(File.Exists(Path.Combine(player.Data, "patch4/firmware_7000i/7000i_1.0.0.fw")));
        Assert.Contains("\"1.0.0\"", File.ReadAllText(Path.Combine(player.Data, "db_info4.json")));

        player.Send("update");
        // A command for a button that is not shown is refused, not run.
        player.WaitFor("> update: that button is not showing");
        Assert.Equal(0, player.Quit("quit"));
        Assert.Contains("[Log] OnApplicationQuit", player.Output);
        // The log also goes to Player_Data/log.txt beside Player.exe.
        Assert.Contains("[Log] OnApplicationQuit", File.ReadAllText(Path.Combine(Player.Folder, "Player_Data/log.txt")));
    }

    [Theory]
    [InlineData("esc")]
    [InlineData("close")]
    public void QuitsByKeyAndTitleBar(string command)
    {
        using var player = new Player(Child.FreePort());
        player.WaitFor("| Network not found");
        Assert.Equal(0, player.Quit(command));
        Assert.Contains("[Log] OnApplicationQuit", player.Output);
    }

    [Fact]
    public void TitleBarReachesTheWindowPlugins()
    {
        using var player = new Player(Child.FreePort());
        player.WaitFor("buttons: DisUpdate Maximize");
        // Restore shows only while maximized, so here it is refused.
        player.Send("restore");
        player.WaitFor("> restore: that button is not showing");
        player.Send("toggle");
        player.WaitFor("[izzo] maximize window");
        player.WaitFor("buttons: DisUpdate Small", onScreen: true);
        player.Send("toggle");
        player.WaitFor("[izzo] restore window");
        player.WaitFor("buttons: DisUpdate Maximize", onScreen: true);
        player.Send("maximize");
        player.WaitFor("buttons: DisUpdate Small", onScreen: true);
        player.Send("minimize");
        player.WaitFor("[izzo] minimize window");
        player.Send("drag");
        player.WaitFor("[privedex] start window drag");
        Assert.Equal(0, player.Quit("quit"));
    }
}
