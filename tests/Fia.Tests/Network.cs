using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Fia.Tests;

/// <summary>Accounts, lobby and matches against the server stand-in, and the client rules they rest on.</summary>
public class Network
{
    [Fact]
    public void EntryFlowFromLoginToPlaying()
    {
        using var server = new Run.Server();
        var (code, output) = Run.Client("", "--verify-entry --server=" + server.Url);
        Assert.Contains("PASS Entry UI: ", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public async Task BotsCreateJoinPlayAndFinish()
    {
        using var server = new Run.Server("--round-seconds=3");
        using var host = Run.StartClient("", $"--bot=attack --create --ai-count=1 --expected=3 --server={server.Url}");
        string room = Run.WelcomedRoom(host);
        var listing = await GameConnection.List(server.Url);
        // The room still shows as waiting, because only two of the three expected players are in
        // it.
        Assert.Contains(listing.rooms, r => r.id == room && r.phase == "waiting");
        string capture = Path.Combine(Path.GetTempPath(), $"fia-capture-{room}.png");
        var (code, output) = Run.Client("", $"--bot=attack --room={room} --capture={capture} --capture-playing --server={server.Url}");
        Assert.Contains($"FIA_ROSTER count=3 room={room}", output);
        Assert.Contains("FIA_CAPTURE " + capture, output);
        Assert.True(File.Exists(capture));
        Assert.Equal(0, code);
        // ReadToEnd returns only when the host closes its output. The result therefore holds the
        // finish line of a round that ended on time with no winner and team -1.
        Assert.Matches("FIA_FINISHED winner= team=-1 players=\\d+ reason=time-limit", host.StandardOutput.ReadToEnd());
        host.WaitForExit();
        Assert.Equal(0, host.ExitCode);
        File.Delete(capture);
    }

    [Fact]
    public async Task RefusedJoinAndExpiredLoginReachTheCaller()
    {
        using var server = new Run.Server();
        await Assert.ThrowsAnyAsync<Exception>(() => new GameConnection().Connect(server.Url, "guest", "join", "no-such-room"));
        var expired = await Assert.ThrowsAsync<HttpRequestException>(() => GameConnection.List(server.Url, "not-a-token"));
        Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
    }

    [Fact]
    public async Task LobbyListingOfAnotherVersionIsRefused()
    {
        int port = Run.FreePort();
        // A bare HTTP listener plays the lobby and answers exactly one request with a listing
        // whose version the client must refuse.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var reply = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("{\"version\":20,\"rooms\":[],\"maps\":[]}");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => GameConnection.List($"ws://127.0.0.1:{port}"));
        Assert.Contains("version", refused.Message);
        // Awaiting the reply makes sure the listener really served the request and brings out any
        // error it hit.
        await reply;
    }

    [Fact]
    public void AccountAddressesMustBeSecureUnlessLocal()
    {
        // wss becomes https, and the port is kept. The address's own path and query are dropped
        // and replaced by the given path.
        Assert.Equal("https://example.org:2567/auth/login", AccountConnection.Url("wss://example.org:2567/room?x=1", "/auth/login").ToString());
        // Plain ws is allowed only to a local address, where it becomes http.
        Assert.Equal("http://127.0.0.1:2567/auth/me", AccountConnection.Url("ws://127.0.0.1:2567", "/auth/me").ToString());
        Assert.Throws<InvalidOperationException>(() => AccountConnection.Url("ws://example.org:2567", "/auth/login"));
        // An https address is refused as well, so the address must come in its ws or wss form.
        Assert.Throws<InvalidOperationException>(() => AccountConnection.Url("https://example.org", "/auth/login"));
        // An address that carries user credentials is refused.
        Assert.Throws<InvalidOperationException>(() => AccountConnection.Url("wss://user:pw@example.org", "/auth/login"));
    }
}

/// <summary>Checks that run on the server stand-in up to the game rules it does not have.</summary>
public class UpToTheServerRules
{
    [Fact]
    public void TrainingGuideSelectionBriefingAndStart()
    {
        using var server = new Run.Server();
        var (code, output) = Run.Client("", "--verify-training-network --server=" + server.Url);
        Assert.Contains("PASS stable sound controls: tutorial briefing", output);
        Assert.Contains("PASS stable sound controls: tutorial active", output);
        Assert.Contains("Training timeout: tutorial · stage 1 active", output);
        // Exit code 3 goes with the training timeout: the tutorial gets as far as stage 1 and no
        // further without the server's rules.
        Assert.Equal(3, code);
    }

    [Fact]
    public void ItemCheckJoinsPreparesAndStarts()
    {
        using var server = new Run.Server();
        using var host = Run.StartClient("", $"--bot=attack --create --server={server.Url}");
        string room = Run.WelcomedRoom(host);
        var (code, output) = Run.Client("", $"--verify-bound-network --room={room} --server={server.Url}");
        Assert.Contains($"FIA_ROSTER count=2 room={room}", output);
        Assert.Contains("Bound: pickup", output);
        // Exit code 1 is expected once the pickup has been bound. The roster count of 2 is the
        // host and this client.
        Assert.Equal(1, code);
        host.Kill(true);
    }
}
