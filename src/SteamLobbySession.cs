using System;
using RoundsP2P.Core;
using Steamworks;

namespace RoundsP2P.Plugin
{
    /// <summary>
    /// One Steam lobby of two: the host publishes its build fingerprint and a fresh Photon room name in
    /// the lobby data and hosts the room behind the Steam tunnel; the guest checks the fingerprint,
    /// tunnels to the lobby owner and joins that room through the tunnel's local ports.
    /// </summary>
    internal sealed class SteamLobbySession : IDisposable
    {
        private const string FingerprintKey="rounds_p2p_build",RoomKey="rounds_p2p_room";
        private readonly Plugin _plugin;
        private readonly string _fingerprint;
        private readonly Callback<LobbyCreated_t> _created;
        private readonly Callback<LobbyEnter_t> _entered;
        private SteamDatagramTransport _transport;
        private CSteamID _lobby;
        private string _room;
        private bool _creating,_joining,_host,_photonReady;
        internal SteamLobbySession(Plugin plugin,string fingerprint)
        {
            _plugin=plugin;_fingerprint=fingerprint;
            _created=Callback<LobbyCreated_t>.Create(OnLobbyCreated);_entered=Callback<LobbyEnter_t>.Create(OnLobbyEntered);
        }
        internal string Status { get; private set; }="Создайте лобби, чтобы пригласить друга через Steam.";
        internal bool HasLobby=>_creating || _joining || _lobby.m_SteamID!=0;
        // The friend is invited only into a room that is ready and still has its second place free.
        internal bool CanInvite=>_host && _photonReady && _transport!=null && !_transport.IsConnected;
        internal int? PeerPingMilliseconds=>_transport?.PeerPingMilliseconds;

