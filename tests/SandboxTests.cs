using Xunit;

namespace RoundsP2P.Tests;

public class SandboxTests
{
    // The sandbox console, opened twice, renders Cyrillic through the plugin's fallback and gets its font back on close.
    [Fact]
    public void SandboxFontSmokeRendersCyrillicAndRestoresTheFont()
    {
        using var game = new GameProcess(GameProcess.NewFolder(), null, "--rounds-p2p-sandbox-font-smoke");
        int code = game.WaitForExit(60);
        Assert.True(code == 0, "exit " + code + "\n" + game.Trace + game.Stdout);
        Assert.Contains("\tsandbox_font_ready\t", game.Trace);
        Assert.Contains("\tsandbox_font_smoke_complete\t", game.Trace);
    }
}
