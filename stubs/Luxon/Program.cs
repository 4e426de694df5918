// Stands in for the self-hosted Photon server (master and game server in one process) that the plugin starts as luxon/luxon_server.exe.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
// Interface (LuxonServerProcess follows it): arguments "masterPort gamePort advertisedAddress parentPid"; prints
// "LISTENING ..." once both UDP ports are bound; stops on a "quit" line or when the parent is gone, telling its clients.
static class Luxon
{
 sealed class Peer{public Channel C;public EndPoint From;public bool Game;public Room Room;public int Actor;public Hashtable Props;}
 sealed class Room{public string Name;public Hashtable Props;public byte Max;public bool Open;public int Next=1;public SortedDictionary<int,Peer> Actors=new();}
 static readonly Dictionary<EndPoint,Peer> Peers=new();static readonly Dictionary<string,Room> Rooms=new();
 static string GameAddress;static volatile bool Quit;
 static int Main(string[] args)
 {
  if(args.Length!=4){Console.Error.WriteLine("usage: luxon_server masterPort gamePort advertisedAddress parentPid");return 2;}
  int mp=int.Parse(args[0]),gp=int.Parse(args[1]),parent=int.Parse(args[3]);GameAddress=args[2]+":"+gp;
  // A loopback advertisement keeps the server on loopback; any other must be reachable by the friend.
  IPAddress bind=IPAddress.Parse(args[2]);if(!IPAddress.IsLoopback(bind))bind=IPAddress.Any;
  Socket master,game;
  try{master=Bind(bind,mp);game=Bind(bind,gp);}catch(SocketException e){Console.WriteLine("ERROR cannot bind UDP "+mp+"/"+gp+": "+e.Message);return 3;}
  Console.WriteLine("LISTENING master="+mp+" game="+gp+" address="+args[2]);
  new Thread(()=>{string l;while((l=Console.ReadLine())!=null)if(l.Trim()=="quit")Quit=true;}){IsBackground=true}.Start();
  var buf=new byte[65536];long parentChecked=0;
  while(!Quit)
  {
   var ready=new List<Socket>{master,game};Socket.Select(ready,null,null,10000);long now=Channel.Now;
   foreach(Socket s in ready)
   {
    EndPoint from=new IPEndPoint(IPAddress.Any,0);int n;
    try{n=s.ReceiveFrom(buf,ref from);}catch(SocketException){continue;}
    Peers.TryGetValue(from,out Peer p);byte[] d=buf[..n];
    if(n>=3&&d[0]==1)
    {
     // The client's MTU bounds every datagram sent back to it.
     if(p==null){Socket via=s;EndPoint to=from;Peers[from]=p=new Peer{From=from,Game=s==game,C=new Channel{Mtu=Math.Max(64,(int)BitConverter.ToUInt16(d,1)),Send=x=>{try{via.SendTo(x,to);}catch(SocketException){}}}};}
     p.C.Heard=now;p.C.Send(new byte[]{2});
    }
    else if(p!=null&&n>0){if(d[0]==7)Drop(p);else p.C.Receive(d,now);}
   }
   foreach(Peer p in Peers.Values.ToArray())
   {
    while(p.C.Inbox.Count>0&&Peers.ContainsKey(p.From))try{Handle(p,p.C.Inbox.Dequeue());}catch(Exception e){Console.WriteLine("bad operation from "+p.From+": "+e.Message);}
    p.C.Flush(now);
    if(now-p.C.Heard>p.C.Timeout){Console.WriteLine("peer "+p.From+" timed out");Drop(p);}
   }
   if(now-parentChecked>500){parentChecked=now;try{Quit|=Process.GetProcessById(parent).HasExited;}catch(ArgumentException){Quit=true;}}
  }
  foreach(Peer p in Peers.Values)p.C.Send(new byte[]{7});
  Console.WriteLine("STOPPED");return 0;
 }
 static Socket Bind(IPAddress a,int port){var s=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);s.Bind(new IPEndPoint(a,port));return s;}
 static void Drop(Peer p){Peers.Remove(p.From);Leave(p);}
 static void Send(Peer p,byte kind,byte code,Dictionary<byte,object> args,short rc=0,string error=null)=>p.C.Enqueue(Protocol.Pack(kind,code,rc,error,args));
 // Capacity is read only as a byte under 255, open/visible only as bools under 253/254.
 static void Apply(Room r){var t=r.Props;r.Max=t[(byte)255] is byte m?m:(byte)0;r.Open=t[(byte)253] is not false;t[(byte)255]=r.Max;t[(byte)253]=r.Open;t[(byte)254]=t[(byte)254] is not false;}
 static void Handle(Peer p,byte[] message)
 {
  var (kind,op,_,_,q)=Protocol.Unpack(message);
  var answer=new Dictionary<byte,object>();short rc=0;string error=null;Room room=p.Room;
  string name=q.GetValueOrDefault((byte)255) as string;Room named=Rooms.GetValueOrDefault(name??"");
  if(kind!=1||(op!=230&&op!=227&&op!=226)==(room==null)){rc=-3;error="Operation "+op+" not allowed in this state.";}
  else if(op==227&&named!=null){rc=32766;error="A game with the specified id already exist.";}
  else if(op==226&&named==null){rc=32758;error="Game does not exist";}
  else if(named!=null&&!named.Open){rc=32764;error="Game closed";}
  else if(named!=null&&named.Max>0&&named.Actors.Count>=named.Max){rc=32765;error="Game full";}
  else if(op is 227 or 226&&!p.Game){answer[230]=GameAddress;answer[255]=name??Guid.NewGuid().ToString("N");}
  else if(op is 227 or 226)
  {
   if(named==null){name??=Guid.NewGuid().ToString("N");Rooms[name]=named=new Room{Name=name,Props=(q.GetValueOrDefault((byte)251)??q.GetValueOrDefault((byte)248)) as Hashtable??new()};Apply(named);}
   p.Room=named;p.Actor=named.Next++;p.Props=q.GetValueOrDefault((byte)249) as Hashtable??new();named.Actors[p.Actor]=p;
   var all=new Hashtable();foreach(Peer o in named.Actors.Values)all[o.Actor]=o.Props;
   answer[254]=p.Actor;answer[248]=named.Props;answer[249]=all;
   Console.WriteLine("room "+name+": actor "+p.Actor+" joined ("+named.Actors.Count+"/"+named.Max+")");
   Send(p,2,op,answer);
   foreach(Peer o in named.Actors.Values)Send(o,3,255,new(){{254,p.Actor},{249,p.Props}});
   return;
  }
  else if(op==253)
  {
   // RaiseEvent: to the receiver group (others, all, master client); no response.
   var ev=new Dictionary<byte,object>{{245,q[245]},{254,p.Actor}};byte group=(byte)q[246];
   // Only the receiver group is read. The request's target actor list and event caching options
   // are ignored, whereas a Photon server delivers to listed actors and keeps cached events for
   // later joiners.
   foreach(Peer o in room.Actors.Values)if(group==1||(group==2?o.Actor==room.Actors.Keys.First():o!=p))Send(o,3,(byte)q[244],ev);
   return;
  }
  else if(op==252)
  {
   // SetProperties: merged (null removes), then broadcast to the whole room.
   int target=(int)q[254];var props=(Hashtable)q[251];Hashtable into=target==0?room.Props:room.Actors.GetValueOrDefault(target)?.Props;
   if(into==null){rc=-2;error="No actor "+target;}
   else
   {
    // Keys are merged without checking any expected values sent with the request, whereas a Photon
    // server rejects a change whose expected values no longer match.
    foreach(var e in props)if(e.Value==null)into.Remove(e.Key);else into[e.Key]=e.Value;
    if(target==0)Apply(room);
    foreach(Peer o in room.Actors.Values)Send(o,3,253,new(){{253,target},{251,props},{254,p.Actor}});
   }
  }
  else if(op==254)Leave(p);
  Send(p,2,op,answer,rc,error);
 }
 // The others learn who left; an empty room closes.
 static void Leave(Peer p)
 {
  Room room=p.Room;if(room==null)return;
  room.Actors.Remove(p.Actor);p.Room=null;
  Console.WriteLine("room "+room.Name+": actor "+p.Actor+" left");
  if(room.Actors.Count==0)Rooms.Remove(room.Name);
  foreach(Peer o in room.Actors.Values)Send(o,3,254,new(){{254,p.Actor}});
 }
}
