// Stands in for the game's Steamworks.NET glue: the process-wide SteamManager and the lobby invite listener.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    private static SteamManager s_instance;
    private bool m_bInitialized;
    public static bool Initialized=>s_instance!=null && s_instance.m_bInitialized;
    internal static bool Exists=>s_instance!=null;
    // Created once per process and kept across scene reloads, so Steam is initialised only once.
    private void Awake()
    {
        s_instance=this;DontDestroyOnLoad(gameObject);
        m_bInitialized=SteamAPI.Init();
        if(!m_bInitialized) Debug.LogWarning("[Steamworks.NET] SteamAPI.Init() failed; Steam features are off.");
    }
    private void Update(){if(m_bInitialized) SteamAPI.RunCallbacks();}
    private void OnDestroy(){if(s_instance==this && m_bInitialized) SteamAPI.Shutdown();}
}

public class ClientSteamLobby : MonoBehaviour
{
    private Callback<GameLobbyJoinRequested_t> m_joinRequested;
    private void Start(){if(SteamManager.Initialized) m_joinRequested=Callback<GameLobbyJoinRequested_t>.Create(OnLobbyJoinRequest);}
    // The scene's listener goes with the scene, so a reload never delivers an invite to a destroyed one.
    private void OnDestroy()=>m_joinRequested?.Dispose();
    private void OnLobbyJoinRequest(GameLobbyJoinRequested_t param)=>JoinLobby(param.m_steamIDLobby);
    private void JoinLobby(CSteamID lobby)=>SteamMatchmaking.JoinLobby(lobby);
}
