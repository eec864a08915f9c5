/*
 * Runs the client's built-in --verify-* modes and the sprite gallery headless, one process per
 * case, and judges each by a text marker and the exit code. Modes that need a working mixer or
 * renderer are expected to fail with exit code 1 at their first engine check. That failure marks
 * how far they get without real audio or graphics.
 */
using Xunit;

namespace Fia.Tests;

/// <summary>The client's own --verify-* self-checks, started as a user starts them.</summary>
public class SelfChecks
{
    /// <summary>
    /// Every one of these modes must print its pass marker and exit with 0.
    /// </summary>
    [Theory]
    [InlineData("--verify-inventory", "PASS keys: ")]
    [InlineData("--verify-movement", "PASS: prediction ")]
    [InlineData("--verify-controls", "PASS: normal Z/X ")]
    [InlineData("--verify-snow", "PASS snow presentation")]
    [InlineData("--verify-teams", "PASS all 65536 RGB565 values")]
    [InlineData("--verify-export", "PASS FIA_EXPORT_ASSETS")]
    [InlineData("--verify-ai-ui", "PASS AI and map lobby controls")]
    public void PassesAndExitsZero(string mode, string pass)
    {
        var (code, output) = Run.Client("", mode);
        Assert.Contains(pass, output);
        Assert.Equal(0, code);
    }

    /// <summary>These run every check up to the first one that needs a real mixer or renderer.</summary>
    [Theory]
    [InlineData("--verify-audio", "nonzero mixer: 0")]
    [InlineData("--verify-music", "music mixer is silent: 0")]
    [InlineData("--verify-results-rendering", "victory sprites must be visible and animate")]
    [InlineData("--verify-rewards-rendering", "Gem variants are identical")]
    [InlineData("--verify-invisibility", "Refraction pixels normal=0 alpha=0 refracted=0")]
    [InlineData("--verify-refraction", "Refraction pixels normal=0 alpha=0 refracted=0")]
    public void RunsUpToTheEngine(string mode, string engineCheck)
    {
        var (code, output) = Run.Client("", mode);
        // Headless, the mixer and renderer give back nothing, so the first engine check throws
        // with zero counts. The client reports that exception and exits with 1.
        Assert.Contains("ERROR: System.Exception: " + engineCheck, output);
        Assert.Equal(1, code);
    }

    [Fact]
    public void ClientStartsCleanAndClosesOnWindowClose()
    {
        // The engine option ends the run on its own. A clean start must exit with 0 and print
        // neither an error nor a warning.
        var (code, output) = Run.Client("--quit-after 120");
        Assert.Equal(0, code);
        Assert.DoesNotContain("ERROR", output);
        Assert.DoesNotContain("WARNING", output);
        (code, output) = Run.Client("", "", closeAfter: 3);
        Assert.Equal(0, code);
        Assert.DoesNotContain("ERROR", output);
    }

    [Fact]
    public void SpriteGalleryPlaysEveryFrame()
    {
        var (code, output) = Run.Client("--scene res://SpriteGallery.tscn", "--sprite-smoke");
        // The backreference makes visited and total the same number, so every frame of all 29
        // actions was played.
        Assert.Matches(@"FIA_SPRITE_PLAYBACK actions=29 visited=(\d+) total=\1", output);
        Assert.Equal(0, code);
    }
}
