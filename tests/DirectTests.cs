/*
 * Integration tests launch game processes that share one folder and a pair of UDP ports, drive
 * them with console commands (quit, wait, key, click, screen) and assert on their trace and
 * stdout. Unit tests feed hand-built arguments to PrototypeOptions and hand-built dictionaries to
 * PhotonWireCompatibility.NormalizeRoomOptions. The process test depends on order: the host must
 * report room_joined before any client starts. The host's exit must then end the client's session
 * and leave the server cache folder empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoundsP2P.Core;
using Xunit;

namespace RoundsP2P.Tests;

public class DirectTests
{
    /// <summary>
    /// The caller's arguments come first and the two port flags last, and every process in one test
    /// gets the same master and game ports so its clients reach that test's host.
    /// </summary>
    private static string[] Ports(int master, int game, params string[] args)
        => [.. args, "--rounds-p2p-master-port=" + master, "--rounds-p2p-game-port=" + game];

    [Fact]
    public void Host_and_client_share_a_room_of_two_and_refuse_a_third()
    {
        string folder = GameProcess.NewFolder();
        int master = GameProcess.FreeUdpPort(), game = GameProcess.FreeUdpPort();
        // The host takes actor 1 and starts a server, so both the listening trace and the cache
        // subfolder must exist before any client starts.
        using var host = new GameProcess(folder, null, Ports(master, game, "--rounds-p2p-role=Host"));
        Assert.True(host.WaitForTrace("room_joined"), host.Stdout);
        Assert.Contains("\tserver_listening\t", host.Trace);
        Assert.Contains("actor=1", host.Trace);
        // The server runs in a fresh folder of the cache while the session lasts.
        Assert.Single(Directory.GetDirectories(Path.Combine(folder, "BepInEx", "cache", "RoundsP2P")));

        // The client is pointed at the loopback host and waits for its own room_joined before the
        // host's stdout is checked for the second join.
        using var client = new GameProcess(folder, null, Ports(master, game, "--rounds-p2p-role=Client", "--rounds-p2p-host=127.0.0.1"));
        Assert.True(client.WaitForTrace("room_joined"), client.Stdout);
        Assert.Contains("actor=2", client.Trace);
        // The server reports the room's capacity as 2 (the wire postfix worked).
        Assert.True(host.WaitFor(() => host.Stdout, "actor 2 joined (2/2)", 10), host.Stdout);

        // This third process passes no host address and must be refused with the full-room error,
        // since the room already holds its two actors.
        using var third = new GameProcess(folder, null, Ports(master, game, "--rounds-p2p-role=Client"));
        Assert.True(third.WaitForTrace("session_stopped"), third.Stdout);
        Assert.Contains("Room operation failed (32765): Game full", third.Trace);
        // Naming a room that was never created must end the session with the does-not-exist error
        // instead of a join.
        using var missing = new GameProcess(folder, null, Ports(master, game, "--rounds-p2p-role=Client", "--rounds-p2p-room=missing"));
        Assert.True(missing.WaitForTrace("session_stopped"), missing.Stdout);
        Assert.Contains("Room operation failed (32758): Game does not exist", missing.Trace);

        // The host quits: its server goes and the guest's session ends.
        host.Send("quit");
        Assert.Equal(0, host.WaitForExit(20));
        Assert.True(client.WaitForTrace("session_stopped", 20), client.Stdout);
        Assert.Empty(Directory.GetDirectories(Path.Combine(folder, "BepInEx", "cache", "RoundsP2P")));
    }

    [Fact]
    public void A_client_without_host_fails_on_the_panel_and_restores_stock_settings()
    {
        int master = GameProcess.FreeUdpPort(), game = GameProcess.FreeUdpPort();
        // No role flag is passed, so the role is picked on the panel by the console commands that
        // follow.
        using var client = new GameProcess(GameProcess.NewFolder(), null, Ports(master, game));
        // The console runs one line per frame and wait 1 holds the next lines for a second, so F8
        // and the click arrive after start-up, each on its own frame. The click matches a button
        // by its label, so it must come after the key that shows the panel.
        client.Send("wait 1"); client.Send("key F8"); client.Send("click Join host");
        Assert.True(client.WaitForTrace("session_stopped"), client.Stdout);
        Assert.Contains("settings_restored", client.Trace);
        // screen prints the last drawn frame to stdout, which is where the failure text shown on
        // the panel is looked for.
        client.Send("screen");
        Assert.True(client.WaitFor(() => client.Stdout, "ERROR: Connection failed: ExceptionOnConnect", 10), client.Stdout);
    }

    /// <summary>
    /// Columns are role, host address, advertised address, room, master port, game port, timeout in
    /// seconds and a fragment of the expected message. Each row breaks exactly one rule and keeps
    /// the rest valid (loopback addresses, room, ports 5055 and 5056, timeout 30). For example, NaN
    /// must still be reported as outside 1..120.
    /// </summary>
    public static TheoryData<string, string, string, string, int, int, double, string> BadOptions => new()
    {
        { "Host", "999.1.1.1", "127.0.0.1", "room", 5055, 5056, 30, "Host address '999.1.1.1' is not an IPv4" },
        { "Host", "127.0.0.1", "10.0.0", "room", 5055, 5056, 30, "Advertised address '10.0.0'" },
        { "Client", "1.2.3.x", "127.0.0.1", "room", 5055, 5056, 30, "Host address" },
        { "Client", "127.0.0.1", "127.0.0.1", "a b", 5055, 5056, 30, "Room name 'a b'" },
        { "Client", "127.0.0.1", "127.0.0.1", "", 5055, 5056, 30, "Room name" },
        { "Client", "127.0.0.1", "127.0.0.1", "комната", 5055, 5056, 30, "Room name" },
        { "Host", "127.0.0.1", "127.0.0.1", "room", 0, 5056, 30, "Master port 0" },
        { "Host", "127.0.0.1", "127.0.0.1", "room", 5055, 65536, 30, "Game port 65536" },
        { "Host", "127.0.0.1", "127.0.0.1", "room", 5055, 5055, 30, "must differ" },
        { "Host", "127.0.0.1", "127.0.0.1", "room", 5055, 5056, 0.5, "outside 1..120" },
        { "Host", "127.0.0.1", "127.0.0.1", "room", 5055, 5056, 121, "outside 1..120" },
        { "Host", "127.0.0.1", "127.0.0.1", "room", 5055, 5056, double.NaN, "outside 1..120" },
    };

    [Theory, MemberData(nameof(BadOptions))]
    public void PrototypeOptions_rejects_what_the_config_forbids(string role, string host, string advertised, string room, int master, int game, double timeout, string message)
    {
        // The role string is parsed into PrototypeRole, so each row exercises only the validation
        // in the constructor.
        var error = Assert.Throws<ArgumentException>(() => new PrototypeOptions(Enum.Parse<PrototypeRole>(role), host, advertised, room, master, game, timeout));
        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// The rows test the edges that must still be accepted: leading zeros in octets, surrounding
    /// spaces, ports 1 and 65535, and timeouts 1 and 120.
    /// </summary>
    [Theory]
    [InlineData("192.168.001.020", "Room_1-b", 1, 65535, 1)]
    [InlineData(" 10.0.0.255 ", "X", 65535, 1, 120)]
    public void PrototypeOptions_accepts_the_edges(string address, string room, int master, int game, double timeout)
    {
        var options = new PrototypeOptions(PrototypeRole.Client, address, address, room, master, game, timeout);
        Assert.Equal((room, master, game, timeout), (options.RoomName, options.MasterPort, options.GamePort, options.TimeoutSeconds));
        // The host address comes back trimmed, while the room and the numbers come back unchanged.
        Assert.Equal(address.Trim(), options.HostAddress);
    }

    /// <summary>
    /// Rows trace capacity and flags. Capacity 2 stays 2, 300 becomes 255 and -4 becomes 0. Flags 3
    /// sets both booleans, 1 only the first, 2 only the second and 0 neither.
    /// </summary>
    [Theory]
    [InlineData(true, true, 2, 3, (byte)2, true, true)]
    [InlineData(false, true, 2, 1, (byte)2, true, false)]
    [InlineData(true, false, 0, 2, (byte)0, false, true)]
    [InlineData(false, false, 300, 0, (byte)255, false, false)]
    [InlineData(true, true, -4, 0, (byte)0, false, false)]
    public void NormalizeRoomOptions_rewrites_capacity_and_flags_into_the_server_form(bool usePropertiesKey, bool tableExists, int max, int flags, byte expectedMax, bool open, bool visible)
    {
        // usePropertiesKey chooses which of the two keys the method reads. When tableExists is
        // false, the test table goes under the other key, so the method must build a fresh table.
        byte key = usePropertiesKey ? (byte)251 : (byte)248, other = usePropertiesKey ? (byte)248 : (byte)251;
        var op = new Dictionary<byte, object> { [191] = flags };
        var table = new Dictionary<object, object> { ["C"] = "room", [(byte)243] = max };
        if (tableExists) op[key] = table;
        else op[other] = table;
        PhotonWireCompatibility.NormalizeRoomOptions(op, usePropertiesKey);
        var result = (System.Collections.IDictionary)op[key];
        // Only the table the key names is rewritten; a missing one is created (and gets no capacity).
        Assert.Equal(tableExists ? expectedMax : (object)null, result[(byte)255]);
        // Whatever the case, the table that is read back must lack the 243 entry.
        Assert.False(result.Contains((byte)243));
        Assert.Equal((open, visible), ((bool)result[(byte)253], (bool)result[(byte)254]));
        // The C entry survives only when the existing table was rewritten in place. A fresh table
        // starts empty.
        Assert.Equal(tableExists, result.Contains("C"));
        // The table under the other key must be left untouched, still holding its 243 entry.
        if (!tableExists) Assert.True(table.ContainsKey((byte)243));
    }

    [Fact]
    public void NormalizeRoomOptions_leaves_flags_alone_when_the_op_has_none()
    {
        // The op has no 191 entry and no 251 table, so only the capacity in the 248 table is
        // converted.
        var op = new Dictionary<byte, object> { [248] = new Dictionary<object, object> { [(byte)243] = 2 } };
        PhotonWireCompatibility.NormalizeRoomOptions(op, false);
        var table = (Dictionary<object, object>)op[248];
        Assert.Equal((byte)2, table[(byte)255]);
        // With no flags in the op, neither flag entry may be added to the table.
        Assert.False(table.ContainsKey((byte)253) || table.ContainsKey((byte)254));
    }
}
