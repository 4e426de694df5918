/*
 * Tests the Steam lobby flow end to end and the tunnel and transport parts in process. The
 * end-to-end tests start host and guest games from one copied folder and one shared directory
 * taken from STEAM_STANDIN_DIR. They script the menus through console commands and judge each
 * outcome only by tab-separated events in the trace files. The in-process tests bind loopback UDP
 * sockets to play the game and master servers. They move tunnel frames by hand through queues, or
 * pump SteamDatagramTransport pairs until they connect or close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using RoundsP2P.Core.Tunnel;
using RoundsP2P.Plugin;
using Steamworks;
using Xunit;

namespace RoundsP2P.Tests;

public class SteamTests
{
    /// <summary>
    /// Each user number yields a distinct STEAM_STANDIN_USER value, so host (1) and guest (2) are
    /// different users in the same shared directory.
    /// </summary>
    private static Dictionary<string, string> SteamEnv(string shared, int user) => new() { ["STEAM_STANDIN_DIR"] = shared, ["STEAM_STANDIN_USER"] = (76561190000000000UL + (ulong)user).ToString() };
    /// <summary>
    /// A fresh directory per test, so lobbies from one test are never visible to another.
    /// </summary>
    private static string NewShared() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rounds-p2p-steam", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Host: ONLINE, "Создать лобби"; returns once its room is ready (the lobby page is invitable).</summary>
    private static GameProcess StartHost(string folder, string shared)
    {
        var host = new GameProcess(folder, SteamEnv(shared, 1));
        // Console commands typed in order; the waits give the menu time to appear before each
        // click.
        host.Send("wait 1"); host.Send("click ONLINE"); host.Send("wait 0.3"); host.Send("click Создать лобби");
        // room_joined may take up to 60 seconds because the room is only ready after the lobby
        // exists.
        Assert.True(host.WaitForTrace("steam_lobby_created") && host.WaitForTrace("room_joined", 60), host.Stdout);
        // The page turns the invite button on in the frame after the room is ready; a user sees it first.
        host.Send("wait 0.5");
        return host;
    }

    /// <summary>
    /// Takes the digits after lobby= in the host's trace; the value is empty if no lobby was logged
    /// yet.
    /// </summary>
    private static string LobbyId(GameProcess host) => Regex.Match(host.Trace, @"steam_lobby_created\tlobby=(\d+)").Groups[1].Value;

    [Fact]
    public void Lobby_invite_and_join_put_both_players_in_one_room_through_the_tunnel()
    {
        string folder = GameProcess.NewFolder(), shared = NewShared();
        // The guest starts first with no arguments and idles in the menu until the host's invite
        // reaches it through the shared directory.
        using var guest = new GameProcess(folder, SteamEnv(shared, 2));
        using var host = StartHost(folder, shared);
        host.Send("click Пригласить друга");
        Assert.True(host.WaitForTrace("steam_invite_sent"), host.Stdout);
        Assert.True(guest.WaitForTrace("steam_lobby_joined") && guest.WaitForTrace("steam_transport_connected"), guest.Stdout);
        Assert.True(guest.WaitForTrace("room_joined", 60), guest.Stdout);
        // actor=2 shows the guest entered the host's room as its second member rather than opening
        // a room of its own.
        Assert.Contains("room_joined\tactor=2", guest.Trace);
        foreach (GameProcess side in new[] { host, guest })
            Assert.True(side.WaitForTrace("steam_player_joined", 60), side.Stdout);
        // The host must log exactly one steam_player_joined, so the guest's arrival is not counted
        // twice.
        Assert.Single(Regex.Matches(host.Trace, "\tsteam_player_joined\t"));
    }

    /// <summary>The guest starts with +connect_lobby; a left lobby, another build, the host's death or a peer's stop end it cleanly.</summary>
    [Theory]
    [InlineData("leave")]
    [InlineData("other build")]
    [InlineData("kill")]
    [InlineData("disconnect")]
    public void Guest_by_connect_lobby_ends_cleanly(string how)
    {
        // By default the guest runs from the host's folder; only the other-build case gives it a
        // folder of its own.
        string folder = GameProcess.NewFolder(), shared = NewShared(), guestFolder = folder;
        using var host = StartHost(folder, shared);
        if (how == "leave")
        {
            host.Send("click Покинуть лобби"); host.Send("wait 0.3"); host.Send("screen");
            Assert.True(host.WaitForTrace("steam_lobby_left") && host.WaitFor(() => host.Stdout, "button: Создать лобби", 10), host.Stdout);
        }
        if (how == "other build")
        {
            guestFolder = GameProcess.NewFolder();
            // One extra byte in the guest's copy of PhotonRealtime.dll makes its build differ from
            // the host's, which the hello check compares.
            File.AppendAllText(Path.Combine(guestFolder, "Rounds_Data", "Managed", "PhotonRealtime.dll"), " ");
        }
        // The guest receives the lobby id on the command line, after any leave has already
        // happened.
        using var guest = new GameProcess(guestFolder, SteamEnv(shared, 2), "+connect_lobby", LobbyId(host));
        // In these two cases the session must fail before any transport connects, so the trace
        // text names the reason.
        if (how is "leave" or "other build")
        {
            Assert.True(guest.WaitForTrace("steam_session_failed"), guest.Stdout);
            Assert.Contains(how == "leave" ? "(код 2)" : "другой версией", guest.Trace);
            Assert.DoesNotContain("steam_transport_connected", guest.Trace);
            return;
        }
        Assert.True(guest.WaitForTrace("room_joined", 60), guest.Stdout);
        if (how == "kill") host.Kill();
        else { guest.Send("key F8"); guest.Send("wait 0.3"); guest.Send("click Disconnect prototype"); }
        // After a kill the guest survives; after a disconnect the host does.
        GameProcess survivor = how == "kill" ? guest : host;
        Assert.True(survivor.WaitForTrace("steam_session_failed", 30), survivor.Stdout);
        Assert.Contains("Соединение Steam потеряно", survivor.Trace);
        Assert.True(survivor.WaitForTrace("session_stopped"), survivor.Stdout);
    }

    /// <summary>A Steam join that a running game refuses must leave no Steam options behind for the next direct host.</summary>
    [Fact]
    public void Steam_join_refused_in_a_running_game_leaves_the_next_direct_host_its_own_settings()
    {
        string folder = GameProcess.NewFolder(), shared = NewShared();
        int master = GameProcess.FreeUdpPort();
        string[] ports = ["--rounds-p2p-master-port=" + master, "--rounds-p2p-game-port=" + GameProcess.FreeUdpPort()];
        // The process named guest is started as the direct Host and the one named host as the
        // direct Client; the names follow their later Steam roles. Both share the same two free
        // ports.
        using var guest = new GameProcess(folder, SteamEnv(shared, 2), [.. ports, "--rounds-p2p-role=Host"]);
        Assert.True(guest.WaitForTrace("room_joined"), guest.Stdout);
        using var host = new GameProcess(folder, SteamEnv(shared, 1), [.. ports, "--rounds-p2p-role=Client", "--rounds-p2p-host=127.0.0.1"]);
        Assert.True(host.WaitForTrace("room_joined"), host.Stdout);
        // The direct match has begun; the client goes back to the menu, and the direct host's server
        // dies, which leaves that host in the arena with no session.
        host.Send("wait 0.5"); host.Send("key F8"); host.Send("click Disconnect prototype");
        Assert.True(host.WaitForTrace("session_stopped"), host.Stdout);
        // The hosted server's pid is read from the direct host's trace, and that process is
        // killed.
        System.Diagnostics.Process.GetProcessById(int.Parse(Regex.Match(guest.Trace, @"server_started\tpid=(\d+)").Groups[1].Value)).Kill();
        Assert.True(guest.WaitFor(() => guest.Trace, "The hosted server exited.", 20), guest.Stdout);
        host.Send("wait 1"); host.Send("click ONLINE"); host.Send("wait 0.3"); host.Send("click Создать лобби");
        // Only the trace after the last steam_lobby_created counts, so the room_joined from the
        // earlier direct match cannot satisfy the wait.
        Assert.True(host.WaitForTrace("steam_lobby_created") && host.WaitFor(() => host.Trace.Split("\tsteam_lobby_created\t")[^1], "\troom_joined\t", 60), host.Stdout);
        host.Send("wait 0.5"); host.Send("click Пригласить друга");
        Assert.True(guest.WaitForTrace("steam_session_failed"), guest.Stdout);
        // The guest is still in the arena with no session, so it refuses the invite with this
        // message.
        Assert.Contains("Leave the current game", guest.Trace);
        // Trace text after the last refusal, so that events from before it are ignored.
        string After() => guest.Trace.Split("\tsteam_session_failed\t")[^1];
        guest.Send("wait 1"); guest.Send("click Host on this PC");
        Assert.True(guest.WaitFor(After, "\troom_joined\tactor=1", 30), guest.Trace);
        // The next direct host must connect to its own master port, showing no Steam options were
        // kept from the refused join.
        Assert.Contains("Connecting to 127.0.0.1:" + master, After());
    }

    [Fact]
    public void Online_without_steam_settings_says_steam_is_unavailable()
    {
        using var game = new GameProcess(GameProcess.NewFolder(), new Dictionary<string, string> { ["STEAM_STANDIN_DIR"] = "" });
        game.Send("wait 1"); game.Send("click ONLINE"); game.Send("wait 0.3"); game.Send("click Создать лобби");
        // Without a usable shared directory, pressing the lobby button must log steam_error and
        // create no lobby.
        Assert.True(game.WaitForTrace("steam_error"), game.Stdout);
        Assert.Contains("Steam недоступен", game.Trace);
        Assert.DoesNotContain("steam_lobby_created", game.Trace);
    }

    private static Socket Udp(int port = 0)
    {
        // The two-second receive timeout makes a missing datagram throw instead of hanging the
        // test.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 2000 };
        socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        return socket;
    }
    private static int Port(Socket socket) => ((IPEndPoint)socket.LocalEndPoint).Port;
    private static string Receive(Socket socket, out EndPoint from)
    {
        var buffer = new byte[2048]; from = new IPEndPoint(IPAddress.Any, 0);
        return Encoding.ASCII.GetString(buffer, 0, socket.ReceiveFrom(buffer, ref from));
    }

    [Fact]
    public void Tunnel_keeps_each_local_client_socket_a_flow_of_its_own()
    {
        using Socket master = Udp(), game = Udp(), a = Udp(), b = Udp(), c = Udp();
        var toHost = new Queue<byte[]>(); var toGuest = new Queue<byte[]>();
        // The two queues carry frames between the tunnel ends; nothing else connects them.
        using var host = UdpTunnel.CreateHost(Port(master), Port(game), toGuest.Enqueue);
        using var guest = UdpTunnel.CreateClient(toHost.Enqueue);
        // Twenty rounds of 10 ms each pump both ends and deliver every queued frame, giving
        // datagrams time to cross in both directions.
        void Carry() { for (int i = 0; i < 20; i++) { Thread.Sleep(10); guest.Pump(64); host.Pump(64); while (toHost.Count > 0) host.ReceiveFrame(toHost.Dequeue()); while (toGuest.Count > 0) guest.ReceiveFrame(toGuest.Dequeue()); } }
        a.SendTo(Encoding.ASCII.GetBytes("a"), new IPEndPoint(IPAddress.Loopback, guest.MasterPort));
        b.SendTo(Encoding.ASCII.GetBytes("b"), new IPEndPoint(IPAddress.Loopback, guest.MasterPort));
        // Sockets a and b share the master channel and c uses the game channel, so flows must be
        // told apart by source socket, not by channel.
        c.SendTo(Encoding.ASCII.GetBytes("c"), new IPEndPoint(IPAddress.Loopback, guest.GamePort));
        Carry();
        Assert.All(toHost.Concat(toGuest), frame => Assert.NotEqual((byte)'R', frame[0]));
        // The servers see one peer per guest socket and answer each on its own flow.
        var peers = new Dictionary<string, EndPoint>();
        // master is read twice for a and b, and game once for c; each server echoes the text with
        // "!" to the sender it saw.
        foreach (Socket server in new[] { master, master, game }) { string text = Receive(server, out EndPoint from); peers[text] = from; server.SendTo(Encoding.ASCII.GetBytes(text + "!"), from); }
        // Three distinct sender endpoints prove the host opened one local socket per guest socket.
        Assert.Equal(3, peers.Values.Distinct().Count());
        Carry();
        Assert.Equal(("a!", "b!", "c!"), (Receive(a, out _), Receive(b, out _), Receive(c, out _)));
    }

    /// <summary>
    /// A frame is a 5-byte header followed by 1 to 1201 payload bytes: 5 bytes is empty, 6 opens,
    /// 1206 is the largest, and 1207 is too long. Channel 0 is master, 1 is game, and 2 is neither.
    /// </summary>
    [Theory]
    [InlineData(0, 5, false)]
    [InlineData(0, 6, true)]
    [InlineData(1, 1206, true)]
    [InlineData(1, 1207, false)]
    [InlineData(2, 100, false)]
    public void Tunnel_host_opens_flows_only_for_well_formed_frames(byte channel, int length, bool opens)
    {
        using Socket master = Udp(), game = Udp();
        using var host = UdpTunnel.CreateHost(Port(master), Port(game), _ => { });
        // Byte 0 selects the channel; the remaining header and payload bytes are left zero apart
        // from byte 1.
        var frame = new byte[length]; frame[0] = channel; frame[1] = 7;
        host.ReceiveFrame(frame);
        Thread.Sleep(100);
        // A well-formed frame's payload reaches the server of its channel; anything else reaches none.
        Socket target = channel == 0 ? master : game, other = channel == 0 ? game : master;
        // For example, a 1206-byte frame on channel 1 leaves 1201 bytes waiting at the game socket
        // and none at master.
        Assert.Equal((opens ? length - 5 : 0, 0), (target.Available, other.Available));
    }

    [Fact]
    public void Tunnel_pump_moves_at_most_max_datagrams_and_drops_oversized_ones()
    {
        var frames = new List<byte[]>();
        using var guest = UdpTunnel.CreateClient(frames.Add);
        using Socket client = Udp();
        var target = new IPEndPoint(IPAddress.Loopback, guest.MasterPort);
        // Three 1201-byte datagrams and one 1202-byte datagram, just over the payload limit.
        for (int i = 0; i < 4; i++) client.SendTo(new byte[i == 3 ? 1202 : 1201], target);
        Thread.Sleep(100);
        // Pump(2) takes only two datagrams; the next call takes the third and the oversized
        // fourth, and counts both.
        Assert.Equal(2, guest.Pump(2));
        Assert.Equal(2, guest.Pump(10));
        // The dropped datagram makes no frame, so three frames of 1201 + 5 bytes result.
        Assert.Equal(new[] { 1206, 1206, 1206 }, frames.Select(f => f.Length));
    }

    private static void PumpUntil(Func<bool> done, params SteamDatagramTransport[] transports)
    {
        // Up to 300 rounds of about 10 ms: Steam callbacks run first, then every transport is
        // pumped, until done is true.
        for (int i = 0; i < 300 && !done(); i++) { SteamAPI.RunCallbacks(); foreach (var t in transports) t.Pump(); Thread.Sleep(10); }
    }

    [Theory]
    [InlineData("build-a", "build-a", true)]
    [InlineData("build-a", "build-b", false)]
    public void Transport_pair_connects_only_on_an_equal_hello(string hostToken, string clientToken, bool connects)
    {
        using Socket master = Udp(), game = Udp();
        // The tokens act as the hello each side sends; unequal tokens must close the host rather
        // than connect.
        SteamDatagramTransport.CreateConnectedPairForTest(Port(master), Port(game), _ => { }, out var host, out var client, hostToken, clientToken);
        using (host) using (client)
        {
            PumpUntil(() => host.IsConnected && client.IsConnected || host.IsClosed, host, client);
            Assert.Equal((connects, connects, !connects), (host.IsConnected, client.IsConnected, host.IsClosed));
            if (!connects) return;
            using Socket photon = Udp();
            // A datagram sent to the client's game port must come out at the host's game socket.
            photon.SendTo(Encoding.ASCII.GetBytes("hello"), new IPEndPoint(IPAddress.Loopback, client.GamePort));
            PumpUntil(() => game.Available > 0, host, client);
            Assert.Equal("hello", Receive(game, out _));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Transport_host_admits_only_peers_it_allows(bool allow)
    {
        // These variables are set on the test process itself so SteamAPI.Init here can find them;
        // the GameProcess constructor removes them for child games.
        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", NewShared());
        Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "76561190000000009");
        Assert.True(SteamAPI.Init());
        ulong asked = 0; string closed = null; bool connected = false;
        // The admit callback records the id it is asked about and answers allow; the client dials
        // the same user's own SteamID.
        using var host = SteamDatagramTransport.CreateHost(1000, 1001, id => { asked = id; return allow; }, () => { }, _ => { }, _ => { }, "t");
        using var client = SteamDatagramTransport.CreateClient(SteamUser.GetSteamID().m_SteamID, () => connected = true, reason => closed = reason, _ => { }, "t");
        PumpUntil(() => connected || closed != null, host, client);
        Assert.Equal(SteamUser.GetSteamID().m_SteamID, asked);
        // When allowed, only the connected callback fires; when refused, only the closed callback
        // gets a reason.
        Assert.Equal((allow, !allow), (connected, closed != null));
    }
}
