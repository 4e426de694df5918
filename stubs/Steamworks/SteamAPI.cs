// Stand-in for Steamworks.NET (but networking): users, lobbies, invites and stat writes are files in a folder
// the local "Steam users" share; every other user is a friend.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Steamworks.SteamAPI;
namespace Steamworks;

public static class SteamAPI
{
    internal static readonly List<Action<object>> Handlers=new();
    static readonly Queue<object> Pending=new();
    internal static readonly HashSet<ulong> Joined=new();
    internal static string Folder="";
    internal static ulong User;
    // Settings: STEAM_STANDIN_DIR names the shared folder, STEAM_STANDIN_USER this user's 64-bit id.
    public static bool Init()
    {
        string folder=Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
        if(User!=0 || string.IsNullOrEmpty(folder) || !ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_USER"),out User) || User==0) return User!=0;
        Folder=Path.GetFullPath(folder);
        foreach(string sub in new[]{"users","lobbies","stats","invites/"+User}) Directory.CreateDirectory(Path.Combine(Folder,sub));
        // Friends find this user's P2P endpoint in its user file.
        Write(UserFile(User),SteamNetworkingSockets.Start().ToString());
        return true;
    }
    public static void Shutdown(){foreach(ulong lobby in Joined.ToArray()) SteamMatchmaking.LeaveLobby(new(lobby));if(User!=0) File.Delete(UserFile(User));}
    // Write-then-rename: another process reads the old or the new text, never half of it.
    internal static void Write(string path,string text){string temp=Path.Combine(Folder,Guid.NewGuid()+".tmp");File.WriteAllText(temp,text);File.Move(temp,path,true);}
    internal static string Read(string path){try{return File.ReadAllText(path);}catch(IOException){return null;}}
    internal static ulong[] Ids(string folder,string prefix="")=>User==0 || !Directory.Exists(folder)?[]:Directory.GetFiles(folder,prefix+"*").Select(file=>ulong.Parse(Path.GetFileName(file)[prefix.Length..])).Order().ToArray();
    internal static void Post(object value)=>Pending.Enqueue(value);
    internal static string UserFile(ulong user)=>Path.Combine(Folder,"users",""+user);
    // Polls the network and invites, then delivers queued callbacks.
    public static void RunCallbacks()
    {
        if(User==0) return;
        SteamNetworkingSockets.Poll();
        foreach(string file in Directory.GetFiles(Path.Combine(Folder,"invites",""+User)))
        {
            ulong[] ids=Read(file).Split(' ').Select(ulong.Parse).ToArray();File.Delete(file);
            Post(new GameLobbyJoinRequested_t{m_steamIDLobby=new(ids[0]),m_steamIDFriend=new(ids[1])});
        }
        while(Pending.TryDequeue(out object value)) foreach(var handler in Handlers.ToArray()) if(Handlers.Contains(handler)) handler(value);// none after its Dispose
    }
}

public static class SteamUser{public static CSteamID GetSteamID()=>new(User);}

public static class SteamFriends
{
    static ulong[] Friends()=>Ids(Path.Combine(Folder,"users")).Where(id=>id!=User).ToArray();
    /// <summary>
    /// iFriendFlags is ignored, and every other user with a file in the shared folder counts as a
    /// friend.
    /// </summary>
    public static int GetFriendCount(EFriendFlags iFriendFlags)=>Friends().Length;
    public static CSteamID GetFriendByIndex(int iFriend,EFriendFlags iFriendFlags)=>new(Friends().ElementAtOrDefault(iFriend));
}

// A lobby is a folder of "owner", "max", "m.<member id>" and "d.<data key>" files: each change is one file.
public static class SteamMatchmaking
{
    static ulong _calls;
    static string L(CSteamID lobby,string name="")=>Path.Combine(Folder,"lobbies",""+lobby,name);
    static ulong[] Members(CSteamID lobby)=>Ids(L(lobby),"m.");
    // Enter responses: 1 success, 2 no such lobby, 4 full.
    static SteamAPICall_t Enter(CSteamID lobby,uint response,bool created=false)
    {
        if(created) Post(new LobbyCreated_t{m_eResult=EResult.k_EResultOK,m_ulSteamIDLobby=lobby.m_SteamID});
        if(response==1) Joined.Add(lobby.m_SteamID);
        Post(new LobbyEnter_t{m_ulSteamIDLobby=lobby.m_SteamID,m_EChatRoomEnterResponse=response});
        return new SteamAPICall_t{m_SteamAPICall=++_calls};
    }
    /// <summary>
    /// eLobbyType is ignored in this stub. Any user who can read the shared folder can join,
    /// whatever lobby type Steam would enforce.
    /// </summary>
    public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType,int cMaxMembers)
    {
        if(User==0) return default;
        // A random account number under a lobby id's type bits.
        CSteamID lobby=new(0x0186000000000000UL|(uint)Random.Shared.Next(1,int.MaxValue));
        Directory.CreateDirectory(L(lobby));
        Write(L(lobby,"max"),""+cMaxMembers);Write(L(lobby,"owner"),""+User);Write(L(lobby,"m."+User),"");
        return Enter(lobby,1,true);
    }
    public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
    {
        if(!int.TryParse(User==0?null:Read(L(steamIDLobby,"max")),out int max)) return Enter(steamIDLobby,2);
        // Join, then count: two racing joiners never both take the last place.
        Write(L(steamIDLobby,"m."+User),"");
        if(Members(steamIDLobby).Length<=max) return Enter(steamIDLobby,1);
        File.Delete(L(steamIDLobby,"m."+User));return Enter(steamIDLobby,4);
    }
    public static void LeaveLobby(CSteamID steamIDLobby)
    {
        if(!Joined.Remove(steamIDLobby.m_SteamID)) return;
        File.Delete(L(steamIDLobby,"m."+User));
        ulong[] rest=Members(steamIDLobby);
        // The owner's leaving passes the lobby to the next member; the last one out removes it.
        if(rest.Length==0) Directory.Delete(L(steamIDLobby),true);
        else if(GetLobbyOwner(steamIDLobby).m_SteamID==User) Write(L(steamIDLobby,"owner"),""+rest[0]);
    }
    public static bool SetLobbyData(CSteamID steamIDLobby,string pchKey,string pchValue)
    {
        if(!Joined.Contains(steamIDLobby.m_SteamID) || GetLobbyOwner(steamIDLobby).m_SteamID!=User) return false;
        Write(L(steamIDLobby,"d."+Uri.EscapeDataString(pchKey)),pchValue);return true;
    }
    public static string GetLobbyData(CSteamID steamIDLobby,string pchKey)=>Read(L(steamIDLobby,"d."+Uri.EscapeDataString(pchKey)))??"";
    /// <summary>
    /// Here any user can count and list a lobby's members, while Steam requires the caller to be in
    /// that lobby.
    /// </summary>
    public static int GetNumLobbyMembers(CSteamID steamIDLobby)=>Members(steamIDLobby).Length;
    public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby,int iMember)=>new(Members(steamIDLobby).ElementAtOrDefault(iMember));
    public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)=>new(ulong.TryParse(Read(L(steamIDLobby,"owner")),out ulong id)?id:0);
    public static bool InviteUserToLobby(CSteamID steamIDLobby,CSteamID steamIDInvitee)
    {
        string folder=Path.Combine(Folder,"invites",""+steamIDInvitee);
        if(!Joined.Contains(steamIDLobby.m_SteamID) || !Directory.Exists(folder)) return false;
        Write(Path.Combine(folder,""+Guid.NewGuid()),steamIDLobby+" "+User);return true;
    }
}

