using System.IO;
using Xunit;

public class DeviceTests
{
    /// <summary>
    /// The three header lines shown when every part on the device matches the server's 1.0.1; tests
    /// compare whole screens against it or prepend it to the closing message to wait for the final
    /// screen.
    /// </summary>
    static readonly string Latest = "| PRIVEDEX Tool For PRIVEDEX 7000i (VER 1.0.0)   [window 764x538, small image]\n"
        + "| Firmware Ver 1.0.1 / latest version (1.0.1)\n| IMG Ver 1.0.1 / latest version (1.0.1)\n| Course DB 1.0.1 / latest version (1.0.1)\n";

    [Fact]
    public void DetectsADeviceOnTheLatestVersion()
    {
        using var server = Server.Start();
        using var device = new Device("--fw 1.0.1 --img 1.0.1 --db 1.0.1");
        using var player = new Player(server.Port);
        player.WaitFor("| Your device is on the latest version.", onScreen: true);
        Assert.Equal(Latest + "| Your device is on the latest version.\n| progress 0%   icon 96x96\n| buttons: ReUpdate Finish Maximize", player.Screen);
        Assert.Equal(0, player.Quit("finish"));
    }

    [Fact]
    public void UpdateSendsOnlyWhatIsOutOfDate()
    {
        using var server = Server.Start();
        // Only the firmware version is given, and the test expects the image and course database
        // to show 1.0.0, so the update must send those two parts and skip the firmware.
        using var device = new Device("--fw 1.0.1");
        using var player = new Player(server.Port);
        player.WaitFor("| IMG Ver 1.0.0 / Update required (1.0.1) ");
        player.WaitFor("| Update required", onScreen: true);
        Assert.Contains("buttons: Update Maximize", player.Screen);
        player.Send("update");
        player.WaitFor("| Course DB Updating (");
        player.WaitFor("| IMG Updating (");
        // Allows 40 s instead of the default 30 s, because two files are sent before the final
        // screen appears.
        player.WaitFor(Latest + "| Update completed. You may now safely unplug your device", 40);
        // The device output must end with the db transfer followed by the img transfer, each
        // followed by one line, and must contain no fw transfer.
        Assert.Matches("receiving db\n.*\nreceiving img\n.*\n$", device.Output);
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "7000i/db/course_1.0.1.db")), File.ReadAllBytes(Path.Combine(device.Store, "course_1.0.1.db")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "7000i/image/7000i_1.0.1.img")), File.ReadAllBytes(Path.Combine(device.Store, "7000i_1.0.1.img")));
        Assert.Equal(0, player.Quit("quit"));
    }

    [Fact]
    public void ReUpdateSendsAllThreeParts()
    {
        using var server = Server.Start();
        using var device = new Device("--fw 1.0.1 --img 1.0.1 --db 1.0.1");
        using var player = new Player(server.Port);
        player.WaitFor("| Your device is on the latest version.");
        player.Send("reupdate");
        player.WaitFor("| Firmware Updating (");
        player.WaitFor(Latest + "| Update completed. You may now safely unplug your device", 40);
        Assert.Matches("receiving db\n.*\nreceiving img\n.*\nreceiving fw\n.*\n$", device.Output);
        Assert.Equal(3, Directory.GetFiles(device.Store).Length);
        Assert.Equal(0, player.Quit("quit"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StopOrALostDeviceEndsTheTransferWithAnError(bool unplug)
    {
        using var server = Server.Start();
        using var device = new Device("--ack-delay 0.5");
        using var player = new Player(server.Port);
        player.WaitFor("| Update required");
        player.Send("update");
        player.WaitFor("| Course DB Updating (35.2%)");
        if (unplug)
        {
            device.Unplug();
        }
        else
        {
            player.Send("stop");
        }
        player.WaitFor("| Update Error / Try Again", 20, onScreen: true);
        Assert.Contains("buttons: FinishCenter Maximize", player.Screen);
        // ls -l shows the target of each file descriptor, so a pseudo-terminal that is still open
        // would appear as a /dev/pts/ entry.
        Assert.DoesNotContain("/dev/pts/", player.OpenFiles());
        // Asserting equality with unplug checks both directions: "[Error] False" appears in the
        // output after an unplug and does not appear after a stop.
        Assert.Equal(unplug, player.Output.Contains("[Error] False"));
        Assert.False(Directory.Exists(device.Store));
        Assert.Equal(0, player.Quit("finish"));
    }

    [Fact]
    public void UnplugAndPlugInAgain()
    {
        using var server = Server.Start();
        using var player = new Player(server.Port);
        using (var device = new Device("--fw 1.0.1 --img 1.0.1 --db 1.0.1"))
        {
            player.WaitFor("| Your device is on the latest version.");
        }
        player.WaitFor("| Connect your device with a USB-C Cable", onScreen: true);
        Assert.Contains("| Firmware Ver -\n", player.Screen);
        using var again = new Device("--fw 1.0.1 --img 1.0.1 --db 1.0.1");
        player.WaitFor("| Your device is on the latest version.", onScreen: true);
        Assert.Equal(0, player.Quit("quit"));
    }

    [Fact]
    public void AnUnknownDeviceIsPassedOver()
    {
        using var server = Server.Start();
        using var device = new Device("'ACME GADGET 9000 SERIAL CONSOLE'");
        using var player = new Player(server.Port);
        player.WaitFor("Response: [ACME GADGET 9000");
        // Maximize switches the layout: the header changes from the small window title to PRIVEDEX
        // UPDATE TOOL, and the only button left besides the actions is Small.
        player.Send("maximize");
        player.WaitFor("buttons: Small", onScreen: true);
        Assert.StartsWith("| PRIVEDEX UPDATE TOOL (VER 1.0.0)", player.Screen);
        Assert.Contains("| Firmware Ver -\n| IMG Ver -\n| Course Ver -\n| Connect your device with a USB-C Cable", player.Screen);
        Assert.Equal(0, player.Quit("quit"));
    }
}
