using System.Collections.Generic;
using System.IO;
using RoundsP2P.Core;
using Xunit;

namespace RoundsP2P.Tests;

/// <summary>The networked match and its rematch, played by two smoke-driven processes, and the lobby score rules.</summary>
public sealed class MatchTests
{
    /// <summary>Starts a host and a client in one direct room, each in its own copy of the game folder.</summary>
    private static (GameProcess Host, GameProcess Client) StartPair(IDictionary<string, string> hostEnv, IDictionary<string, string> clientEnv, params string[] flags)
    {
        int master = GameProcess.FreeUdpPort(), game;
        do game = GameProcess.FreeUdpPort(); while (game == master);
        string[] With(params string[] role) { var args = new List<string>(flags) { "--rounds-p2p-master-port=" + master, "--rounds-p2p-game-port=" + game }; args.AddRange(role); return args.ToArray(); }
        var host = new GameProcess(GameProcess.NewFolder(), hostEnv, With("--rounds-p2p-role=Host"));
        // The friend joins once the host's room is up, as a user would.
        Assert.True(host.WaitForTrace("room_joined"), host.Trace);
        var client = new GameProcess(GameProcess.NewFolder(), clientEnv, With("--rounds-p2p-role=Client", "--rounds-p2p-host=127.0.0.1"));
        return (host, client);
    }

    [Fact]
    public void SmokeMatchPlaysToFiveRoundsWithoutWritingSteamStats()
    {
        // Steam is running for both players, so the stock game over would write achievements and stats.
        string steam = Path.Combine(Path.GetTempPath(), "rounds-p2p-tests", "steam-" + System.Guid.NewGuid().ToString("N"));
        Dictionary<string, string> User(string id) => new() { ["STEAM_STANDIN_DIR"] = steam, ["STEAM_STANDIN_USER"] = id };
        var (host, client) = StartPair(User("76561190000000001"), User("76561190000000002"), "--rounds-p2p-smoke");
        using (host) using (client)
        {
            Assert.True(host.WaitForExit(150) == 0, host.Trace);
            Assert.True(client.WaitForExit(30) == 0, client.Trace);
            foreach (GameProcess peer in new[] { host, client })
            {
                foreach (string line in new[] { "smoke_capacity_verified", "smoke_player_created", "smoke_card_picked", "smoke_match_complete" })
                    Assert.Contains("\t" + line + "\t", peer.Trace);
                Assert.Contains("winner=0;rounds=5:0;limit=5", peer.Trace);
            }
            Assert.Contains("\tsmoke_damage_sent\t", client.Trace);
            Assert.Contains("rounds=4:0;points=1:0", host.Trace);
            Assert.True(Directory.Exists(Path.Combine(steam, "stats")), "Steam was not running");
            Assert.Empty(Directory.GetFiles(Path.Combine(steam, "stats")));
        }
        Directory.Delete(steam, true);
    }

    [Fact]
    public void HudSmokeSynchronisesTheRematch()
    {
        var (host, client) = StartPair(null, null, "--rounds-p2p-smoke", "--rounds-p2p-hud-smoke");
        using (host) using (client)
        {
            Assert.True(host.WaitForExit(180) == 0, host.Trace);
            Assert.True(client.WaitForExit(30) == 0, client.Trace);
            foreach (GameProcess peer in new[] { host, client })
            {
                foreach (string line in new[] { "smoke_initial_hud_verified", "smoke_match_complete", "smoke_rematch_prompt_closed", "lobby_rematch_score", "rematch_map_ready", "rematch_battle_ready", "smoke_rematch_hud_verified" })
                    Assert.True(peer.Trace.Contains("\t" + line + "\t"), line + " missing:\n" + peer.Trace);
                Assert.DoesNotContain("smoke_failed", peer.Trace);
            }
            // Only the guest holds its rematch map back.
            Assert.Contains("\tsmoke_delayed_rematch_map\t", client.Trace);
            Assert.DoesNotContain("smoke_delayed_rematch_map", host.Trace);
        }
    }

    /// <summary>
    /// Steps: a number records that actor's match win, R starts a rematch. Expected: what each
    /// StartRematch answers (T committed, F nothing to commit), then the committed wins of actors 1 and 2.
    /// </summary>
    [Theory]
    [InlineData("1", "", 0, 0)]                // a win stays pending (the HUD reads 0:0 at the prompt)
    [InlineData("1 R", "T", 1, 0)]             // the rematch commits it
    [InlineData("R", "F", 0, 0)]               // a rematch with nothing pending commits nothing
    [InlineData("2 R R", "TF", 0, 1)]          // a win is committed once
    [InlineData("1 2 R", "T", 0, 1)]           // one pending win: a later game over replaces it
    [InlineData("0 R", "F", 0, 0)]             // no player found for the team: nothing is recorded
    [InlineData("1 R 2 R 1 R 1", "TTT", 2, 1)] // wins add up per actor; the last one is still pending
    public void ScoreCommitsOnePendingWinPerRematch(string steps, string commits, int wins1, int wins2)
    {
        var score = new LobbyMatchScore();
        string answers = "";
        foreach (string step in steps.Split(' '))
        {
            if (step == "R") answers += score.StartRematch() ? "T" : "F";
            else score.RecordMatchWinner(int.Parse(step));
        }
        Assert.Equal(commits, answers);
        Assert.Equal(wins1, score.WinsFor(1));
        Assert.Equal(wins2, score.WinsFor(2));
    }
}
