// Stands in for Photon Realtime (Photon.Realtime): the LoadBalancing client (master server, then game server) and the room it keeps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
namespace Photon.Realtime;
public enum ClientState{PeerCreated,Authenticating,DisconnectingFromMasterServer,ConnectingToGameServer,ConnectedToGameServer,Joining,Joined,Leaving,DisconnectingFromGameServer,ConnectingToMasterServer,Disconnecting,Disconnected,ConnectedToMasterServer}
public enum DisconnectCause{None,ExceptionOnConnect,ServerAddressInvalid,Exception,ClientTimeout,DisconnectByServerLogic,DisconnectByClientLogic}
public enum AuthModeOption{Auth}
public enum ReceiverGroup:byte{Others,All,MasterClient}
public class AuthenticationValues{public AuthenticationValues(string userId){UserId=userId;}public string UserId{get;set;}}
public class AppSettings{public string AppIdRealtime,AppVersion,Server;public int Port;public bool UseNameServer=true,EnableProtocolFallback=true,EnableLobbyStatistics;public ConnectionProtocol Protocol;public AuthModeOption AuthMode;}
public struct PhotonPortDefinition{public ushort MasterServerPort,GameServerPort;}
public class TypedLobby{public static readonly TypedLobby Default=new();}
public class WebFlags{}
public class OperationCode{public const byte CreateGame=227,JoinGame=226;}
public class EnterRoomParams{public string RoomName;public RoomOptions RoomOptions;}
public class RaiseEventOptions{public ReceiverGroup Receivers;}
public class RoomOptions{public bool IsVisible=true,IsOpen=true;public byte MaxPlayers;public Hashtable CustomRoomProperties;}
public class Player
{
 readonly LoadBalancingClient _c;
 internal Player(LoadBalancingClient c,int actor,bool local){_c=c;ActorNumber=actor;IsLocal=local;}
 public int ActorNumber{get;internal set;}
 public bool IsLocal{get;}
 public Hashtable CustomProperties{get;}=new();
 /// <summary>
 /// expectedValues and webFlags are ignored in this stub, so no compare-and-set takes place; Photon
 /// sends expectedValues, and the server then applies the change only when the current values match
 /// them.
 /// </summary>
 public bool SetCustomProperties(Hashtable propertiesToSet,Hashtable expectedValues=null,WebFlags webFlags=null)=>_c.SetProperties(ActorNumber,propertiesToSet,this);
 // String keys are custom properties (null removes one); byte keys are Photon's.
 internal static void Merge(Hashtable into,Hashtable h){foreach(var e in h??new())if(e.Key is not byte)if(e.Value==null)into.Remove(e.Key);else into[e.Key]=e.Value;}
}
public class Room
{
 readonly LoadBalancingClient _c;
 internal Room(LoadBalancingClient c,string name){_c=c;Name=name;}
 public string Name{get;}
 public Dictionary<int,Player> Players{get;}=new();
 public int PlayerCount=>Players.Count;
 // As the server reports it (GamePropertyKey 255); 0 means no limit.
 public byte MaxPlayers{get;private set;}
 public bool IsOpen{get;private set;}=true;
 public Hashtable CustomProperties{get;}=new();
 public int MasterClientId=>Players.Count==0?0:Players.Keys.Min();
 public Player GetPlayer(int id)=>Players.GetValueOrDefault(id);
 internal void Apply(Hashtable h){Player.Merge(CustomProperties,h);if(h?[(byte)255] is byte m)MaxPlayers=m;if(h?[(byte)253] is bool o)IsOpen=o;}
}
public class LoadBalancingPeer:PhotonPeer
{
 public LoadBalancingPeer(IPhotonPeerListener listener,ConnectionProtocol protocolType):base(listener,protocolType){}
 // Capacity only as an int (GamePropertyKey 243), open/visible only as bits 1/2 of an int under 191: not what the hosted server reads.
 [MethodImpl(MethodImplOptions.NoInlining)]
 public void RoomOptionsToOpParameters(Dictionary<byte,object> op,RoomOptions roomOptions,bool usePropertiesKey=false)
 {
  var t=new Hashtable();foreach(var e in roomOptions.CustomRoomProperties??new())t[e.Key]=e.Value;
  t[(byte)243]=(int)roomOptions.MaxPlayers;op[usePropertiesKey?(byte)251:(byte)248]=t;
  op[191]=(roomOptions.IsOpen?1:0)|(roomOptions.IsVisible?2:0);
 }
}
// The master answers create/join with the game server's address; the client reconnects there (ServerPortOverrides
// replace ports) and enters the room. Callbacks go by name to the targets.
public class LoadBalancingClient:IPhotonPeerListener
{
 readonly List<object> _targets=new();bool _onGame,_create;string _game,_room;RoomOptions _options;
 public LoadBalancingClient(){LoadBalancingPeer=new(this,ConnectionProtocol.Udp);LocalPlayer=new(this,-1,true);}
 public LoadBalancingPeer LoadBalancingPeer{get;}
 public string AppId{get;set;}
 public string AppVersion{get;set;}
 public AuthenticationValues AuthValues{get;set;}
 public PhotonPortDefinition ServerPortOverrides{get;set;}
 public string MasterServerAddress{get;set;}
 public string CurrentServerAddress=>LoadBalancingPeer.ServerAddress;
 public ClientState State{get;private set;}
 public DisconnectCause DisconnectedCause{get;private set;}
 public Room CurrentRoom{get;private set;}
 public Player LocalPlayer{get;}
 public bool IsConnected=>State!=ClientState.PeerCreated&&State!=ClientState.Disconnected;
 public bool InRoom=>State==ClientState.Joined;
 public event Action<OperationResponse> OpResponseReceived;
 public event Action<EventData> EventReceived;
 /// <summary>
 /// The target is added at once in this stub; Photon queues additions and removals and applies them
 /// before it next calls the targets.
 /// </summary>
 public void AddCallbackTarget(object target){if(!_targets.Contains(target))_targets.Add(target);}
 public void RemoveCallbackTarget(object target)=>_targets.Remove(target);
 // Targets removed meanwhile, or destroyed (equal to null as Unity objects are), are skipped.
 void Call(string name,params object[] args){foreach(object t in _targets.ToArray())if(_targets.Contains(t)&&!t.Equals(null))t.GetType().GetMethod(name)?.Invoke(t,args);}
 public bool ConnectToMasterServer(){if(IsConnected)return false;DisconnectedCause=DisconnectCause.None;return Go(false);}
 bool Go(bool game)
 {
  _onGame=game;string a=game?_game:MasterServerAddress;ushort port=game?ServerPortOverrides.GameServerPort:ServerPortOverrides.MasterServerPort;
  if(a!=null&&port!=0)a=a[..(a.LastIndexOf(':')+1)]+port;
  if(a==null||!LoadBalancingPeer.Connect(a,AppId))return false;
  State=game?ClientState.ConnectingToGameServer:ClientState.ConnectingToMasterServer;return true;
 }
 public void Disconnect()
 {
  if(!IsConnected)return;
  State=ClientState.Disconnecting;
  if(LoadBalancingPeer.PeerState==PeerStateValue.Disconnected)Lost(DisconnectCause.DisconnectByClientLogic);else LoadBalancingPeer.Disconnect();
 }
 void Lost(DisconnectCause cause){State=ClientState.Disconnected;DisconnectedCause=cause;CurrentRoom=null;LocalPlayer.ActorNumber=-1;Call("OnDisconnected",cause);}
 public bool OpCreateRoom(EnterRoomParams enterRoomParams)=>Enter(true,enterRoomParams);
 public bool OpJoinRoom(EnterRoomParams enterRoomParams)=>Enter(false,enterRoomParams);
 bool Enter(bool create,EnterRoomParams p)
 {
  if(State!=ClientState.ConnectedToMasterServer)return false;
  _create=create;_room=p.RoomName;_options=p.RoomOptions??new();
  if(!SendEnter())return false;
  State=ClientState.Joining;return true;
 }
 bool SendEnter()
 {
  var op=new Dictionary<byte,object>();if(_room!=null)op[255]=_room;
  if(_create)LoadBalancingPeer.RoomOptionsToOpParameters(op,_options,_onGame);
  var props=new Hashtable();foreach(var e in LocalPlayer.CustomProperties)props[e.Key]=e.Value;op[249]=props;
  return LoadBalancingPeer.SendOperation(_create?OperationCode.CreateGame:OperationCode.JoinGame,op,SendOptions.SendReliable);
 }
 // In a room the change applies when the server broadcasts it; outside one the local player keeps it for the next join.
 internal bool SetProperties(int actor,Hashtable props,Player local)
 {
  if(props==null)return false;
  if(!InRoom){if(local!=null)Player.Merge(local.CustomProperties,props);return local!=null;}
  return LoadBalancingPeer.SendOperation(252,new(){{254,actor},{251,props}},SendOptions.SendReliable);
 }
 public bool OpRaiseEvent(byte eventCode,object customEventContent,RaiseEventOptions raiseEventOptions,SendOptions sendOptions)
 {
  var o=raiseEventOptions??new();
  return InRoom&&LoadBalancingPeer.SendOperation(253,new(){{244,eventCode},{245,customEventContent},{246,(byte)o.Receivers}},sendOptions);
 }
 public void OnStatusChanged(StatusCode statusCode)
 {
  if(statusCode==StatusCode.Connect){State=ClientState.Authenticating;LoadBalancingPeer.SendOperation(230,new(){{224,AppId},{220,AppVersion},{225,AuthValues?.UserId}},SendOptions.SendReliable);return;}
  bool toGame=State==ClientState.DisconnectingFromMasterServer;
  if(statusCode==StatusCode.Disconnect&&(toGame||State is ClientState.Leaving or ClientState.DisconnectingFromGameServer))
  {
   if(CurrentRoom!=null){CurrentRoom=null;LocalPlayer.ActorNumber=-1;Call("OnLeftRoom");}
   if(!Go(toGame))Lost(DisconnectCause.ServerAddressInvalid);
   return;
  }
  Lost(statusCode switch{StatusCode.Disconnect=>DisconnectCause.DisconnectByClientLogic,StatusCode.TimeoutDisconnect=>DisconnectCause.ClientTimeout,StatusCode.DisconnectByServerLogic=>DisconnectCause.DisconnectByServerLogic,StatusCode.ExceptionOnConnect=>DisconnectCause.ExceptionOnConnect,_=>DisconnectCause.Exception});
 }
 public void OnOperationResponse(OperationResponse r)
 {
  byte op=r.OperationCode;
  if(op==230&&!_onGame){State=ClientState.ConnectedToMasterServer;Call("OnConnectedToMaster");}
  else if(op==230){State=ClientState.ConnectedToGameServer;if(SendEnter())State=ClientState.Joining;}
  else if(op is OperationCode.CreateGame or OperationCode.JoinGame&&r.ReturnCode!=0)
  {
   if(_onGame){State=ClientState.DisconnectingFromGameServer;LoadBalancingPeer.Disconnect();}else State=ClientState.ConnectedToMasterServer;
   Call(_create?"OnCreateRoomFailed":"OnJoinRoomFailed",r.ReturnCode,r.DebugMessage);
  }
  else if(op is OperationCode.CreateGame or OperationCode.JoinGame&&!_onGame){_game=r[230] as string;_room=r[255] as string??_room;State=ClientState.DisconnectingFromMasterServer;LoadBalancingPeer.Disconnect();}
  else if(op is OperationCode.CreateGame or OperationCode.JoinGame)
  {
   var room=new Room(this,_room);room.Apply(r[248] as Hashtable);LocalPlayer.ActorNumber=(int)r[254];LocalPlayer.CustomProperties.Clear();
   foreach(var e in (Hashtable)r[249]){var p=(int)e.Key==LocalPlayer.ActorNumber?LocalPlayer:new Player(this,(int)e.Key,false);Player.Merge(p.CustomProperties,e.Value as Hashtable);room.Players[p.ActorNumber]=p;}
   CurrentRoom=room;State=ClientState.Joined;
   if(_create)Call("OnCreatedRoom");
   Call("OnJoinedRoom");
  }
  OpResponseReceived?.Invoke(r);
 }
 // Join 255, Leave 254 and PropertiesChanged 253 update the room first; every event is then passed on.
 public void OnEvent(EventData e)
 {
  Room room=CurrentRoom;int actor=e.Sender;
  if(room!=null&&e.Code==255&&!room.Players.ContainsKey(actor)){var p=room.Players[actor]=new(this,actor,false);Player.Merge(p.CustomProperties,e[249] as Hashtable);Call("OnPlayerEnteredRoom",p);}
  if(room!=null&&e.Code==254&&room.Players.Remove(actor,out Player left))
  {
   Call("OnPlayerLeftRoom",left);
   // The master client is the lowest actor number present: a lower leaver was it.
   if(room.PlayerCount>0&&actor<room.MasterClientId)Call("OnMasterClientSwitched",room.GetPlayer(room.MasterClientId));
  }
  if(room!=null&&e.Code==253)
  {
   var h=e[251] as Hashtable;int a=e[253] is int x?x:0;Player t=room.GetPlayer(a);
   if(a==0){room.Apply(h);Call("OnRoomPropertiesUpdate",h);}else if(t!=null){Player.Merge(t.CustomProperties,h);Call("OnPlayerPropertiesUpdate",t,h);}
  }
  EventReceived?.Invoke(e);
 }
}
