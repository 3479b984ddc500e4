/*
 * Tests the start-up version check against the local patch server. The first run downloads the
 * newest firmware, image and course files into patch4 and saves the server's info JSON as
 * fw_info4.json and db_info4.json. Later runs reuse that data folder and download nothing until
 * the server lists a newer image. When a listed file is missing on the server, the program shows
 * the network error, keeps the older file and still goes on to the device scan.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class VersionCheckTests
{
    [Fact]
    public void FirstRunDownloadsWhatIsNewer()
    {
        using var server = Server.Start();
        // The server's common.png is replaced with an empty file, yet the test expects a 64x64
        // icon on screen and a non-empty common.png saved under patch4.
        File.WriteAllBytes(Path.Combine(server.Folder, "7000i/icon/common.png"), new byte[0]);
        using var player = new Player(server.Port);
        player.WaitFor("| CHECKING VERSION NUMBER (");
        player.WaitFor("| Connect your device with a USB-C Cable", onScreen: true);
        Assert.Contains("icon 64x64", player.Screen);
        string patch = Path.Combine(player.Data, "patch4");
        // Only the newest firmware ends up in firmware_7000i, exactly one file.
        Assert.Equal(new[] { "7000i_1.0.1.fw" }, Directory.GetFiles(Path.Combine(patch, "firmware_7000i")).Select(Path.GetFileName));
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "7000i/db/course_1.0.1.db")), File.ReadAllBytes(Path.Combine(patch, "db/course_1.0.1.db")));
        Assert.False(File.Exists(Path.Combine(patch, "db/course_1.0.0.db")));
        Assert.NotEmpty(File.ReadAllBytes(Path.Combine(patch, "icon_common/common.png")));
        Assert.Equal(File.ReadAllText(Path.Combine(server.Folder, "7000i/info/fw_info.json")).Trim(), File.ReadAllText(Path.Combine(player.Data, "fw_info4.json")).Trim());
        Assert.Equal(File.ReadAllText(Path.Combine(server.Folder, "7000i/info/db_info.json")).Trim(), File.ReadAllText(Path.Combine(player.Data, "db_info4.json")).Trim());
        Assert.Equal(0, player.Quit("quit"));
    }

    [Fact]
    public void LaterRunsDownloadOnlyWhatRose()
    {
        using var server = Server.Start();
        string data;
        using (var first = new Player(server.Port))
        {
            first.WaitFor("| Connect your device with a USB-C Cable");
            Assert.Equal(0, first.Quit("quit"));
            data = first.Data;
        }
        using (var second = new Player(server.Port, data))
        {
            second.WaitFor("| Connect your device with a USB-C Cable");
            // Neither the zip name nor a WriteAllBytes line appears in the output, which shows
            // that a second run with unchanged server info downloads nothing.
            Assert.DoesNotContain("patch4.zip", second.Output);
            Assert.DoesNotContain("WriteAllBytes", second.Output);
            Assert.Equal(0, second.Quit("quit"));
        }
        string info = Path.Combine(server.Folder, "7000i/info/fw_info.json");
        // Raises the image entry in the server's fw_info.json to 1.0.2 by rewriting its file name
        // and then the version just before it. The replacement text must match the JSON's exact
        // indentation and line breaks, or nothing changes.
        File.WriteAllText(info, File.ReadAllText(info).Replace("7000i_1.0.1.img", "7000i_1.0.2.img").Replace("\"1.0.1\",\n      \"last_updated\": \"2026-11-20\",\n      \"file_name\": \"7000i_1.0.2.img\"", "\"1.0.2\",\n      \"last_updated\": \"2026-11-20\",\n      \"file_name\": \"7000i_1.0.2.img\""));
        File.WriteAllText(Path.Combine(server.Folder, "7000i/image/7000i_1.0.2.img"), "1.0.2\n");
        using (var third = new Player(server.Port, data))
        {
            third.WaitFor("| Connect your device with a USB-C Cable");
            // Exactly one file is written, the new image, and the next assertion checks its path.
            Assert.Single(Regex.Matches(third.Output, "WriteAllBytes: .*"));
            Assert.Contains("patch4/image_7000i/7000i_1.0.2.img", third.Output);
            Assert.Equal(0, third.Quit("quit"));
        }
    }

    [Fact]
    public void MissingFileShowsNoNetworkAndGoesOnToTheScan()
    {
        using var server = Server.Start();
        // Deleting the 1.0.1 image makes its download fail with HTTP 404.
        File.Delete(Path.Combine(server.Folder, "7000i/image/7000i_1.0.1.img"));
        using var device = new Device("--fw 1.0.1 --img 1.0.1 --db 1.0.1");
        using var player = new Player(server.Port);
        player.WaitFor("ZIP 다운로드 실패: HTTP/1.1 404");
        player.WaitFor("| Network not found / Please connect to the network and use it.");
        // After the failure, the 1.0.0 image is the only file kept in image_7000i.
        Assert.Equal(new[] { "7000i_1.0.0.img" }, Directory.GetFiles(Path.Combine(player.Data, "patch4/image_7000i")).Select(Path.GetFileName));
        // The latest version shown is 1.0.0, because the saved fw_info4.json still holds the old
        // info, as the check below confirms.
        player.WaitFor("| Firmware Ver 1.0.1 / latest version (1.0.0)");
        player.WaitFor("| Error : Check your network", onScreen: true);
        Assert.Contains("\"1.0.0\"", File.ReadAllText(Path.Combine(player.Data, "fw_info4.json")));
        Assert.Equal(0, player.Quit("quit"));
    }
}