// The launch command line Steam would pass comes from STEAM_STANDIN_LAUNCH.
public static class SteamApps
{
    public static int GetLaunchCommandLine(out string pszCommandLine,int cubCommandLine)
    {
        string line=User==0?"":Environment.GetEnvironmentVariable("STEAM_STANDIN_LAUNCH")??"";
        pszCommandLine=line[..Math.Min(line.Length,cubCommandLine-1)];return pszCommandLine.Length;
    }
}

// Each write is appended to stats/<user>.log in the shared folder as "method arguments".
public static class SteamUserStats
{
    /// <summary>
    /// Whenever Init succeeded, this returns true for any stat or achievement name. Steam returns
    /// false for names not defined for the app, and it only records values locally until
    /// StoreStats.
    /// </summary>
    static bool Record(object[] args,[CallerMemberName] string method=""){if(User!=0) File.AppendAllText(Path.Combine(Folder,"stats",User+".log"),method+" "+string.Join(" ",args)+"\n");return User!=0;}
    public static bool SetAchievement(string pchName)=>Record([pchName]);
    public static bool ClearAchievement(string pchName)=>Record([pchName]);
    public static bool SetStat(string pchName,int nData)=>Record([pchName,nData]);
    public static bool UpdateAvgRateStat(string pchName,float flCountThisSession,double dSessionLength)=>Record([pchName,flCountThisSession,dSessionLength]);
    public static bool IndicateAchievementProgress(string pchName,uint nCurProgress,uint nMaxProgress)=>Record([pchName,nCurProgress,nMaxProgress]);
    public static bool ResetAllStats(bool bAchievementsToo)=>Record([bAchievementsToo]);
    public static bool StoreStats()=>Record([]);
}

