using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace RoundsP2P.Core.Tunnel;

/// <summary>
/// Carries Photon's loopback UDP datagrams inside frames: [channel 0|1][flow id, int32 LE][datagram].
/// The guest side listens where its Photon client connects (one socket per channel); each client
/// socket seen there is a flow. The host side gives each flow its own socket towards the real server
/// port, so the server sees one peer per guest socket, and sends the replies back on that flow.
/// </summary>
public sealed class UdpTunnel : IDisposable
{
    public const int Header = 5, MaxFrame = 1206, MaxFlows = 64;
    // Flows idle this long are dropped, so the sockets of finished Photon connections do not pile up.
    private const long IdleMs = 60000;
    private sealed class Flow { public int Id; public byte Channel; public EndPoint Peer; public Socket Socket; public long Seen; }
    private readonly Dictionary<int, Flow> _flows = new();
    private readonly Socket[] _listen;
    private readonly int[] _targets;
    private readonly Action<byte[]> _send;
    private readonly byte[] _buffer = new byte[65536];
    private int _nextFlow;
    private bool _disposed;

    private UdpTunnel(int[] targets, Action<byte[]> send)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _targets = targets;
        if (targets != null) return;
        _listen = new Socket[2];
        try { for (int i = 0; i < 2; i++) _listen[i] = Bind(); }
        catch { Dispose(); throw; }
    }

    /// <summary>Host side: frames are delivered to 127.0.0.1:master or :game.</summary>
    public static UdpTunnel CreateHost(int master, int game, Action<byte[]> send)
    {
        foreach (int port in new[] { master, game })
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(master), "Tunnel target port " + port + " is out of range.");
        return new UdpTunnel(new[] { master, game }, send);
    }

    /// <summary>Guest side: binds two free loopback ports for the local Photon client.</summary>
    public static UdpTunnel CreateClient(Action<byte[]> send) => new UdpTunnel(null, send);

    public int MasterPort => Port(0);
    public int GamePort => Port(1);
    private int Port(int channel) => _targets?[channel] ?? ((IPEndPoint)_listen[channel].LocalEndPoint).Port;

    private static Socket Bind(int connectTo = 0)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
        try
        {
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            if (connectTo != 0) socket.Connect(new IPEndPoint(IPAddress.Loopback, connectTo));
            return socket;
        }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>Delivers one frame from the peer; malformed or unknown frames are dropped.</summary>
    public void ReceiveFrame(byte[] frame)
    {
        if (_disposed || frame == null || frame.Length <= Header || frame.Length > MaxFrame || frame[0] > 1) return;
        int id = BitConverter.ToInt32(frame, 1);
        if (!_flows.TryGetValue(id, out Flow flow))
        {
            // Only the host opens flows on demand; a guest only knows flows its own clients started.
            if (_targets == null || _flows.Count >= MaxFlows) return;
            flow = new Flow { Id = id, Channel = frame[0], Socket = Bind(_targets[frame[0]]) };
            _flows.Add(id, flow);
        }
        if (flow.Channel != frame[0]) return;
        flow.Seen = Environment.TickCount64;
        try
        {
            if (_targets != null) flow.Socket.Send(frame, Header, frame.Length - Header, SocketFlags.None);
            else _listen[flow.Channel].SendTo(frame, Header, frame.Length - Header, SocketFlags.None, flow.Peer);
        }
        // A full buffer or an ICMP refusal from a closed local port loses the datagram, as UDP may.
        catch (SocketException) { }
    }

    /// <summary>Moves at most max local datagrams into frames, one per socket in turn; returns how many.</summary>
    public int Pump(int max)
    {
        if (_disposed) return 0;
        int moved = 0;
        for (bool any = true; any && moved < max;)
        {
            any = false;
            if (_targets == null)
                for (byte channel = 0; channel < 2 && moved < max; channel++) any |= Read(_listen[channel], channel, null, ref moved);
            else
                foreach (Flow flow in new List<Flow>(_flows.Values)) if (moved < max) any |= Read(flow.Socket, flow.Channel, flow, ref moved);
        }
        long now = Environment.TickCount64;
        foreach (Flow flow in new List<Flow>(_flows.Values))
            if (now - flow.Seen > IdleMs) { flow.Socket?.Dispose(); _flows.Remove(flow.Id); }
        return moved;
    }

    private bool Read(Socket socket, byte channel, Flow flow, ref int moved)
    {
        int length;
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        try { if (socket.Available == 0) return false; length = socket.ReceiveFrom(_buffer, ref from); }
        catch (SocketException) { return false; }
        moved++;
        // Empty datagrams and ones too large for a frame are dropped (Photon keeps within its MTU).
        if (length == 0 || length > MaxFrame - Header) return true;
        if (flow == null)
        {
            foreach (Flow known in _flows.Values) if (known.Channel == channel && known.Peer.Equals(from)) { flow = known; break; }
            if (flow == null)
            {
                if (_flows.Count >= MaxFlows) return true;
                flow = new Flow { Id = ++_nextFlow, Channel = channel, Peer = from };
                _flows.Add(flow.Id, flow);
            }
        }
        flow.Seen = Environment.TickCount64;
        var frame = new byte[Header + length];
        frame[0] = channel;
        BitConverter.GetBytes(flow.Id).CopyTo(frame, 1);
        Buffer.BlockCopy(_buffer, 0, frame, Header, length);
        _send(frame);
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (Flow flow in _flows.Values) flow.Socket?.Dispose();
        _flows.Clear();
        if (_listen != null) foreach (Socket socket in _listen) socket?.Dispose();
    }
}
