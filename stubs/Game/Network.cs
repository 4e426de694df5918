// Stands in for the game's stock Photon connection handler: private hosting, the stock game start and the way back to the menu.
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Landfall.Network
{
    public class NetworkConnectionHandler : MonoBehaviourPunCallbacks
    {
        public const string ROOM_CODE="RoomCode";
        public static NetworkConnectionHandler instance;
        private enum SearchingType { None, HostRoom }
        private SearchingType m_searchingType;
        private bool m_restarting;
        private void Awake()=>instance=this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HostPrivateRoom()
        {
            m_searchingType=SearchingType.HostRoom;
            MainMenuHandler.instance.Close();LoadingScreen.instance.StartLoading(false);
            // The stock settings name the Photon cloud (no fixed server), which is out of reach here: back to the menu.
            if(PhotonNetwork.NetworkClientState==ClientState.ConnectedToMasterServer) CreatePrivateRoom();
            else if(!PhotonNetwork.ConnectUsingSettings(new AppSettings{AppIdRealtime=PhotonNetwork.NetworkingClient.AppId,AppVersion=PhotonNetwork.GameVersion},false)) NetworkRestart();
        }
        // The friend's invite goes through the Steam overlay, which has no stand-in; the room is hosted the same way.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HostPrivateAndInviteFriend()=>HostPrivateRoom();
        public override void OnConnectedToMaster(){if(m_searchingType==SearchingType.HostRoom) CreatePrivateRoom();}
        private void CreatePrivateRoom()
        {
            // The room's name is its join code, published in the room properties for the code display.
            string code=new System.Random().Next(100000,1000000).ToString();
            PhotonNetwork.CreateRoom(code,new RoomOptions{MaxPlayers=2,IsVisible=false,CustomRoomProperties=new Hashtable{{ROOM_CODE,code}}},TypedLobby.Default,null);
        }
        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            // The master of a hosted room starts the game on every client once the second player is in.
            if(PhotonNetwork.IsMasterClient && m_searchingType==SearchingType.HostRoom && PhotonNetwork.CurrentRoom.PlayerCount==2) photonView.RPC("RPCA_FoundGame",RpcTarget.All);
        }
        [PunRPC]
        public void RPCA_FoundGame()
        {
            m_searchingType=SearchingType.None;
            CharacterCreatorHandler.instance?.CloseMenus();MainMenuHandler.instance.Close();
            GameModeManager.instance.SetGameMode("ArmsRace");
        }
        // A disconnect this client asked for is expected; any other one, or a refused join, returns to the menu.
        public override void OnDisconnected(DisconnectCause cause){if(cause!=DisconnectCause.DisconnectByClientLogic) NetworkRestart();}
        public override void OnJoinRoomFailed(short returnCode,string message){Debug.LogWarning("Join failed: "+message);NetworkRestart();}
        public void NetworkRestart()
        {
            if(m_restarting) return;
            m_restarting=true;
            if(PhotonNetwork.IsConnected) PhotonNetwork.Disconnect();
            SceneManager.LoadScene(0);
        }
    }
}
