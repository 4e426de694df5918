// Stands in for PUN 2 (Photon.Pun): PhotonNetwork, PhotonView RPCs and networked instantiation, pumped by a hidden handler each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Hashtable=ExitGames.Client.Photon.Hashtable;
namespace Photon.Pun;
public enum RpcTarget{All,Others,MasterClient,AllBuffered,OthersBuffered,AllViaServer}
[AttributeUsage(AttributeTargets.Method)]public sealed class PunRPC:Attribute{}
public interface IPunPrefabPool{GameObject Instantiate(string prefabId,Vector3 position,Quaternion rotation);void Destroy(GameObject gameObject);}
public static class PhotonNetwork
{
 public const int MAX_VIEW_IDS=1000;
 public static readonly LoadBalancingClient NetworkingClient=new();
 // Set by the game: networked objects are made and destroyed through it.
 public static IPunPrefabPool PrefabPool{get;set;}
 public static string GameVersion{get;set;}
 static readonly Dictionary<int,PhotonView> Views=new();static int _lastId;
 static PhotonNetwork()
 {
   Floats<Vector2>('W');Floats<Vector3>('V');Floats<Quaternion>('Q');
  NetworkingClient.EventReceived+=OnEvent;
  var handler=new GameObject("PhotonMono");UnityEngine.Object.DontDestroyOnLoad(handler);handler.AddComponent<PhotonHandler>();
 }
 // Unity's vectors travel as their float fields.
 static void Floats<T>(char code){var f=typeof(T).GetFields(BindingFlags.Public|BindingFlags.Instance);PhotonPeer.RegisterType(typeof(T),(byte)code,o=>f.SelectMany(x=>BitConverter.GetBytes((float)x.GetValue(o))).ToArray(),b=>{object o=default(T);for(int i=0;i<f.Length;i++)f[i].SetValue(o,BitConverter.ToSingle(b,i*4));return o;});}
 public static ClientState NetworkClientState=>NetworkingClient.State;
 public static bool IsConnected=>NetworkingClient.IsConnected;
 public static bool InRoom=>NetworkingClient.InRoom;
 public static Room CurrentRoom=>NetworkingClient.CurrentRoom;
 public static Player LocalPlayer=>NetworkingClient.LocalPlayer;
 public static bool IsMasterClient=>InRoom&&CurrentRoom.MasterClientId==LocalPlayer.ActorNumber;
 public static string ServerAddress=>NetworkingClient.CurrentServerAddress;
 public static PhotonPortDefinition ServerPortOverrides{get=>NetworkingClient.ServerPortOverrides;set=>NetworkingClient.ServerPortOverrides=value;}
 public static AuthenticationValues AuthValues{get=>NetworkingClient.AuthValues;set=>NetworkingClient.AuthValues=value;}
 public static int GetPing()=>NetworkingClient.LoadBalancingPeer.RoundTripTime;
 /// <summary>
 /// startInOfflineMode is ignored in this stub, while PUN switches to offline mode when it is true.
 /// </summary>
 public static bool ConnectUsingSettings(AppSettings appSettings,bool startInOfflineMode=false)
 {
  if(IsConnected||string.IsNullOrEmpty(appSettings.Server))return false;
  NetworkingClient.AppId=appSettings.AppIdRealtime;NetworkingClient.AppVersion=GameVersion=appSettings.AppVersion;
  NetworkingClient.MasterServerAddress=appSettings.Server+":"+(appSettings.Port==0?5055:appSettings.Port);
  return NetworkingClient.ConnectToMasterServer();
 }
 /// <summary>
 /// In this stub typedLobby and expectedUsers are ignored, while PUN sends both with the create
 /// request.
 /// </summary>
 public static bool CreateRoom(string roomName,RoomOptions roomOptions=null,TypedLobby typedLobby=null,string[] expectedUsers=null)=>NetworkingClient.OpCreateRoom(new(){RoomName=roomName,RoomOptions=roomOptions});
 /// <summary>
 /// expectedUsers is ignored here, while PUN passes it with the join request.
 /// </summary>
 public static bool JoinRoom(string roomName,string[] expectedUsers=null)=>NetworkingClient.OpJoinRoom(new(){RoomName=roomName});
 public static void Disconnect()=>NetworkingClient.Disconnect();
 public static void AddCallbackTarget(object target)=>NetworkingClient.AddCallbackTarget(target);
 public static void RemoveCallbackTarget(object target)=>NetworkingClient.RemoveCallbackTarget(target);
 public static bool RaiseEvent(byte eventCode,object eventContent,RaiseEventOptions raiseEventOptions,SendOptions sendOptions)=>NetworkingClient.OpRaiseEvent(eventCode,eventContent,raiseEventOptions,sendOptions);
 internal static void Register(PhotonView view,int old){if(Views.GetValueOrDefault(old) is PhotonView v&&ReferenceEquals(v,view))Views.Remove(old);if(view.ViewID!=0)Views[view.ViewID]=view;}
 public static PhotonView GetPhotonView(int viewID)=>Views.TryGetValue(viewID,out PhotonView v)&&v!=null?v:null;
 public static int AllocateViewID(int ownerId){int id;do{_lastId=_lastId%(MAX_VIEW_IDS-1)+1;id=ownerId*MAX_VIEW_IDS+_lastId;}while(GetPhotonView(id)!=null);return id;}
 // An RPC is event 200 {0 view, 3 method, 4 arguments}; All runs here at once, ViaServer comes back through the
 // server. Outside a room this client is alone: the RPC runs here unless it targets only the others.
 internal static void RPC(PhotonView view,string method,RpcTarget target,object[] args)
 {
  var h=new Hashtable{{(byte)0,view.ViewID},{(byte)3,method},{(byte)4,args??new object[0]}};
  bool others=target is RpcTarget.Others or RpcTarget.OthersBuffered,all=target is RpcTarget.All or RpcTarget.AllBuffered,master=target==RpcTarget.MasterClient;
  if(!InRoom){if(!others)Execute(h,LocalPlayer);return;}
  if(all||master&&IsMasterClient){Execute(h,LocalPlayer);if(master)return;}
  // Buffered targets are not cached here, so players who join later never receive them, unlike
  // PUN, which stores buffered RPCs in the room cache.
  RaiseEvent(200,h,new(){Receivers=target>=RpcTarget.AllViaServer?ReceiverGroup.All:master?ReceiverGroup.MasterClient:ReceiverGroup.Others},SendOptions.SendReliable);
 }
 // Runs each [PunRPC] method of that name and arity on the view's object.
 static void Execute(Hashtable h,Player sender)
 {
  PhotonView view=GetPhotonView((int)h[(byte)0]);string name=(string)h[(byte)3];var args=(object[])h[(byte)4];
  var found=view==null?null:view.GetComponents<MonoBehaviour>().SelectMany(c=>c.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(m=>m.Name==name&&m.IsDefined(typeof(PunRPC))&&m.GetParameters().Length==args.Length).Select(m=>(c,m))).ToArray();
  if(!(found?.Length>0)){Debug.LogError("No RPC "+name+"("+args.Length+" arguments) on PhotonView "+h[(byte)0]);return;}
  foreach(var (c,m) in found)try{m.Invoke(c,args);}catch(TargetInvocationException e){Debug.LogException(e.InnerException);}
 }
 // Instantiation is event 202 {0 prefab, 1 position, 2 rotation, 4 view ids, 5 data}.
 public static GameObject Instantiate(string prefabName,Vector3 position,Quaternion rotation,byte group=0,object[] data=null)
 {
  // The group argument is ignored. Outside a room this stub still spawns the object and raises the
  // event, unlike PUN, which logs an error and returns null when the client is not in a room.
  int[] ids=null;GameObject go=Spawn(prefabName,position,rotation,data,InRoom?LocalPlayer.ActorNumber:0,ref ids);
  RaiseEvent(202,new Hashtable{{(byte)0,prefabName},{(byte)1,position},{(byte)2,rotation},{(byte)4,ids},{(byte)5,data}},null,SendOptions.SendReliable);
  return go;
 }
 static GameObject Spawn(string prefab,Vector3 position,Quaternion rotation,object[] data,int actor,ref int[] ids)
 {
  GameObject go=(PrefabPool??throw new InvalidOperationException("PhotonNetwork.PrefabPool is not set.")).Instantiate(prefab,position,rotation);
  PhotonView[] views=go.GetComponentsInChildren<PhotonView>(true);
  ids??=views.Select(_=>AllocateViewID(actor)).ToArray();
  for(int i=0;i<views.Length&&i<ids.Length;i++){views[i].InstantiationData=data;views[i].Root=i==0;views[i].ViewID=ids[i];}
  // The pool may hand the object out inactive, so that its views have their ids before Awake.
  go.SetActive(true);return go;
 }
 // A player who leaves takes the objects they instantiated along.
 static void OnEvent(EventData e)
 {
  var h=e.CustomData as Hashtable;
  if(e.Code==200)Execute(h,CurrentRoom?.GetPlayer(e.Sender));
  if(e.Code==202){var ids=(int[])h[(byte)4];Spawn((string)h[(byte)0],(Vector3)h[(byte)1],(Quaternion)h[(byte)2],h[(byte)5] as object[],e.Sender,ref ids);}
  // Here a leaving player's root objects are always destroyed, and the room's cleanup setting is
  // never checked.
  if(e.Code==254)foreach(PhotonView left in Views.Values.ToArray())if(left!=null&&left.Root&&left.OwnerActorNr==e.Sender)PrefabPool.Destroy(left.gameObject);
 }
}
// Pumps the client every frame: dispatch what arrived, then send (handshake, keep-alive, resends).
sealed class PhotonHandler:MonoBehaviour
{
 void Update()
 {
  var peer=PhotonNetwork.NetworkingClient.LoadBalancingPeer;
  try{for(int i=0;i<500&&peer.DispatchIncomingCommands();i++){}}catch(Exception e){Debug.LogException(e);}
  peer.SendOutgoingCommands();
 }
}
public class PhotonView:MonoBehaviour
{
 int _id;internal bool Root;
 // actor*1000+n; ids below 1000 are scene views, controlled by the master client.
 public int ViewID{get=>_id;set{int old=_id;_id=value;PhotonNetwork.Register(this,old);}}
 public object[] InstantiationData{get;set;}
 public int OwnerActorNr=>_id/PhotonNetwork.MAX_VIEW_IDS;
 // Outside a room every view is this client's.
 public bool IsMine=>!PhotonNetwork.InRoom||(OwnerActorNr==0?PhotonNetwork.IsMasterClient:OwnerActorNr==PhotonNetwork.LocalPlayer.ActorNumber);
 public void RPC(string methodName,RpcTarget target,params object[] parameters)=>PhotonNetwork.RPC(this,methodName,target,parameters);
 void OnDestroy(){int old=_id;_id=0;PhotonNetwork.Register(this,old);}
}
public class MonoBehaviourPun:MonoBehaviour{PhotonView _v;public PhotonView photonView=>_v!=null?_v:_v=GetComponent<PhotonView>();}
// A callback target while enabled.
public class MonoBehaviourPunCallbacks:MonoBehaviourPun
{
 public virtual void OnEnable()=>PhotonNetwork.AddCallbackTarget(this);
 public virtual void OnDisable()=>PhotonNetwork.RemoveCallbackTarget(this);
 public virtual void OnConnectedToMaster(){}
 public virtual void OnDisconnected(DisconnectCause cause){}
 public virtual void OnCreatedRoom(){}
 public virtual void OnCreateRoomFailed(short returnCode,string message){}
 public virtual void OnJoinedRoom(){}
 public virtual void OnJoinRoomFailed(short returnCode,string message){}
 public virtual void OnLeftRoom(){}
 public virtual void OnPlayerEnteredRoom(Player newPlayer){}
 public virtual void OnPlayerLeftRoom(Player otherPlayer){}
 public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged){}
 public virtual void OnPlayerPropertiesUpdate(Player targetPlayer,Hashtable changedProps){}
 public virtual void OnMasterClientSwitched(Player newMasterClient){}
}
