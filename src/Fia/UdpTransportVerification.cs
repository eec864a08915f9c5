/*
 * Runs an end-to-end check of the game connection's UDP transport with two clients, A and B, and
 * quits Godot with exit code 0 on success or 1 on any exception. _Ready starts Run without
 * awaiting it, and _Process polls both connections every frame, which is what raises the events
 * that fill the shared fields _room, _player, _state, _samples and _failure. Run sets both
 * connections from command-line arguments and environment variables, has A create a room and B
 * join it, and checks the transport. It then drives team choice, readiness, game start and 100
 * inputs, using Wait to poll the shared state between steps.
 */
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Fia;

public partial class UdpTransportVerification : Node
{
    readonly GameConnection _a = new(), _b = new();
    Snapshot? _state;
    string? _failure;
    string _room = "", _player = "";
    int _samples;

    internal static string Arg(string key, string fallback = "")
    {
        // Takes the first user argument of the form key=value and returns the text after the
        // equals sign. For example, "--udp=host:port" with key "--udp" gives "host:port". If no
        // argument matches, the fallback is returned.
        var value = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith(key + "="))?[(key.Length + 1)..];
        return value ?? fallback;
    }

    public override void _Ready()
    {
        // Run is not awaited, so its steps advance only as _Process keeps polling the connections.
        Run();
    }

    public override void _Process(double delta)
    {
        // Without these polls no events fire, and every Wait would end in its timeout.
        _a.Poll();
        _b.Poll();
    }

    /// <summary>
    /// Any notice from either connection counts as failure, and the next Wait check rethrows it.
    /// </summary>
    void Fail(string message) => _failure = message;
    void Welcome(Welcome w) { _room = w.roomId; _player = w.playerId; }
    void Update(Snapshot s) { _state = s; _samples++; }

    async Task Wait(Func<bool> condition)
    {
        // Each call gets its own 15-second deadline, counted from when it starts.
        var until = Time.GetTicksMsec() + 15000;
        while (!condition())
        {
            // A reported failure is checked before the deadline, so it takes precedence over a
            // timeout.
            if (_failure != null) throw new Exception(_failure);
            if (Time.GetTicksMsec() > until) throw new TimeoutException("UDP verification state timeout");
            await Task.Delay(10);
        }
    }

    async Task Run()
    {
        var exitCode = 0;
        try
        {
            try
            {
                _a.Token = Environment.GetEnvironmentVariable("FIA_SESSION_TOKEN") ?? "";
                _b.Token = Environment.GetEnvironmentVariable("FIA_SESSION_TOKEN_B") ?? "";
                foreach (var connection in new[] { _a, _b })
                {
                    connection.UdpEndpoint = Arg("--udp");
                    connection.UdpCaFile = Arg("--udp-ca");
                    // Fallback to another transport is refused unless --allow-fallback is present.
                    connection.RequireUdp = !OS.GetCmdlineUserArgs().Contains("--allow-fallback");
                    connection.Notice += Fail;
                }
                // In mixed mode B has no endpoint and no discovery, so the transport check below expects B on
                // WebSocket while A keeps the expected transport.
                if (OS.GetCmdlineUserArgs().Contains("--mixed"))
                {
                    _b.UdpEndpoint = "";
                    _b.AllowUdpDiscovery = false;
                }
                _a.Welcomed += Welcome;
                _a.Updated += Update;
                if (OS.GetCmdlineUserArgs().Contains("--expect-connect-failure"))
                {
                    // In this mode the test passes only if Connect throws; the early return still
                    // goes through the finally block and exits with code 0.
                    var rejected = false;
                    try { await _a.Connect(Arg("--server"), "UDP reject", "create", "", "Snow room"); }
                    catch { rejected = true; }
                    if (!rejected) throw new Exception("Invalid DTLS certificate was accepted");
                    GD.Print("PASS UDP rejected untrusted endpoint");
                    return;
                }
                await _a.Connect(Arg("--server"), "UDP A", "create", "", "Snow room");
                // A's welcome supplies the room id that B needs in order to join.
                await Wait(() => _room.Length > 0);
                await _b.Connect(Arg("--server"), "UDP B", "join", _room, "Snow room");
                // Only A's events are subscribed, so every state check reflects A's view of the
                // room.
                await Wait(() => _state?.players.Length == 2);
                var expected = Arg("--expect-transport", "ENet/UDP");
                if (_a.Transport != expected || _b.Transport != (OS.GetCmdlineUserArgs().Contains("--mixed") ? "WebSocket" : expected))
                    throw new Exception("Unexpected transport fallback");
                await _a.Team(2); await _b.Team(3);
                // Requires every player to be on team 2 or 3, with exactly two distinct teams, so
                // the players cannot share one.
                await Wait(() => _state?.players.All(p => p.team is 2 or 3) == true && _state.players.Select(p => p.team).Distinct().Count() == 2);
                await _a.Prepare(true); await _b.Prepare(true);
                await Wait(() => _state?.room?.ready.Length == 2);
                await _a.Start();
                await Wait(() => _state?.phase == "playing");
                var start = _state!.tick;
                // Sends 100 inputs 50 ms apart, about 5 seconds in total, with opposite values
                // from A and B.
                for (var i = 1; i <= 100; i++)
                {
                    await _a.Input(i, 0, 0, 1, 0, false);
                    await _b.Input(i, 0, 0, -1, 0, false);
                    await Task.Delay(50);
                }
                // Waits until every player has acknowledged at least input 98 of the 100 sent.
                await Wait(() => _state?.players.All(p => p.ack >= 98) == true);
                // The run needs at least 240 ticks since the start and 20 or more snapshots.
                if (_state.tick - start < 240 || _samples < 20) throw new Exception("State updates stalled");
                GD.Print($"PASS UDP transport={_a.Transport}+{_b.Transport} snapshots={_samples} ticks={_state.tick - start} ack={_state.players.Min(p => p.ack)} reliable-team-ready-start=True");
            }
            catch (Exception e)
            {
                GD.PushError(e.ToString());
                exitCode = 1;
            }
        }
        finally
        {
            await _a.Disconnect(); await _b.Disconnect();
            GetTree().Quit(exitCode);
        }
    }
}
