// Stands in for Photon3Unity3D (ExitGames.Client.Photon): Hashtable, PhotonPeer over UDP, wire format (the luxon stand-in compiles it too).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
namespace ExitGames.Client.Photon;
public class Hashtable:Dictionary<object,object>{public new object this[object key]{get=>TryGetValue(key,out object v)?v:null;set=>base[key]=value;}}
public enum PeerStateValue:byte{Disconnected=0,Connecting=1,Connected=3}
public enum ConnectionProtocol:byte{Udp=0}
public enum StatusCode{ExceptionOnConnect=1023,Connect=1024,Disconnect=1025,Exception=1026,TimeoutDisconnect=1040,DisconnectByServerLogic=1043}
public struct SendOptions{public bool Reliability;public static readonly SendOptions SendReliable=new(){Reliability=true};}
public class OperationResponse{public byte OperationCode;public short ReturnCode;public string DebugMessage;public Dictionary<byte,object> Parameters;public object this[byte parameterCode]=>Parameters.GetValueOrDefault(parameterCode);}
public class EventData{public byte Code;public Dictionary<byte,object> Parameters;public object this[byte key]=>Parameters.GetValueOrDefault(key);public int Sender=>this[254] is int a?a:-1;public object CustomData=>this[245];}
public interface IPhotonPeerListener{void OnOperationResponse(OperationResponse operationResponse);void OnStatusChanged(StatusCode statusCode);void OnEvent(EventData eventData);}
public delegate byte[] SerializeMethod(object customObject);
public delegate object DeserializeMethod(byte[] serializedCustomObject);
// A custom-type value not registered here (the server): relayed unchanged.
public sealed class CustomData{public byte Code;public byte[] Data;}
// Values: type code, body. Messages: kind (1 request, 2 response, 3 event), code, return code, debug message, parameters.
public static class Protocol
{
 static readonly Type[] Types={null,typeof(bool),typeof(byte),typeof(int),typeof(float),typeof(string),typeof(byte[]),typeof(Hashtable),typeof(object[])};
 internal static readonly Dictionary<Type,(byte c,SerializeMethod s)> Out=new();
 internal static readonly Dictionary<byte,DeserializeMethod> In=new();
 // 7 is any IDictionary, 9 a typed array, 10 a custom type.
 static int Code(Type t)=>t==null?0:Out.ContainsKey(t)||t==typeof(CustomData)?10:Array.IndexOf(Types,t) is int i&&i>0?i:typeof(IDictionary).IsAssignableFrom(t)?7:t.IsArray?9:throw new ArgumentException("Photon cannot serialize "+t);
 public static void Write(BinaryWriter w,object v){int c=Code(v?.GetType());w.Write((byte)c);if(c==9)w.Write((byte)Code(v.GetType().GetElementType()));Body(w,v,c);}
 static void Body(BinaryWriter w,object v,int c)
 {
  switch(c)
  {
   case 1:w.Write((bool)v);break;case 2:w.Write((byte)v);break;case 3:w.Write((int)v);break;case 4:w.Write((float)v);break;case 5:w.Write((string)v);break;
   case 6:w.Write(((byte[])v).Length);w.Write((byte[])v);break;
   case 7:w.Write(((IDictionary)v).Count);foreach(DictionaryEntry e in (IDictionary)v){Write(w,e.Key);Write(w,e.Value);}break;
   case 8:w.Write(((object[])v).Length);foreach(object x in (object[])v)Write(w,x);break;
   case 9:int ec=Code(v.GetType().GetElementType());w.Write(((Array)v).Length);foreach(object x in (Array)v)Body(w,x,ec);break;
   case 10:var (k,d)=v is CustomData cd?(cd.Code,cd.Data):(Out[v.GetType()].c,Out[v.GetType()].s(v));w.Write(k);w.Write(d.Length);w.Write(d);break;
  }
 }
 public static object Read(BinaryReader r)=>Body(r,r.ReadByte());
 static object Body(BinaryReader r,int c)
 {
  switch(c)
  {
   case 0:return null;case 1:return r.ReadBoolean();case 2:return r.ReadByte();case 3:return r.ReadInt32();case 4:return r.ReadSingle();case 5:return r.ReadString();
   case 6:return r.ReadBytes(r.ReadInt32());
   // Every dictionary reads back as a Hashtable here, whereas Photon restores a typed Dictionary
   // as its own type.
   case 7:var h=new Hashtable();for(int n=r.ReadInt32();n>0;n--){object k=Read(r);h[k]=Read(r);}return h;
   case 8:case 9:
    int ec=c==9?r.ReadByte():0;var o=new object[r.ReadInt32()];for(int i=0;i<o.Length;i++)o[i]=c==8?Read(r):Body(r,ec);
    if(c==8)return o;
    var a=Array.CreateInstance(ec<9?Types[ec]:o.Length>0?o[0].GetType():typeof(object),o.Length);Array.Copy(o,a,o.Length);return a;
   default:byte cc=r.ReadByte();byte[] d=r.ReadBytes(r.ReadInt32());return In.TryGetValue(cc,out var f)?f(d):new CustomData{Code=cc,Data=d};
  }
 }
 public static byte[] Pack(byte kind,byte code,short ret,string message,Dictionary<byte,object> p)
 {
  var m=new MemoryStream();var w=new BinaryWriter(m);w.Write(kind);w.Write(code);w.Write(ret);Write(w,message);w.Write((byte)p.Count);
  foreach(var e in p){w.Write(e.Key);Write(w,e.Value);}
  return m.ToArray();
 }
 public static (byte kind,byte code,short ret,string message,Dictionary<byte,object> p) Unpack(byte[] b)
 {
  var r=new BinaryReader(new MemoryStream(b));byte kind=r.ReadByte(),code=r.ReadByte();short ret=r.ReadInt16();string m=(string)Read(r);
  var p=new Dictionary<byte,object>();for(int n=r.ReadByte();n>0;n--)p[r.ReadByte()]=Read(r);
  return (kind,code,ret,m,p);
 }
}
// Reliable ordered messages over datagrams: 1 connect (+MTU), 2 connected, 3 fragment (seq, last, bytes), 4 ack,
// 5 ping, 6 pong, 7 disconnect. No datagram exceeds Mtu; fragments are resent until acked (a tunnel may drop some).
public sealed class Channel
{
 public static long Now=>Environment.TickCount64;
 public Action<byte[]> Send;public int Mtu=1200,Timeout=10000,Rtt;public long Heard=Now;
 public readonly Queue<byte[]> Inbox=new();
 uint _out,_in;int _pings;long _pinged;readonly MemoryStream _asm=new();
 readonly SortedDictionary<uint,(byte[] d,long[] at)> _unacked=new();readonly Dictionary<uint,byte[]> _early=new();
 public void Enqueue(byte[] message)
 {
  int n=0;
  do{int len=Math.Min(Mtu-6,message.Length-n);var d=new byte[len+6];d[0]=3;BitConverter.GetBytes(++_out).CopyTo(d,1);Array.Copy(message,n,d,6,len);n+=len;d[5]=(byte)(n>=message.Length?1:0);_unacked[_out]=(d,new long[1]);}
  while(n<message.Length);
 }
 public void Flush(long now){int sent=0;foreach(var u in _unacked.Values)if(sent<64&&now-u.at[0]>=200+Rtt){u.at[0]=now;Send(u.d);sent++;}}
 public void Ping(long now){if(now-_pinged<1000)return;_pinged=now;var d=new byte[9];d[0]=5;BitConverter.GetBytes(now).CopyTo(d,1);Send(d);}
 public void Receive(byte[] d,long now)
 {
  Heard=now;uint seq=d.Length>=5?BitConverter.ToUInt32(d,1):0;
  switch(d[0])
  {
   case 3:
    Send(new byte[]{4,d[1],d[2],d[3],d[4]});if(seq>_in)_early[seq]=d;
    while(_early.Remove(_in+1,out byte[] f)){_in++;_asm.Write(f,6,f.Length-6);if(f[5]==1){Inbox.Enqueue(_asm.ToArray());_asm.SetLength(0);}}
    break;
   case 4:_unacked.Remove(seq);break;
   case 5:d[0]=6;Send(d);break;
   case 6:long s=now-BitConverter.ToInt64(d,1);Rtt=(int)(_pings++==0?s:(Rtt*3+s)/4);break;
  }
 }
}
public class PhotonPeer
{
 readonly IPhotonPeerListener _listener;Socket _socket;Channel _ch;long _started,_hello;
 readonly Queue<Action> _queue=new();readonly byte[] _buf=new byte[65536];
 public PhotonPeer(IPhotonPeerListener listener,ConnectionProtocol protocolType){_listener=listener;}
 public PeerStateValue PeerState{get;private set;}
 public int MaximumTransferUnit{get;set;}=1200;
 public int DisconnectTimeout{get;set;}=10000;
 public int RoundTripTime=>_ch?.Rtt??0;
 public string ServerAddress{get;private set;}
 /// <summary>
 /// A type or code registered again overwrites the old one, and the result is always true; Photon's
 /// RegisterType returns false when the type or code is already registered.
 /// </summary>
 public static bool RegisterType(Type customType,byte code,SerializeMethod serializeMethod,DeserializeMethod constructor){Protocol.Out[customType]=(code,serializeMethod);Protocol.In[code]=constructor;return true;}
 public virtual bool Connect(string serverAddress,string applicationName)
 {
  if(_socket!=null)return false;
  // Only a literal IPv4 address with a port is accepted in this stub, while Photon also resolves
  // host names.
  try{int i=serverAddress.LastIndexOf(':');_socket=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);_socket.Connect(IPAddress.Parse(serverAddress[..i]),int.Parse(serverAddress[(i+1)..]));}
  catch(Exception){_socket?.Dispose();_socket=null;return false;}
  ServerAddress=serverAddress;_ch=new Channel{Send=Out,Mtu=MaximumTransferUnit,Timeout=DisconnectTimeout};
  PeerState=PeerStateValue.Connecting;_started=Channel.Now;_hello=0;return true;
 }
 public virtual void Disconnect(){Out(new byte[]{7});Close(StatusCode.Disconnect);}
 void Out(byte[] d){try{_socket?.Send(d);}catch(SocketException){Fail();}}
 void Fail()=>Close(PeerState==PeerStateValue.Connecting?StatusCode.ExceptionOnConnect:StatusCode.Exception);
 // The status is queued behind whatever arrived before it.
 void Close(StatusCode code){if(_socket==null)return;_socket.Dispose();_socket=null;PeerState=PeerStateValue.Disconnected;_queue.Enqueue(()=>_listener.OnStatusChanged(code));}
 void Receive()
 {
  try
  {
   while(_socket!=null&&_socket.Poll(0,SelectMode.SelectRead))
   {
    byte[] d=_buf[.._socket.Receive(_buf)];
    if(d.Length==0)continue;
    if(d[0]==2&&PeerState==PeerStateValue.Connecting){PeerState=PeerStateValue.Connected;_ch.Heard=Channel.Now;_queue.Enqueue(()=>_listener.OnStatusChanged(StatusCode.Connect));}
    else if(d[0]==7)Close(StatusCode.DisconnectByServerLogic);
    else if(PeerState==PeerStateValue.Connected)_ch.Receive(d,Channel.Now);
   }
  }
  catch(SocketException){Fail();}
  while(_ch?.Inbox.Count>0)
  {
   var (kind,code,ret,message,p)=Protocol.Unpack(_ch.Inbox.Dequeue());
   _queue.Enqueue(kind==2?()=>_listener.OnOperationResponse(new OperationResponse{OperationCode=code,ReturnCode=ret,DebugMessage=message,Parameters=p}):()=>_listener.OnEvent(new EventData{Code=code,Parameters=p}));
  }
 }
 // Dispatches one message or status change; true while more are queued.
 public virtual bool DispatchIncomingCommands(){Receive();if(_queue.Count==0)return false;_queue.Dequeue()();return _queue.Count>0;}
 // Handshake, then keep-alive pings and (re)sent fragments; a server silent for DisconnectTimeout is lost.
 public virtual bool SendOutgoingCommands()
 {
  if(_socket==null)return false;
  long now=Channel.Now;
  if(PeerState==PeerStateValue.Connecting){if(now-_hello>=500){_hello=now;Out(new byte[]{1,(byte)MaximumTransferUnit,(byte)(MaximumTransferUnit>>8)});}}
  else{_ch.Ping(now);_ch.Flush(now);}
  if(now-(PeerState==PeerStateValue.Connecting?_started:_ch.Heard)>DisconnectTimeout)Close(StatusCode.TimeoutDisconnect);
  // Always false in this stub, while Photon returns true as long as commands are still waiting to
  // be sent.
  return false;
 }
 /// <summary>
 /// sendOptions is ignored, so every operation goes reliable and ordered; Photon can also send
 /// unreliably.
 /// </summary>
 public virtual bool SendOperation(byte operationCode,Dictionary<byte,object> operationParameters,SendOptions sendOptions)
 {
  if(PeerState!=PeerStateValue.Connected)return false;
  _ch.Enqueue(Protocol.Pack(1,operationCode,0,null,operationParameters));return true;
 }
}
