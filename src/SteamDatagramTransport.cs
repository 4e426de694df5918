/*
 * Carries a UdpTunnel's frames over a Steam Networking Sockets P2P connection, one frame per
 * unreliable message. The host listens on virtual port 93 and keeps the first incoming peer that
 * the allowPeer check admits, while the client connects to a host's Steam ID. When Steam reports
 * the connection up, each side sends a reliable hello, and tunnel frames flow only after a
 * byte-identical hello from the peer arrives within ten seconds. The owner must call Pump
 * repeatedly: it enforces that timeout, refreshes congestion, ping and route, drains received
 * messages and pumps the tunnel. Closure reaches onClosed at most once, and Dispose releases the
 * Steam handles, tunnel and native buffer.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using RoundsP2P.Core.Tunnel;
using Steamworks;

namespace RoundsP2P.Plugin;

internal sealed class SteamDatagramTransport : IDisposable
{
    internal const int VirtualPort = 93;
    /// <summary>
    /// Pump marks the link congested while Steam holds more pending unreliable bytes than this, and
    /// SendFrame drops frames until a later Pump clears the flag.
    /// </summary>
    private const int MaximumBufferedBytes = 77184 * 2;
    private readonly UdpTunnel _tunnel;
    private readonly Action<string> _log;
    private readonly Action _onConnected;
    private readonly Action<string> _onClosed;
    private readonly Func<ulong, bool> _allowPeer;
    private readonly Callback<SteamNetConnectionStatusChangedCallback_t>? _callback;
    private readonly IntPtr _sendBuffer;
    /// <summary>
    /// Both sides must send byte-identical hellos, so peers with different tokens close the session
    /// instead of exchanging frames.
    /// </summary>
    private readonly byte[] _hello;
    private HSteamListenSocket _listen;
    private HSteamNetConnection _connection;
    private bool _connected;
    /// <summary>
    /// Set when Steam reports the connection up, or directly by the test pair; it starts the
    /// handshake clock, while _connected waits for the peer's matching hello.
    /// </summary>
    private bool _nativeConnected;
    private double _handshakeStarted;
    private bool _closed;
    private bool _disposed;
    private bool _congested;
    /// <summary>
    /// Reused receive array; Pump releases and zeroes every slot it filled after each batch.
    /// </summary>
    private readonly IntPtr[] _messages = new IntPtr[64];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    internal string Route { get; private set; } = "unknown";

    private SteamDatagramTransport(bool host, int master, int game, Func<ulong, bool>? allowPeer,
        Action onConnected, Action<string> onClosed, Action<string> log, bool callbacks, string token)
    {
        _allowPeer = allowPeer;
        _onConnected = onConnected; _onClosed = onClosed; _log = log;
        _hello = Encoding.ASCII.GetBytes("ROUNDS-P2P/1\n" + token);
        if (_hello.Length > UdpTunnel.MaxFrame)
            throw new ArgumentException("Steam session handshake is too large.", nameof(token));
        // One unmanaged buffer is shared by the hello and by every SendFrame call; the hello was
        // size-checked above so its copy fits.
        _sendBuffer = Marshal.AllocHGlobal(UdpTunnel.MaxFrame);
        UdpTunnel? tunnel = null;
        try
        {
            // SendFrame becomes the tunnel's output, so everything the tunnel emits goes out
            // through the Steam connection.
            tunnel = host
                ? UdpTunnel.CreateHost(master, game, SendFrame)
                : UdpTunnel.CreateClient(SendFrame);
            _tunnel = tunnel;
            // The test pair passes false, because no status callback drives it and NativeConnected
            // is called directly.
            if (callbacks)
                _callback = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnStatusChanged);
        }
        catch
        {
            // Dispose is never reached for an object whose constructor threw, so the tunnel and
            // native buffer are released here.
            tunnel?.Dispose();
            Marshal.FreeHGlobal(_sendBuffer);
            throw;
        }
    }

    internal int MasterPort => _tunnel.MasterPort;
    internal int GamePort => _tunnel.GamePort;
    internal bool IsConnected => _connected && !_closed && !_disposed;
    internal bool IsClosed => _closed || _disposed;
    internal int? PeerPingMilliseconds { get; private set; }

    internal static SteamDatagramTransport CreateHost(int master, int game, Func<ulong, bool> allowPeer,
        Action connected, Action<string> closed, Action<string> log, string token)
    {
        var transport = new SteamDatagramTransport(true, master, game, allowPeer, connected, closed, log, true, token);
        try
        {
            // Any failure from here on disposes the whole transport, releasing buffer, tunnel and
            // callback.
            transport._listen = SteamNetworkingSockets.CreateListenSocketP2P(VirtualPort, 0,
                Array.Empty<SteamNetworkingConfigValue_t>());
            if (transport._listen.Equals(default(HSteamListenSocket)))
                throw new InvalidOperationException("Steam could not create a P2P listener.");
            return transport;
        }
        catch { transport.Dispose(); throw; }
    }

    internal static SteamDatagramTransport CreateClient(ulong hostId, Action connected, Action<string> closed,
        Action<string> log, string token)
    {
        var transport = new SteamDatagramTransport(false, 0, 0, null, connected, closed, log, true, token);
        try
        {
            var identity = new SteamNetworkingIdentity(); identity.SetSteamID64(hostId);
            transport._connection = SteamNetworkingSockets.ConnectP2P(ref identity, VirtualPort, 0,
                Array.Empty<SteamNetworkingConfigValue_t>());
            if (transport._connection.Equals(default(HSteamNetConnection)))
                throw new InvalidOperationException("Steam could not start a P2P connection.");
            return transport;
        }
        catch { transport.Dispose(); throw; }
    }

    /// <summary>
    /// For attempts on this listen socket, admits a peer only when no connection is held and
    /// allowPeer accepts it. After that only events for the held handle matter: the first Connected
    /// state starts the handshake, and ClosedByPeer or ProblemDetectedLocally reports closure.
    /// </summary>
    private void OnStatusChanged(SteamNetConnectionStatusChangedCallback_t change)
    {
        if (_disposed || _closed) return;
        var handle = change.m_hConn;
        var state = change.m_info.m_eState;
        if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting
            && !_listen.Equals(default(HSteamListenSocket))
            && change.m_info.m_hListenSocket.Equals(_listen))
        {
            var remote = change.m_info.m_identityRemote.GetSteamID64();
            // Refuses every attempt when allowPeer is null, which is the case for clients and the
            // test pair.
            if (!_connection.Equals(default(HSteamNetConnection)) || _allowPeer is null || !_allowPeer(remote))
            {
                SteamNetworkingSockets.CloseConnection(handle, 1000, "Not an admitted lobby member", false);
                return;
            }
            // Stored before accepting so the later Connected event for this handle passes the
            // check below.
            _connection = handle;
            if (SteamNetworkingSockets.AcceptConnection(handle) != EResult.k_EResultOK)
                SignalClosed("Steam rejected the incoming connection.");
        }
        // Events for other handles, such as connections just refused above, stop here.
        if (!handle.Equals(_connection)) return;
        if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected
            && !_nativeConnected)
        {
            NativeConnected();
            return;
        }
        if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer
            || state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally)
            SignalClosed("Steam connection closed (" + change.m_info.m_eEndReason.ToString() + ").");
    }

    internal void Pump()
    {
        if (_disposed || _closed || !_nativeConnected) return;
        // Measured from NativeConnected; for example, native connect at 3.0 s with no matching
        // hello by just past 13.0 s closes the session.
        if (!_connected && _clock.Elapsed.TotalSeconds - _handshakeStarted > 10)
        {
            SignalClosed("Steam session handshake timed out.");
            return;
        }
        var realtime = new SteamNetConnectionRealTimeStatus_t();
        var lanes = new SteamNetConnectionRealTimeLaneStatus_t();
        if (SteamNetworkingSockets.GetConnectionRealTimeStatus(
                _connection, ref realtime, 0, ref lanes) == EResult.k_EResultOK)
        {
            _congested = realtime.m_cbPendingUnreliable > MaximumBufferedBytes;
            // Ping is reported only while Steam's state is Connected and the value is
            // non-negative; otherwise it becomes null.
            PeerPingMilliseconds = realtime.m_eState
                == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected
                    && realtime.m_nPing >= 0
                ? realtime.m_nPing : default(int?);
        }
        else PeerPingMilliseconds = default;
        // If the info call fails, the previous route label stays.
        if (SteamNetworkingSockets.GetConnectionInfo(_connection, out var info))
            Route = (info.m_nFlags & Constants.k_nSteamNetworkConnectionInfoFlags_Relayed) != 0
                ? "relay" : "direct";
        // A negative count means the connection handle is no longer valid.
        int count = SteamNetworkingSockets.ReceiveMessagesOnConnection(_connection, _messages, _messages.Length);
        if (count < 0)
        {
            SignalClosed("Steam receive handle became invalid.");
            return;
        }
        try
        {
            for (int i = 0; i < count && !_disposed; i++)
            {
                var message = Marshal.PtrToStructure<SteamNetworkingMessage_t>(_messages[i]);
                // Messages from another connection, shorter than 6 bytes or larger than MaxFrame
                // are skipped; the finally block still releases them.
                if (!message.m_conn.Equals(_connection) || message.m_cbSize < 6
                    || message.m_cbSize > UdpTunnel.MaxFrame)
                    continue;
                var data = new byte[message.m_cbSize];
                Marshal.Copy(message.m_pData, data, 0, data.Length);
                // Any message of at least 7 bytes beginning with "ROU" is treated as a hello and
                // then compared in full against our own.
                if (IsHello(data))
                {
                    if (!EqualBytes(data, _hello)) { SignalClosed("Steam session protocol/build does not match."); break; }
                    // Repeated matching hellos after the first change nothing, and non-hello data
                    // before the handshake completes is dropped.
                    if (!_connected)
                    {
                        _connected = true;
                        _log("steam_handshake_complete");
                        _onConnected();
                    }
                }
                else if (_connected)
                    _tunnel.ReceiveFrame(data);
            }
        }
        finally
        {
            // Runs even after a break or exception, so every message Steam handed over is released
            // exactly once and its slot cleared.
            for (int i = 0; i < count; i++) { SteamNetworkingMessage_t.Release(_messages[i]); _messages[i] = IntPtr.Zero; }
        }
        // Skipped once the handshake has not completed or the session closed during the loop.
        if (IsConnected) _tunnel.Pump(64);
    }

    /// <summary>
    /// Starts the ten-second handshake window and sends the hello reliably so it is not lost like
    /// unreliable frames could be.
    /// </summary>
    private void NativeConnected()
    {
        _nativeConnected = true;
        _handshakeStarted = _clock.Elapsed.TotalSeconds;
        Marshal.Copy(_hello, 0, _sendBuffer, _hello.Length);
        if (SteamNetworkingSockets.SendMessageToConnection(_connection, _sendBuffer,
                (uint)_hello.Length, Constants.k_nSteamNetworkingSend_ReliableNoNagle, out _) != EResult.k_EResultOK)
            SignalClosed("Steam could not send the session handshake.");
    }

    /// <summary>
    /// Only a cheap prefix test; Pump decides by comparing the full bytes with EqualBytes.
    /// </summary>
    private static bool IsHello(byte[] message)
    {
        return message.Length >= 7
            && message[0] == (byte)'R' && message[1] == (byte)'O' && message[2] == (byte)'U';
    }

    private static bool EqualBytes(byte[] left, byte[] right)
    {
        if (left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }

    /// <summary>
    /// Frames are silently dropped while the handshake is incomplete or the link is congested. OK
    /// and Ignored count as success, LimitExceeded drops the frame without closing, and any other
    /// result closes the session.
    /// </summary>
    private void SendFrame(byte[] frame)
    {
        if (!IsConnected || _congested) return;
        Marshal.Copy(frame, 0, _sendBuffer, frame.Length);
        var result = SteamNetworkingSockets.SendMessageToConnection(
            _connection, _sendBuffer, (uint)frame.Length, Constants.k_nSteamNetworkingSend_UnreliableNoNagle, out _);
        if (result == EResult.k_EResultOK || result == EResult.k_EResultIgnored) return;
        if (result == EResult.k_EResultLimitExceeded)
        {
            return;
        }
        SignalClosed("Steam send failed (" + result.ToString() + ").");
    }

    /// <summary>
    /// Fires at most once and clears connection state and ping before calling onClosed; it leaves
    /// Steam handles open, which only Dispose closes.
    /// </summary>
    private void SignalClosed(string reason)
    {
        if (_closed || _disposed) return;
        _closed = true;
        _connected = false;
        PeerPingMilliseconds = default;
        _onClosed(reason);
    }

    /// <summary>
    /// Safe to call repeatedly; it never invokes onClosed. The status callback is unregistered
    /// before the connection and listen socket are closed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true; _connected = false; PeerPingMilliseconds = default;
        _callback?.Dispose();
        if (!_connection.Equals(default(HSteamNetConnection)))
            SteamNetworkingSockets.CloseConnection(_connection, 1000, "Session ended", false);
        if (!_listen.Equals(default(HSteamListenSocket)))
            SteamNetworkingSockets.CloseListenSocket(_listen);
        _tunnel.Dispose();
        Marshal.FreeHGlobal(_sendBuffer);
    }

    /// <summary>Development-only controlled path over Steam's native loopback pair.</summary>
    internal static void CreateConnectedPairForTest(int backendMaster, int backendGame, Action<string> log,
        out SteamDatagramTransport host, out SteamDatagramTransport client, string hostToken = "socket-pair-test", string clientToken = "socket-pair-test")
    {
        // The loopback pair hands back two already-connected handles, one per side.
        var hostIdentity = new SteamNetworkingIdentity();
        var clientIdentity = new SteamNetworkingIdentity();
        if (!SteamNetworkingSockets.CreateSocketPair(out var hostConnection, out var clientConnection, true,
                ref hostIdentity, ref clientIdentity))
            throw new InvalidOperationException("Steam could not create the native loopback socket pair.");
        SteamDatagramTransport? hostCandidate = null, clientCandidate = null;
        try
        {
    #pragma warning disable CA2000 // ownership transfers into the returned transports.
            // Both transports are built without a status callback or allowPeer and with no-op
            // connect and close callbacks, and each is given its end of the pair directly.
            // NativeConnected on both then sends each hello, so pumping both completes the
            // handshake only when the two tokens match.
            hostCandidate = new SteamDatagramTransport(
                true, backendMaster, backendGame, null, () => { }, _ => { }, log, false, hostToken)
            { _connection = hostConnection };
            clientCandidate = new SteamDatagramTransport(
                false, 0, 0, null, () => { }, _ => { }, log, false, clientToken)
            { _connection = clientConnection };
    #pragma warning restore CA2000
            hostCandidate.NativeConnected();
            clientCandidate.NativeConnected();
            host = hostCandidate;
            client = clientCandidate;
        }
        catch
        {
            // A handle not yet owned by a transport is closed directly; once owned, that
            // transport's Dispose closes it.
            if (hostCandidate is null) SteamNetworkingSockets.CloseConnection(hostConnection, 1000, "Test setup failed", false);
            hostCandidate?.Dispose();
            if (clientCandidate is null) SteamNetworkingSockets.CloseConnection(clientConnection, 1000, "Test setup failed", false);
            clientCandidate?.Dispose();
            throw;
        }
    }
}
