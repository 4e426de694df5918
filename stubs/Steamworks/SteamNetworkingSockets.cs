// Stand-in for Steamworks.NET's SteamNetworkingSockets: P2P connections between local users, one loopback UDP socket each.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using static Steamworks.SteamAPI;
using S=Steamworks.ESteamNetworkingConnectionState;
namespace Steamworks;

public static class SteamNetworkingSockets
{
    // A datagram is [kind][receiver's handle u32][sender's handle u32][body].
    const byte Connect=1,Accept=2,Data=3,Close=4,Ping=5,Pong=6;
    const S Connecting=S.k_ESteamNetworkingConnectionState_Connecting,Connected=S.k_ESteamNetworkingConnectionState_Connected;
    sealed class Conn{public uint Handle,Remote,Listen;public int Reason,Ping=-1;public long Sent;public ulong Peer;public IPEndPoint To;public S State;public double Heard,Tried;public Queue<byte[]> Inbox=new();}
    static readonly Dictionary<uint,Conn> Conns=new();
    static readonly Stopwatch Clock=Stopwatch.StartNew();
    static readonly byte[] Buffer=new byte[65536];
    static Socket _socket;
    static uint _next,_listen;
    static int _listenPort;
    static double Now=>Clock.Elapsed.TotalSeconds;
    internal static IPEndPoint Start()
    {
        if(_socket==null){_socket=new(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp){Blocking=false,ReceiveBufferSize=1<<20};_socket.Bind(new IPEndPoint(IPAddress.Loopback,0));}
        return (IPEndPoint)_socket.LocalEndPoint;
    }
    static Conn Add(Conn c){c.Handle=++_next;c.Heard=Now;return Conns[c.Handle]=c;}
    static void Send(Conn c,byte kind,params byte[][] body)
    {
        try{if(c.To!=null) _socket?.SendTo(body.Aggregate(new[]{kind}.Concat(BitConverter.GetBytes(c.Remote)).Concat(BitConverter.GetBytes(c.Handle)),(all,part)=>all.Concat(part)).ToArray(),c.To);}
        catch(SocketException){}
    }
    static void Status(Conn c,S state,int reason=0){S old=c.State;c.State=state;c.Reason=reason;Post(new SteamNetConnectionStatusChangedCallback_t{m_hConn=new(c.Handle),m_info=Info(c),m_eOldState=old});}
    static SteamNetConnectionInfo_t Info(Conn c){var info=new SteamNetConnectionInfo_t{m_hListenSocket=new(c.Listen),m_eState=c.State,m_eEndReason=c.Reason};info.m_identityRemote.SetSteamID64(c.Peer);return info;}
    // Reads pending datagrams, then runs keep-alives (they measure the ping) and timeouts.
    internal static void Poll()
    {
        EndPoint from=new IPEndPoint(IPAddress.Any,0);
        for(int length;;)
        {
            try{if(_socket==null || _socket.Available==0) break;length=_socket.ReceiveFrom(Buffer,ref from);}catch(SocketException){break;}
            if(length>=9) Receive(Buffer[..length],(IPEndPoint)from);
        }
        foreach(Conn c in Conns.Values.Where(c=>c.State<=Connected).ToArray())
        {
            // As in Steam, 10 s of silence (or an unanswered connect) is a problem detected locally.
            if(Now-c.Heard>10) Status(c,S.k_ESteamNetworkingConnectionState_ProblemDetectedLocally,5003);
            else if(c.State==Connected && Now-c.Tried>1){c.Tried=Now;Send(c,Ping,BitConverter.GetBytes(Clock.ElapsedTicks));}
        }
    }
    static void Receive(byte[] d,IPEndPoint from)
    {
        uint to=BitConverter.ToUInt32(d,1),sender=BitConverter.ToUInt32(d,5);
        if(d[0]==Connect && d.Length>=21)
        {
            var c=new Conn{Remote=sender,Peer=BitConverter.ToUInt64(d,9),To=from};
            if(_listen!=0 && BitConverter.ToInt32(d,17)==_listenPort){c.Listen=_listen;Status(Add(c),Connecting);}
            else Send(c,Close,BitConverter.GetBytes(4000));// nobody listens there
        }
        else if(Conns.TryGetValue(to,out Conn c) && from.Equals(c.To) && (c.Remote==0 || c.Remote==sender) && c.State<=Connected)
        {
            c.Heard=Now;
            if(d[0]==Accept && c.State==Connecting){c.Remote=sender;Status(c,Connected);}
            else if(d[0]==Data && c.State==Connected) c.Inbox.Enqueue(d[9..]);
            else if(d[0]==Close && d.Length>=13) Status(c,S.k_ESteamNetworkingConnectionState_ClosedByPeer,BitConverter.ToInt32(d,9));
            else if(d[0]==Ping) Send(c,Pong,d[9..]);
            else if(d[0]==Pong && d.Length>=17) c.Ping=(int)((Clock.ElapsedTicks-BitConverter.ToInt64(d,9))*1000/Stopwatch.Frequency);
        }
    }
    static bool Find(HSteamNetConnection handle,out Conn c)=>Conns.TryGetValue(handle.m_HSteamNetConnection,out c);
    /// <summary>
    /// Only one listen socket can be open at a time, so a second virtual port gets the default
    /// handle. Steam allows a listen socket per virtual port.
    /// </summary>
    public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort,int nOptions,SteamNetworkingConfigValue_t[] pOptions)
    {
        if(User==0 || _listen!=0) return default;
        _listenPort=nLocalVirtualPort;return new(_listen=++_next);
    }
    public static bool CloseListenSocket(HSteamListenSocket hSocket){if(_listen==0 || hSocket.m_HSteamListenSocket!=_listen) return false;_listen=0;return true;}
    public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote,int nRemoteVirtualPort,int nOptions,SteamNetworkingConfigValue_t[] pOptions)
    {
        if(User==0) return default;
        // The friend's endpoint is in its user file; without one the connect times out.
        IPEndPoint.TryParse(Read(UserFile(identityRemote.GetSteamID64()))??"",out IPEndPoint to);
        Conn c=Add(new Conn{Peer=identityRemote.GetSteamID64(),To=to,State=Connecting});
        Send(c,Connect,BitConverter.GetBytes(User),BitConverter.GetBytes(nRemoteVirtualPort));return new(c.Handle);
    }
    public static EResult AcceptConnection(HSteamNetConnection hConn)
    {
        if(!Find(hConn,out Conn c) || c.Listen==0) return EResult.k_EResultInvalidParam;
        if(c.State!=Connecting) return EResult.k_EResultInvalidState;
        Send(c,Accept);Status(c,Connected);return EResult.k_EResultOK;
    }
    /// <summary>
    /// pszDebug and bEnableLinger are ignored, and only nReason reaches the peer.
    /// </summary>
    public static bool CloseConnection(HSteamNetConnection hPeer,int nReason,string pszDebug,bool bEnableLinger)
    {
        if(!Find(hPeer,out Conn c)) return false;
        Conns.Remove(c.Handle);
        if(c.State<=Connected) Send(c,Close,BitConverter.GetBytes(nReason));
        return true;
    }
    /// <summary>
    /// nSendFlags is ignored. Each message is one UDP datagram with no resend or ordering, even
    /// when a reliable flag is passed, unlike Steam, which guarantees delivery and order for
    /// reliable sends.
    /// </summary>
    public static EResult SendMessageToConnection(HSteamNetConnection hConn,IntPtr pData,uint cbData,int nSendFlags,out long pOutMessageNumber)
    {
        pOutMessageNumber=0;
        if(!Find(hConn,out Conn c)) return EResult.k_EResultInvalidParam;
        if(c.State!=Connected) return EResult.k_EResultInvalidState;
        // One datagram carries a message (Steam would fragment up to 512 KB).
        if(cbData>60000) return EResult.k_EResultLimitExceeded;
        byte[] data=new byte[cbData];Marshal.Copy(pData,data,0,data.Length);
        pOutMessageNumber=++c.Sent;Send(c,Data,data);return EResult.k_EResultOK;
    }
    public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn,IntPtr[] ppOutMessages,int nMaxMessages)
    {
        Poll();
        if(!Find(hConn,out Conn c)) return -1;
        int count=0;
        for(;count<Math.Min(nMaxMessages,ppOutMessages.Length) && c.Inbox.TryDequeue(out byte[] data);count++)
        {
            int head=Marshal.SizeOf<SteamNetworkingMessage_t>();
            IntPtr block=ppOutMessages[count]=Marshal.AllocHGlobal(head+data.Length);
            Marshal.StructureToPtr(new SteamNetworkingMessage_t{m_pData=block+head,m_cbSize=data.Length,m_conn=hConn},block,false);
            Marshal.Copy(data,0,block+head,data.Length);
        }
        return count;
    }
    // Messages leave at once, so nothing is ever pending.
    public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn,ref SteamNetConnectionRealTimeStatus_t pStatus,int nLanes,ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
    {
        if(!Find(hConn,out Conn c)) return EResult.k_EResultInvalidParam;
        pStatus=new(){m_eState=c.State,m_nPing=c.Ping};return EResult.k_EResultOK;
    }
    /// <summary>
    /// m_nFlags is never set, so a connection never reports itself as relayed.
    /// </summary>
    public static bool GetConnectionInfo(HSteamNetConnection hConn,out SteamNetConnectionInfo_t pInfo){pInfo=Find(hConn,out Conn c)?Info(c):default;return c!=null;}
    // Two ends over this process's own socket (bUseNetworkLoopback); no SteamAPI.Init needed.
    public static bool CreateSocketPair(out HSteamNetConnection pOutConnection1,out HSteamNetConnection pOutConnection2,bool bUseNetworkLoopback,ref SteamNetworkingIdentity pIdentity1,ref SteamNetworkingIdentity pIdentity2)
    {
        Conn one=Add(new Conn{State=Connected,Peer=pIdentity2.GetSteamID64(),To=Start()}),two=Add(new Conn{State=Connected,Peer=pIdentity1.GetSteamID64(),To=one.To,Remote=one.Handle});
        one.Remote=two.Handle;pOutConnection1=new(one.Handle);pOutConnection2=new(two.Handle);return true;
    }
}