public enum EResult{k_EResultOK=1,k_EResultInvalidParam=8,k_EResultInvalidState=11,k_EResultLimitExceeded=25,k_EResultIgnored=43}
public enum ELobbyType{k_ELobbyTypeFriendsOnly=1}
public enum EFriendFlags{k_EFriendFlagImmediate=4}
public enum ESteamNetworkingConnectionState{k_ESteamNetworkingConnectionState_Connecting=1,k_ESteamNetworkingConnectionState_Connected=3,k_ESteamNetworkingConnectionState_ClosedByPeer,k_ESteamNetworkingConnectionState_ProblemDetectedLocally}
public static class Constants{public const int k_nSteamNetworkingSend_UnreliableNoNagle=1,k_nSteamNetworkingSend_ReliableNoNagle=9,k_nSteamNetworkConnectionInfoFlags_Relayed=16;}
public record struct CSteamID(ulong m_SteamID){public ulong m_SteamID=m_SteamID;public override string ToString()=>""+m_SteamID;}
public struct SteamAPICall_t{public ulong m_SteamAPICall;}
public record struct HSteamNetConnection(uint m_HSteamNetConnection){public uint m_HSteamNetConnection=m_HSteamNetConnection;}
public record struct HSteamListenSocket(uint m_HSteamListenSocket){public uint m_HSteamListenSocket=m_HSteamListenSocket;}
public struct SteamNetworkingIdentity{private ulong _id;public void SetSteamID64(ulong steamID)=>_id=steamID;public ulong GetSteamID64()=>_id;}
public struct SteamNetworkingConfigValue_t{}
public struct SteamNetConnectionRealTimeStatus_t{public ESteamNetworkingConnectionState m_eState;public int m_nPing,m_cbPendingUnreliable;}
public struct SteamNetConnectionRealTimeLaneStatus_t{}
public struct SteamNetConnectionInfo_t{public SteamNetworkingIdentity m_identityRemote;public HSteamListenSocket m_hListenSocket;public ESteamNetworkingConnectionState m_eState;public int m_eEndReason,m_nFlags;}
public struct SteamNetConnectionStatusChangedCallback_t{public HSteamNetConnection m_hConn;public SteamNetConnectionInfo_t m_info;public ESteamNetworkingConnectionState m_eOldState;}
// A received message is one unmanaged block, its data right after the struct; Release frees it.
public struct SteamNetworkingMessage_t{public IntPtr m_pData;public int m_cbSize;public HSteamNetConnection m_conn;public static void Release(IntPtr pointer)=>Marshal.FreeHGlobal(pointer);}
public struct LobbyCreated_t{public EResult m_eResult;public ulong m_ulSteamIDLobby;}
public struct LobbyEnter_t{public ulong m_ulSteamIDLobby;public uint m_EChatRoomEnterResponse;}
public struct GameLobbyJoinRequested_t{public CSteamID m_steamIDLobby,m_steamIDFriend;}
// Each registration receives every posted T, only inside SteamAPI.RunCallbacks.
public sealed class Callback<T>:IDisposable where T:struct
{
    public delegate void DispatchDelegate(T param);
    private readonly Action<object> _dispatch;
    public Callback(DispatchDelegate func){_dispatch=value=>{if(value is T param) func(param);};SteamAPI.Handlers.Add(_dispatch);}
    public static Callback<T> Create(DispatchDelegate func)=>new(func);
    public void Dispose()=>SteamAPI.Handlers.Remove(_dispatch);
}
