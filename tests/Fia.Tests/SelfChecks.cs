using Xunit;

namespace Fia.Tests;

/// <summary>The client's own --verify-* self-checks, started as a user starts them.</summary>
public class SelfChecks
{
    [Theory]
    [InlineData("--verify-inventory", "PASS keys: ")]
    [InlineData("--verify-movement", "PASS: prediction ")]
    [InlineData("--verify-controls", "PASS: normal Z/X ")]
    public void PassesAndExitsZero(string mode, string pass)
    {
        var (code, output) = Run.Client("", mode);
        Assert.Contains(pass, output);
        Assert.Equal(0, code);
    }
}
