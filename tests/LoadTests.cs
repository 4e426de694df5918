using Xunit;

namespace RoundsP2P.Tests;

/// <summary>The game starts with the plugin loaded by BepInEx, and the console's quit ends it cleanly.</summary>
public sealed class LoadTests
{
    [Fact]
    public void GameStartsWithPluginAndQuitsFromConsole()
    {
        using var game = new GameProcess(GameProcess.NewFolder(), null);
        Assert.True(game.WaitForTrace("plugin_loaded"), game.Stdout);
        Assert.True(game.WaitFor(() => game.Stdout, "[Info   :ROUNDS P2P Mode]", 10), game.Stdout);
        game.Send("quit");
        Assert.Equal(0, game.WaitForExit(30));
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(game.Folder, "BepInEx/config/local.rounds.p2p.prototype.cfg")));
    }
}
