// Runs the program as a user does (mono Player.exe) with the patch server and device stand-ins, and reads
// the screen it prints. The test command runs inside stubs/device/run, and so does every process started here.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base class for the three helper processes. Each one is started with all three standard streams
/// redirected, and stdout and stderr are merged into one buffer that tests search by text. Dispose
/// kills the process if it is still running.
/// </summary>
abstract class Child : IDisposable
{
    /// <summary>
    /// Four levels above the folder of the test assembly. For example, from tests/bin/Debug/net48
    /// it climbs to the folder that holds tests, stubs and Player.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Child).Assembly.CodeBase).LocalPath), "../../../.."));
    protected readonly Process process;
    readonly StringBuilder output = new();

    protected Child(string file, string arguments, Action<ProcessStartInfo> setup = null)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        setup?.Invoke(start);
        process = Process.Start(start);
        // The handlers run on background threads, sometimes both at once, so they lock the shared
        // buffer. The null Data sent at end of stream adds only a newline.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    // Waits until what the process printed, from the start or from its last screen, holds the text.
    public void WaitFor(string text, int seconds = 30, bool onScreen = false)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
        {
            if ((onScreen ? Screen : Output).Contains(text))
            {
                return;
            }
        }
        Assert.Fail($"'{text}' did not show in {seconds} s. Output:\n{Output}");
    }

    public string Screen
    {
        get
        {
            string all = Output;
            // The last frame begins at the last "+--------" line, or at the start when there is
            // none (Math.Max turns -1 into 0). Only lines starting with "| " are kept, joined
            // without a trailing newline, which is why tests compare screens that end in
            // "Maximize" with no "\n".
            int last = all.LastIndexOf("+--------\n");
            return string.Join("\n", all.Substring(Math.Max(last, 0)).Split('\n').Where(line => line.StartsWith("| ")));
        }
    }

    public virtual void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

// The program, its persistent folder new unless given, its URL setting pointed at this machine.
sealed class Player : Child
{
    /// <summary>
    /// Takes the configuration folder of the test build, e.g. Debug from tests/bin/Debug/net48, so
    /// the Player is run from Player/bin/Debug/net48.
    /// </summary>
    public static readonly string Folder = Path.Combine(Root, "Player/bin", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(new Uri(typeof(Child).Assembly.CodeBase).LocalPath))), "net48");
    public readonly string Data;

    /// <summary>
    /// Without a data folder each Player gets a fresh temp folder. Passing an earlier Player's Data
    /// continues from the files that run downloaded.
    /// </summary>
    public Player(int serverPort, string data = null) : this(data ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, serverPort)
    {
    }

    Player(string data, int serverPort) : base("mono", Path.Combine(Folder, "Player.exe"), start =>
    {
        start.EnvironmentVariables["UNITY_PERSISTENT_DATA_PATH"] = data;
        start.EnvironmentVariables["UNITY_URL_REWRITE"] = $"https://patch-storage.example=http://127.0.0.1:{serverPort}";
    })
    {
        Data = data;
    }

    public void Send(string command)
    {
        process.StandardInput.WriteLine(command);
    }

    // The files the program holds open, as ls lists them.
    public string OpenFiles()
    {
        // Each entry in /proc/<pid>/fd is a symlink to a file the process holds open, so ls -l
        // lists their targets.
        var ls = Process.Start(new ProcessStartInfo("ls", $"-l /proc/{process.Id}/fd") { UseShellExecute = false, RedirectStandardOutput = true });
        string list = ls.StandardOutput.ReadToEnd();
        ls.WaitForExit();
        return list;
    }

    public int Quit(string command)
    {
        Send(command);
        // The timed wait fails the test after 20 s. The untimed wait that follows also waits for
        // the redirected output to be fully read, so Output is complete when the exit code is
        // returned.
        Assert.True(process.WaitForExit(20000), "the program did not quit:\n" + Output);
        process.WaitForExit();
        return process.ExitCode;
    }
}

// The patch server stand-in, serving a copy of stubs/patch-server that a test may change.
sealed class Server : Child
{
    public readonly string Folder;
    public readonly int Port;

    Server(string folder, int port) : base("python3", $"-u -m http.server --bind 127.0.0.1 --directory {folder} {port}")
    {
        Folder = folder;
        Port = port;
        WaitFor("Serving HTTP");
    }

    public static Server Start()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs/patch-server"), "*", SearchOption.AllDirectories))
        {
            // Rebuilds each file's path under the temp folder from the part that follows the
            // patch-server prefix. For example, Root/stubs/patch-server/7000i/db/x.db becomes
            // <temp>/7000i/db/x.db.
            string copy = folder + file.Substring(Path.Combine(Root, "stubs/patch-server").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // The constructor waits for "Serving HTTP", so the port is already listening when Start
        // returns.
        return new Server(folder, FreePort());
    }
}

// The device stand-in at /dev/ttyUSB0; Unplug stops it as Ctrl-C does.
sealed class Device : Child
{
    public readonly string Store;

    /// <summary>
    /// The store path is only named here and not created; DeviceTests checks that it is still
    /// missing after a failed transfer.
    /// </summary>
    public Device(string arguments) : this(arguments, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()))
    {
    }

    Device(string arguments, string store) : base("python3", $"-u {Root}/stubs/device/device.py --store {store} {arguments}")
    {
        Store = store;
        WaitFor("plugged in");
    }

    public void Unplug()
    {
        // Sends SIGTERM, then waits up to 10 s for the device to exit before failing the test.
        Process.Start("kill", "-TERM " + process.Id).WaitForExit();
        Assert.True(process.WaitForExit(10000));
        process.WaitForExit();
    }

    /// <summary>
    /// Unplugs instead of killing, so the device script gets SIGTERM just as it does in Unplug.
    /// </summary>
    public override void Dispose()
    {
        if (!process.HasExited)
        {
            Unplug();
        }
    }
}
