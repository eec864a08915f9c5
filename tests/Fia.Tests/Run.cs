using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

// The jobs run in real time; one at a time keeps their frame and tick counts steady on a small machine.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fia.Tests;

/// <summary>Starts the client through the engine host, or the server stand-in, as a user would.</summary>
public static class Run
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Fia.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static int FreePort(ProtocolType protocol = ProtocolType.Tcp)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, protocol);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint).Port;
    }

    /// <summary>Each program runs from its own build folder, of the configuration the tests were built in.</summary>
    static Process Start(string project, string args)
    {
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        string dll = Path.Combine(Root, "stubs", project, "bin", configuration, "net10.0", project + ".dll");
        var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
        return Process.Start(info);
    }

    /// <summary>Runs the client with engine options and user args; returns exit code and all output.</summary>
    /// <summary>With closeAfter, the window's close (SIGTERM) is sent after that many seconds.</summary>
    public static Process StartClient(string engine, string user) => Start("Host", $"--headless --path \"{Root}\" {engine} -- {user}");

    /// <summary>Reads a client's output up to its welcome and returns the room id it names.</summary>
    public static string WelcomedRoom(Process client)
    {
        for (string line; (line = client.StandardOutput.ReadLine()) != null;)
            if (Regex.Match(line, @"^FIA_WELCOME .*room=(\w+)") is { Success: true } welcome) return welcome.Groups[1].Value;
        return null;
    }

    public static (int Code, string Output) Client(string engine, string user = "", int seconds = 120, int closeAfter = 0)
    {
        using var process = StartClient(engine, user);
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (closeAfter > 0 && !process.WaitForExit(closeAfter * 1000)) Process.Start("kill", $"-TERM {process.Id}").WaitForExit();
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(true); process.WaitForExit(); }
        return (process.HasExited ? process.ExitCode : -1, stdout.Result + stderr.Result);
    }

    /// <summary>The server stand-in on a free port; disposing it stops it.</summary>
    public sealed class Server : IDisposable
    {
        readonly Process _process;
        public readonly int Port = FreePort();
        public string Url => "ws://127.0.0.1:" + Port;

        public Server(string args = "")
        {
            _process = Start("Server", $"--port={Port} {args}");
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
            for (var i = 0; i < 200; i++)
            {
                try { using var tcp = new TcpClient("127.0.0.1", Port); return; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            throw new TimeoutException("server stand-in did not start");
        }

        public void Dispose() { _process.Kill(true); _process.WaitForExit(); _process.Dispose(); }
    }
}