        internal void Create()
        {
            if(HasLobby) throw new InvalidOperationException("Сначала покиньте текущее лобби.");
            _creating=true;Status="Создание лобби Steam…";
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly,2);
        }
        private void OnLobbyCreated(LobbyCreated_t result)
        {
            if(!_creating) return;
            _creating=false;
            if(result.m_eResult!=EResult.k_EResultOK){Fail("Steam не создал лобби ("+result.m_eResult+").");return;}
            _lobby=new CSteamID(result.m_ulSteamIDLobby);_host=true;
            _plugin.WriteTrace("steam_lobby_created","lobby="+_lobby);
            try
            {
                _room="steam-"+Guid.NewGuid().ToString("N").Substring(0,12);
                if(!SteamMatchmaking.SetLobbyData(_lobby,FingerprintKey,_fingerprint) || !SteamMatchmaking.SetLobbyData(_lobby,RoomKey,_room))
                    throw new InvalidOperationException("Steam не сохранил данные лобби.");
                PrototypeOptions options=_plugin.StartSteamHost(_room);
                // Only a member of this lobby may open the tunnel to the hosted room.
                _transport=SteamDatagramTransport.CreateHost(options.MasterPort,options.GamePort,IsMember,OnConnected,OnClosed,Log,Token);
                Status="Лобби создано, запускается игровая комната…";
            }
            catch(Exception error){Fail(error.Message);}
        }
        private bool IsMember(ulong user)
        {
            for(int i=SteamMatchmaking.GetNumLobbyMembers(_lobby)-1;i>=0;i--)
                if(SteamMatchmaking.GetLobbyMemberByIndex(_lobby,i).m_SteamID==user) return user!=SteamUser.GetSteamID().m_SteamID;
            _plugin.WriteTrace("steam_peer_refused",user.ToString());
            return false;
        }
        internal void Invite()
        {
            if(!CanInvite) throw new InvalidOperationException("Лобби ещё не готово для приглашения.");
            int sent=0;
            for(int i=0;i<SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);i++)
            {
                CSteamID friend=SteamFriends.GetFriendByIndex(i,EFriendFlags.k_EFriendFlagImmediate);
                if(SteamMatchmaking.InviteUserToLobby(_lobby,friend)){sent++;_plugin.WriteTrace("steam_invite_sent","lobby="+_lobby+";friend="+friend);}
            }
            Status=sent>0?"Приглашение отправлено. Ждём друга…":"Нет друзей Steam, которых можно пригласить.";
        }

        /// <summary>An invite (or +connect_lobby): join through the game's own join when given, else directly.</summary>
        internal void ReceiveInvite(CSteamID lobby,Action joinStock)
        {
            _plugin.WriteTrace("steam_invite_received","lobby="+lobby);
            if(HasLobby){if(lobby!=_lobby) Status="Сначала покиньте текущее лобби, чтобы принять приглашение.";return;}
            _joining=true;_lobby=lobby;Status="Вход в лобби Steam…";
            try{if(joinStock!=null) joinStock();else SteamMatchmaking.JoinLobby(lobby);}
            catch(Exception error){Fail("Не удалось войти в лобби: "+(error.InnerException??error).Message);}
        }
        private void OnLobbyEntered(LobbyEnter_t entered)
        {
            if(!_joining || entered.m_ulSteamIDLobby!=_lobby.m_SteamID) return;
            _joining=false;
            if(entered.m_EChatRoomEnterResponse!=1){Fail("Не удалось войти в лобби (код "+entered.m_EChatRoomEnterResponse+").");return;}
            try
            {
                // Another build would speak another wire protocol: refuse before any connection.
                if(SteamMatchmaking.GetLobbyData(_lobby,FingerprintKey)!=_fingerprint){Fail("Лобби создано другой версией игры или мода.");return;}
                _room=SteamMatchmaking.GetLobbyData(_lobby,RoomKey);
                CSteamID owner=SteamMatchmaking.GetLobbyOwner(_lobby);
                _plugin.WriteTrace("steam_lobby_joined","lobby="+_lobby+";owner="+owner+";room="+_room);
                _transport=SteamDatagramTransport.CreateClient(owner.m_SteamID,OnConnected,OnClosed,Log,Token);
                Status="Соединение с хостом через Steam…";
            }
            catch(Exception error){Fail(error.Message);return;}
            // Before the main menu exists (a +connect_lobby start) the page simply opens later.
            try{_plugin.ShowSteamLobbyPage();}catch(InvalidOperationException){}
        }
        // The hello carries the build and the room, so a peer of another build or lobby is closed.
        private string Token=>_fingerprint+"/"+_room;
        private void Log(string line)=>_plugin.WriteTrace(line,"lobby="+_lobby);
        private void OnConnected()
        {
            _plugin.WriteTrace("steam_transport_connected","route="+_transport.Route);
            if(_host){Status="Друг подключился, игра начинается…";return;}
            Status="Подключение к игровой комнате…";
            try{_plugin.StartSteamClient(_transport.MasterPort,_transport.GamePort,_room);}
            catch(Exception error){Fail(error.Message);}
        }
        private void OnClosed(string reason)=>Fail("Соединение Steam потеряно: "+reason);
        internal void OnPhotonRoomReady()
        {
            if(!HasLobby) return;
            _photonReady=true;
            Status=_host?"Лобби готово. Пригласите друга.":"Вы в комнате хоста, игра начинается…";
        }
        // A Photon session that stops by itself (room lost, server gone) ends the lobby too.
        internal void OnPhotonStopped(){if(HasLobby) Fail("Игровая сессия завершилась.");}
        internal void Pump()=>_transport?.Pump();

        internal void Leave()
        {
            if(HasLobby) _plugin.WriteTrace("steam_lobby_left","lobby="+_lobby);
            End();Status="Вы покинули лобби.";
        }
        internal void Fail(string message)
        {
            _plugin.WriteTrace("steam_session_failed",message);
            bool had=HasLobby;
            End();Status=message;
            if(had) _plugin.StopSteamPhoton();
        }
        private void End()
        {
            SteamDatagramTransport transport=_transport;
            CSteamID lobby=_lobby;
            _transport=null;_lobby=default;_creating=_joining=_host=_photonReady=false;
            transport?.Dispose();
            if(lobby.m_SteamID!=0) SteamMatchmaking.LeaveLobby(lobby);
        }
        public void Dispose(){End();_created.Dispose();_entered.Dispose();}
    }
}
