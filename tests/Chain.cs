/*
 * Builds a throwaway folder in the temp directory with prepare.sh, starts server.py on a free
 * loopback port, and runs processes with App as the working directory. Each test makes one inside
 * a using block, so Dispose kills the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// A folder made by stubs/prepare.sh, with the update server's stand-in, as stubs/start.sh runs them.
sealed class Chain : IDisposable
{
    public static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly string UnsignedBraveDor = Path.Combine(Top, "SaveMeUpdater/bin/Debug/net48/BraveDor.exe");
    public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public readonly string App, Server;
    readonly Process server;

    public Chain(string host = "localhost", bool serve = true)
    {
        App = Path.Combine(Root, "app");
        Server = Path.Combine(Root, "server", "SaveMe");
        int port = FreePort();
        Directory.CreateDirectory(App);
        Assert.True(Run("bash", $"\"{Top}/stubs/prepare.sh\" \"{Root}\" https://{host}:{port}") == 0, "prepare.sh failed");
        if (!serve)
            return;
        server = Start("python3", $"\"{Top}/stubs/server.py\" {port} \"{Root}/server\" \"{Root}/certs/server.crt\" \"{Root}/certs/server.key\"");
        // Polls up to 100 times, 100 ms apart, for about 10 seconds, until a TCP connection
        // succeeds.
        for (int i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", port).Close(); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Assert.Fail("the update server did not start");
    }

    public int Run(string file, string arguments)
    {
        using (var process = Start(file, arguments))
        {
            // Waits at most 120000 ms (two minutes), then fails the test instead of hanging.
            Assert.True(process.WaitForExit(120000), file + " " + arguments + " did not end");
            return process.ExitCode;
        }
    }

    public string Log(string name)
    {
        string path = Path.Combine(App, name);
        // A missing file reads as empty, so an assertion that a log equals "" passes whether the
        // file is absent or empty.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    // What a started child writes comes after its parent has ended.
    public bool WaitFor(string name, string text)
    {
        // Checks up to 300 times, 100 ms apart, for about 30 seconds.
        for (int i = 0; i < 300 && !Log(name).Contains(text); i++)
            Thread.Sleep(100);
        return Log(name).Contains(text);
    }

    public void Dispose()
    {
        // The field is null when the chain was built with serve false.
        if (server != null)
            server.Kill();
        Directory.Delete(Root, true);
    }

    Process Start(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = App };
        // Points the config folder into Root so each chain keeps its own config.
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Root, "config");
        return Process.Start(info);
    }

    static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is then released for the server.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
