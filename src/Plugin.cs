/*
 * Runs a two-player ROUNDS session through a Photon master server that the game does not normally
 * use. The host starts a local server process, both sides point Photon at a fixed address and
 * ports, and they create or join a hidden two-player room. Begin saves the stock Photon settings
 * and starts the Connect coroutine; Update, Fail, the panel and the Steam calls all end in
 * StopSession, which puts the saved settings back. Harmony patches send the stock Online menu,
 * room hosting and Steam invites into Steam lobby flows that call BeginSteam with loopback ports.
 * Other patches on the arms-race mode keep a lobby match score and make both clients agree on the
 * rematch map through a player custom property, while a tab-separated trace log records events for
 * command-line smoke runs.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Landfall.Network;
using Photon.Pun;
using Photon.Realtime;
using RoundsP2P.Core;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RoundsP2P.Plugin
{
    /// <summary>
    /// Unity component registered with BepInEx; Awake publishes it as the static Instance, and
    /// every static Harmony handler below reads that to decide whether a session is running.
    /// </summary>
    [BepInPlugin(Id, "ROUNDS P2P Mode", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "local.rounds.p2p.prototype";
        /// <summary>
        /// Sent as AppIdRealtime in Connect; StopSession puts the game's own AppId back afterwards.
        /// </summary>
        public const string PrototypeAppId = "5d9f49ea-424d-42a1-956a-dc65752e51ae";
        /// <summary>
        /// Sent as AppVersion, so both peers need the same value to reach the same room on the
        /// master server.
        /// </summary>
        public const string ProtocolVersion = "rounds-p2p-prototype-0.1";
        /// <summary>
        /// Shown in the F8 panel; Connect, Update and Fail overwrite it as the session moves along.
        /// </summary>
        private string _status = "F8: optional direct-IPv4 diagnostics; use Online for Steam lobbies.";
        private ConfigEntry<PrototypeRole> _role;
        private ConfigEntry<string> _host, _advertised, _room;
        private ConfigEntry<int> _masterPort, _gamePort;
        private ConfigEntry<double> _timeout;
        private ConfigEntry<bool> _autoConnect;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Non-null only during a hosted session; Connect waits for IsListening, and Update fails
        /// the session if the process exits.
        /// </summary>
        private LuxonServerProcess _server;
        /// <summary>
        /// Begin captures this and the next fields, plus _savedMtu, before touching Photon, and
        /// StopSession writes them back.
        /// </summary>
        private PhotonPortDefinition _savedPorts;
        private AuthenticationValues _savedAuth;
        private string _savedAppId;
        private string _savedVersion;
        /// <summary>
        /// _active marks a running session; _connecting stays true until the room is joined;
        /// _seenRoom lets Update notice a lost room; _disconnectPending tells PumpStoppedPhoton to
        /// keep dispatching after StopSession left Photon still disconnecting.
        /// </summary>
        private bool _active, _connecting, _panel, _seenRoom, _disconnectPending;
        /// <summary>
        /// Written by the OpResponseReceived callback and polled by the room-join loop in Connect.
        /// </summary>
        private string _operationError;
        private Coroutine _connectionRoutine;
        private ClientState _lastState;
        private StreamWriter _trace;
        private Harmony _smokeHarmony;
        private Harmony _wireHarmony;
        /// <summary>
        /// Guards _trace so a trace write cannot run while OnDestroy disposes the writer and sets
        /// it to null.
        /// </summary>
        private readonly object _traceLock = new object();
        private readonly SandboxInputFont _sandboxInputFont = new SandboxInputFont();
        private readonly MatchHud _matchHud = new MatchHud();
        /// <summary>
        /// Created only for Steam or HUD-smoke sessions. The rematch code compares this reference
        /// to tell whether the session a coroutine began in is still the current one.
        /// </summary>
        private LobbyMatchScore _matchScore;
        private bool _hudSmoke;
        /// <summary>
        /// Player custom property holding "rematchNumber:levelID" once a client has loaded its
        /// rematch map.
        /// </summary>
        private const string RematchReadyKey = "r2p_rematch_map";
        private MapWrapper _mapBeforeRematch;
        /// <summary>
        /// Increments on each rematch. Coroutines capture it, so a later rematch makes older waits
        /// stop.
        /// </summary>
        private int _rematchNumber;
        private bool _rematchArmed, _rematchPreparing;
        private SteamLobbySession _steam;
        private NativeSteamMenu _steamMenu;
        private PrototypeOptions _steamOptions;
        /// <summary>
        /// _steamPlayerJoined ensures UpdateSteamFeatures creates the local player only once per
        /// Steam session.
        /// </summary>
        private bool _usingSteam, _steamPlayerJoined;
        private int _savedMtu;
        /// <summary>
        /// Default text for SteamStatus until a Steam lobby session exists. ShowSteamFailure
        /// replaces it with the latest error.
        /// </summary>
        private string _steamUnavailable = "Создайте лобби, чтобы пригласить друга через Steam.";
        internal static Plugin Instance { get; private set; }
        internal bool SmokeEnabled { get; private set; }
        internal bool Active => _active;

        /// <summary>
        /// Instance is set first because the patch handlers installed here read it. The trace file
        /// is truncated on every launch.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Application.runInBackground = true;
            _role = Config.Bind("Connection","Role",PrototypeRole.Disabled,"Disabled, Host or Client. The default leaves stock networking alone.");
            _host = Config.Bind("Connection","HostAddress","127.0.0.1","IPv4 of the PC running the server; host normally uses loopback.");
            _advertised = Config.Bind("Connection","AdvertisedAddress","127.0.0.1","Host IPv4 reachable by the friend. This is NOT a bind-address/firewall restriction.");
            _room = Config.Bind("Connection","RoomName","rounds-prototype","Same room on both PCs; ASCII letters/digits/-/_ only.");
            _masterPort = Config.Bind("Connection","MasterPort",5055,"UDP master port.");
            _gamePort = Config.Bind("Connection","GamePort",5056,"UDP game port.");
            _timeout = Config.Bind("Connection","TimeoutSeconds",30.0,"Connection/room operation timeout, 1..120 seconds.");
            _autoConnect = Config.Bind("Connection","AutoConnect",false,"Connect automatically after the stock main menu is ready.");
            // Smoke mode is on only when the exact argument is present; it adds the test driver
            // and its own Harmony instance.
            SmokeEnabled=Array.IndexOf(Environment.GetCommandLineArgs(),"--rounds-p2p-smoke")>=0;
            // "--rounds-p2p-trace=path" overrides the default log location under the BepInEx root;
            // the folder is created if missing.
            string trace=CommandLineValue("--rounds-p2p-trace=")??Path.Combine(Paths.BepInExRootPath,"RoundsP2P.trace.log");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(trace)));
            _trace=new StreamWriter(trace,false){AutoFlush=true};
            _wireHarmony=new Harmony("local.rounds.p2p.prototype.wire");
						InstallMatchHudHooks(_wireHarmony);
						InstallRematchHooks(_wireHarmony);
            _sandboxInputFont.Install(_wireHarmony);
            // Postfix on Photon's room-option serialization; NormalizeRoomOptions changes the
            // parameter dictionary only while a session is active.
            _wireHarmony.Patch(AccessTools.Method(typeof(LoadBalancingPeer),"RoomOptionsToOpParameters"),postfix:new HarmonyMethod(typeof(Plugin),nameof(NormalizeRoomOptions)));
            // While a session is active, the prefix returns false and Harmony skips the stock
            // disconnect and join-failure handlers, so Connect and Fail handle those events.
            foreach(string method in new[]{ "OnDisconnected", "OnJoinRoomFailed" }) _wireHarmony.Patch(AccessTools.Method(typeof(NetworkConnectionHandler),method),prefix:new HarmonyMethod(typeof(Plugin),nameof(UseStockFailureHandling)));
            InstallSteamHooks(_wireHarmony);
            if(SmokeEnabled){ _smokeHarmony=new Harmony("local.rounds.p2p.prototype.smoke"); SmokeDriver.Install(_smokeHarmony); gameObject.AddComponent<SmokeDriver>(); }
            WriteTrace("plugin_loaded","unity="+Application.unityVersion+";smoke="+SmokeEnabled);
            Logger.LogInfo("Standalone prototype loaded; no RWF/UnboundLib/DuctTape dependency. F8 opens connection controls.");
        }

        /// <summary>
        /// Coroutine that waits frame by frame until the stock network handler, main menu and
        /// loading screen exist, then sets up Steam and optionally auto-connects.
        /// </summary>
        private IEnumerator Start()
        {
            while(NetworkConnectionHandler.instance==null || MainMenuHandler.instance==null || LoadingScreen.instance==null) yield return null;
            InitializeSteamFeatures();
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"--rounds-p2p-sandbox-font-smoke")>=0)
            {
                // A missing or non-numeric hold value parses as 0. It is clamped to 0..120 seconds
                // before the font smoke runs.
                int.TryParse(CommandLineValue("--rounds-p2p-steam-ui-hold="),out int hold);
                yield return SandboxFontSmoke.Run(this,Math.Max(0,Math.Min(120,hold)));
                yield break;
            }
            // A role given on the command line takes precedence over the AutoConnect setting, and
            // either one starts a session.
            string role=CommandLineValue("--rounds-p2p-role=");
            if(role!=null || _autoConnect.Value)
            {
                PrototypeRole parsed;
                // Parsing ignores case, so "host" works. An unknown name throws and ends up in
                // Fail instead of starting anything.
                try{ parsed=role==null?_role.Value:(PrototypeRole)Enum.Parse(typeof(PrototypeRole),role,true);}
                catch(Exception error){ Fail(error.Message); yield break; }
                // Smoke check for cancelling: start hosting, stop after one frame, then wait up to
                // 5 seconds for Photon to reach a stopped state.
                if(SmokeEnabled && Array.IndexOf(Environment.GetCommandLineArgs(),"--rounds-p2p-cancel-retry-smoke")>=0)
                {
                    try{ Begin(PrototypeRole.Host); }catch(Exception error){ Fail(error.Message); yield break; }
                    yield return null;
                    StopSession();
                    double deadline=_clock.Elapsed.TotalSeconds+5;
                    while(!PhotonStopped() && _clock.Elapsed.TotalSeconds<deadline) yield return null;
                    // The AppId and AuthValues checks compare against the values Begin saved. Any
                    // mismatch, a running coroutine or a Photon that is still running makes the
                    // process exit with code 2.
                    if(!PhotonStopped() || _connectionRoutine!=null || PhotonNetwork.NetworkingClient.AppId!=_savedAppId || PhotonNetwork.AuthValues!=_savedAuth)
                    {
                        WriteTrace("smoke_failed","cancel_retry_did_not_restore_settings;state="+PhotonNetwork.NetworkClientState+";peer="+PhotonNetwork.NetworkingClient.LoadBalancingPeer.PeerState+";routine_stopped="+(_connectionRoutine==null)+";app_restored="+(PhotonNetwork.NetworkingClient.AppId==_savedAppId)+";auth_restored="+(PhotonNetwork.AuthValues==_savedAuth));
                        Application.Quit(2);
                        yield break;
                    }
                    WriteTrace("smoke_cancel_retry_complete","pending_attempt_cancelled;settings_restored");
                }
                // Reached after a passing cancel smoke as well, so the same run then starts the
                // real session.
                try{Begin(parsed);}catch(Exception error){Fail(error.Message);}
            }
        }
        /// <summary>
        /// PeerCreated is included because that is Photon's state before any connection has been
        /// made.
        /// </summary>
        private static bool PhotonStopped()=>PhotonNetwork.NetworkClientState==ClientState.Disconnected || PhotonNetwork.NetworkClientState==ClientState.PeerCreated;
        /// <summary>
        /// Returns the text after the first argument that starts with the prefix, or null when
        /// there is none, so callers can fall back to config with ??.
        /// </summary>
        private static string CommandLineValue(string prefix)
        {
            foreach(string arg in Environment.GetCommandLineArgs()) if(arg.StartsWith(prefix,StringComparison.Ordinal)) return arg.Substring(prefix.Length);
            return null;
        }
        private static void NormalizeRoomOptions(Dictionary<byte,object> op,bool usePropertiesKey) 
        {
            if(Instance!=null && Instance.Active) PhotonWireCompatibility.NormalizeRoomOptions(op,usePropertiesKey);
        }
        private static bool UseStockFailureHandling()=>Instance==null || !Instance.Active;
        private void OnOperationResponse(OperationResponse response)
        {
            // Only failed CreateGame and JoinGame responses are recorded. The Connect loop picks up
            // the message and fails the session.
            if(_active && response.ReturnCode!=0 && (response.OperationCode==OperationCode.CreateGame || response.OperationCode==OperationCode.JoinGame)) _operationError="Room operation failed ("+response.ReturnCode+"): "+response.DebugMessage;
        }

        /// <summary>
        /// Each command-line override wins over its config entry. A port argument that is not a
        /// number makes int.Parse throw out of Begin before the session is marked active.
        /// </summary>
        private PrototypeOptions Options(PrototypeRole role)
        {
            string host=CommandLineValue("--rounds-p2p-host=")??_host.Value;
            string advertised=CommandLineValue("--rounds-p2p-advertised=")??_advertised.Value;
            string room=CommandLineValue("--rounds-p2p-room=")??_room.Value;
            int master=int.Parse(CommandLineValue("--rounds-p2p-master-port=")??_masterPort.Value.ToString(CultureInfo.InvariantCulture),CultureInfo.InvariantCulture);
            int game=int.Parse(CommandLineValue("--rounds-p2p-game-port=")??_gamePort.Value.ToString(CultureInfo.InvariantCulture),CultureInfo.InvariantCulture);
            return new PrototypeOptions(role,host,advertised,room,master,game,_timeout.Value);
        }

        /// <summary>
        /// Role Disabled does nothing. The guards throw so the caller can route the message through
        /// Fail, and nothing has been changed yet when they throw.
        /// </summary>
        private void Begin(PrototypeRole role)
        {
            if(role==PrototypeRole.Disabled) return;
            if(_active||PhotonNetwork.IsConnected||(GameManager.instance!=null&&GameManager.instance.isPlaying)) throw new InvalidOperationException("Leave the current game/connection before starting the prototype.");
            if(NetworkConnectionHandler.instance==null||LoadingScreen.instance==null) throw new InvalidOperationException("Wait for the main menu to finish loading.");
            // Steam sessions use the loopback options prepared by BeginSteam instead of the
            // configured address and room.
            PrototypeOptions options=_steamOptions??Options(role);
            _savedPorts=PhotonNetwork.ServerPortOverrides;_savedAuth=PhotonNetwork.AuthValues;_savedAppId=PhotonNetwork.NetworkingClient.AppId;_savedVersion=PhotonNetwork.GameVersion;_savedMtu=PhotonNetwork.NetworkingClient.LoadBalancingPeer.MaximumTransferUnit;
            // From here _active is true, so any later failure goes through StopSession and
            // restores the settings saved just above.
            _active=true;_matchScore=_usingSteam || _hudSmoke?new LobbyMatchScore():null;_rematchNumber=0;_rematchArmed=_rematchPreparing=false;
            _seenRoom=false;_connecting=true;_operationError=null;PhotonNetwork.NetworkingClient.OpResponseReceived+=OnOperationResponse;_panel=false;
            try
            {
                if(role==PrototypeRole.Host)
                {
                    string modDirectory=Path.GetDirectoryName(Info.Location);
                    // Each hosted session gets a fresh work folder under the BepInEx cache, named
                    // by a new GUID.
                    string workDirectory=Path.Combine(Paths.CachePath,"RoundsP2P",Guid.NewGuid().ToString("N"));
                    _server=new LuxonServerProcess(Path.Combine(modDirectory,"luxon","luxon_server.exe"),workDirectory,options,message=>Logger.LogInfo("[Luxon] "+message));
                    WriteTrace("server_started","pid="+_server.ProcessId);
                }
                // Setup exceptions here call Fail instead of throwing, so BeginSteam checks
                // _active afterwards to detect them.
                _connectionRoutine=StartCoroutine(Connect(options));
            }
            catch(Exception error){Fail(error.Message);}
        }

        /// <summary>
        /// Three waits in turn: the hosted server listening (host only), the master connection,
        /// then the room. Each gets its own full timeout, so with 30 seconds a host could wait up
        /// to 90 seconds in total. Every wait gives up quietly if StopSession cleared _active.
        /// </summary>
        private IEnumerator Connect(PrototypeOptions options)
        {
            double deadline=_clock.Elapsed.TotalSeconds+options.TimeoutSeconds;
            while(_active && _server!=null && !_server.IsListening)
            {
                if(_server.HasExited){Fail("The hosted server exited before binding its UDP ports.");yield break;}
                if(_clock.Elapsed.TotalSeconds>=deadline){Fail("Timed out waiting for the hosted server to listen.");yield break;}
                yield return null;
            }
            if(!_active) yield break;
            if(_server!=null) WriteTrace("server_listening","master="+options.MasterPort+";game="+options.GamePort);
            // Ports are cast to ushort. The values come from config, the command line or
            // FreeUdpPort.
            PhotonNetwork.ServerPortOverrides=new PhotonPortDefinition{MasterServerPort=(ushort)options.MasterPort,GameServerPort=(ushort)options.GamePort};
            // A new random user id for each session, used with the Auth mode set below.
            PhotonNetwork.AuthValues=new AuthenticationValues(Guid.NewGuid().ToString("N"));
            // Steam sessions lower the peer MTU to 1000; StopSession restores the saved value.
            if(_usingSteam) PhotonNetwork.NetworkingClient.LoadBalancingPeer.MaximumTransferUnit=1000;
            // No name server, UDP only and no fallback, so Photon connects straight to
            // HostAddress:MasterPort.
            AppSettings appSettings=new AppSettings{AppIdRealtime=PrototypeAppId,AppVersion=ProtocolVersion,UseNameServer=false,Server=options.HostAddress,Port=options.MasterPort,Protocol=ConnectionProtocol.Udp,EnableProtocolFallback=false,AuthMode=AuthModeOption.Auth,EnableLobbyStatistics=false};
            _status="Connecting to "+options.HostAddress+":"+options.MasterPort;
            if(!PhotonNetwork.ConnectUsingSettings(appSettings,false)){Fail("Photon rejected direct-master connection.");yield break;}
            WriteTrace("connect_started",_status);
            deadline=_clock.Elapsed.TotalSeconds+options.TimeoutSeconds;
            while(_active && PhotonNetwork.NetworkClientState!=ClientState.ConnectedToMasterServer)
            {
                if(PhotonNetwork.NetworkClientState==ClientState.Disconnected){Fail("Connection failed: "+PhotonNetwork.NetworkingClient.DisconnectedCause);yield break;}
                if(_clock.Elapsed.TotalSeconds>=deadline){Fail("Timed out connecting to the local master server.");yield break;}
                if(_server!=null && _server.HasExited){Fail("The hosted server exited during connection.");yield break;}
                yield return null;
            }
            if(!_active) yield break;
            // Sets the stock handler's private m_searchingType field to its HostRoom value by
            // reflection, for both roles.
            FieldInfo searching=AccessTools.Field(typeof(NetworkConnectionHandler),"m_searchingType");
            searching.SetValue(NetworkConnectionHandler.instance,Enum.Parse(searching.FieldType,"HostRoom"));
            // Steam sessions show the loading screen later, through the RPCA_FoundGame prefix.
            if(!_usingSteam) ShowMatchLoading();
            // The room is invisible and capped at two players. The stock room-code property
            // carries the room name.
            RoomOptions room=new RoomOptions{MaxPlayers=2,IsOpen=true,IsVisible=false,CustomRoomProperties=new Hashtable{{NetworkConnectionHandler.ROOM_CODE,options.RoomName}}};
            // The host creates the room by name and the client joins it by name, so the client
            // fails until the host's room exists.
            bool start=options.Role==PrototypeRole.Host?PhotonNetwork.CreateRoom(options.RoomName,room,TypedLobby.Default,null):PhotonNetwork.JoinRoom(options.RoomName,null);
            if(!start){Fail("Photon rejected the create/join operation.");yield break;}
            _status="Waiting to join room "+options.RoomName;
            deadline=_clock.Elapsed.TotalSeconds+options.TimeoutSeconds;
            while(_active && !PhotonNetwork.InRoom)
            {
                if(_operationError!=null){Fail(_operationError);yield break;}
                if(_clock.Elapsed.TotalSeconds>=deadline){Fail("Timed out joining room; check host address, ports and room name.");yield break;}
                if(PhotonNetwork.NetworkClientState==ClientState.Disconnected){Fail("Disconnected while joining the room.");yield break;}
                yield return null;
            }
            if(!_active) yield break;
            // The coroutine is about to finish, so its handle is cleared to stop StopSession from
            // stopping a finished routine.
            _connecting=false;_connectionRoutine=null;
            _seenRoom=true;
            _status="Room joined; waiting for the second player (press Space when the stock game asks).";
            WriteTrace("room_joined","actor="+PhotonNetwork.LocalPlayer.ActorNumber+";server="+PhotonNetwork.ServerAddress);
            // Tells the Steam lobby session that the Photon room is ready.
            if(_usingSteam) _steam?.OnPhotonRoomReady();
        }

        /// <summary>
        /// Runs every frame even when idle, so the F8 toggle, the post-stop Photon pumping and the
        /// Steam callbacks keep working.
        /// </summary>
        private void Update()
        {
            if(Input.GetKeyDown(KeyCode.F8)) _panel=!_panel;
            PumpStoppedPhoton();
            UpdateSteamFeatures();
            if(!_active) return;
            ClientState state=PhotonNetwork.NetworkClientState;
            // Writes a trace line only when the client state changes, not on every frame.
            if(state!=_lastState){_lastState=state;WriteTrace("photon_state",state+";server="+PhotonNetwork.ServerAddress);}
            if(!_connecting && _seenRoom && !PhotonNetwork.InRoom)
            {
                // The stock arena can lose Photon's room without closing the peer. End this
                // exclusive test session deterministically instead of leaving the menus blocked.
                _status="Session ended; stock network settings restored.";
                StopSession();
                return;
            }
            // Catches a crash of the hosted server once the room is already joined.
            if(_server!=null && _server.HasExited) Fail("The hosted server exited.");
        }

        /// <summary>
        /// Immediate-mode panel shown while _panel is true. When idle, its text fields write
        /// straight into the config entries that Options reads.
        /// </summary>
        private void OnGUI()
        {
            if(!_panel) return;
            GUILayout.BeginArea(new Rect(20,90,580,320),GUI.skin.box);
            GUILayout.Label("ROUNDS P2P — IPv4 diagnostics 0.2 (F8)");
            GUILayout.Label(_status);
            if(!_active)
            {
                GUILayout.Label("Server IPv4 (client):");_host.Value=GUILayout.TextField(_host.Value);
                GUILayout.Label("Host IPv4 reachable by friend (host advertises it):");_advertised.Value=GUILayout.TextField(_advertised.Value);
                GUILayout.Label("Room name:");_room.Value=GUILayout.TextField(_room.Value);
                GUILayout.BeginHorizontal();
                if(GUILayout.Button("Host on this PC")){try{Begin(PrototypeRole.Host);}catch(Exception e){Fail(e.Message);}}
                if(GUILayout.Button("Join host")){try{Begin(PrototypeRole.Client);}catch(Exception e){Fail(e.Message);}}
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.Label("Photon: "+PhotonNetwork.NetworkClientState+"; players: "+(PhotonNetwork.InRoom?PhotonNetwork.CurrentRoom.PlayerCount:0));
                // GetPing measures the round trip to the master/game server, not to the other
                // player.
                GUILayout.Label("UDP server RTT: "+PhotonNetwork.GetPing()+" ms (not peer RTT)");
                // NetworkRestart runs after StopSession has restored the stock settings, so the
                // game restarts its own networking with them.
                if(GUILayout.Button("Disconnect prototype")){ StopSession(); NetworkConnectionHandler.instance.NetworkRestart(); }
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Opens the panel so the error is visible, then ends the session. If a loading screen is
        /// up, the stock restart is used to leave it.
        /// </summary>
        private void Fail(string message)
        {
            _status="ERROR: "+message;_panel=true;Logger.LogError(_status);WriteTrace("error",message);
            StopSession();
            if(LoadingScreen.instance!=null && LoadingScreen.instance.IsLoading) NetworkConnectionHandler.instance?.NetworkRestart();
        }

        /// <summary>
        /// Returns at once if no session is active, so calling it again from Fail, Update or
        /// OnDestroy is harmless.
        /// </summary>
        private void StopSession()
        {
            if(!_active) return;
            _active=false;
            _matchScore=null;
            _mapBeforeRematch=null;
            _rematchArmed=_rematchPreparing=false;
            _matchHud.Hide();
            _connecting=false;
            // The callback is removed before disconnecting, so late room-operation errors no
            // longer set _operationError.
            PhotonNetwork.NetworkingClient.OpResponseReceived-=OnOperationResponse;
            if(_connectionRoutine!=null){StopCoroutine(_connectionRoutine);_connectionRoutine=null;}
            try
            {
                // The inner finally disposes the server even if Disconnect throws, and the outer
                // catch only logs, so restoring the settings below always runs.
                try
                {
                    if(PhotonNetwork.IsConnected) PhotonNetwork.Disconnect();
                }
                finally{_server?.Dispose();}
            }
            catch(Exception cleanupError){Logger.LogError("Prototype cleanup: "+cleanupError.Message);WriteTrace("cleanup_error",cleanupError.Message);}
            finally
            {
                _server=null;
                PhotonNetwork.ServerPortOverrides=_savedPorts;
                PhotonNetwork.AuthValues=_savedAuth;
                PhotonNetwork.NetworkingClient.AppId=_savedAppId;
                PhotonNetwork.GameVersion=_savedVersion;
                PhotonNetwork.NetworkingClient.LoadBalancingPeer.MaximumTransferUnit=_savedMtu;
                // Photon may still be Disconnecting here; PumpStoppedPhoton then keeps dispatching
                // on later frames.
                _disconnectPending=PhotonNetwork.NetworkClientState==ClientState.Disconnecting;
                // The Steam flags are cleared before OnPhotonStopped runs, so anything that
                // callback starts sees a stopped session.
                bool wasSteam=_usingSteam;
                _usingSteam=false;
                _steamOptions=null;
                WriteTrace("session_stopped","settings_restored");
                if(wasSteam) _steam?.OnPhotonStopped();
            }
        }
        /// <summary>
        /// Runs only after a session has stopped. If the peer is already disconnected but the
        /// client is still Disconnecting, it dispatches up to 64 queued commands per frame so the
        /// client can reach Disconnected.
        /// </summary>
        private void PumpStoppedPhoton()
        {
            if(!_disconnectPending || _active) return;
            LoadBalancingClient client=PhotonNetwork.NetworkingClient;
            if(client.LoadBalancingPeer.PeerState==PeerStateValue.Disconnected && client.State==ClientState.Disconnecting) for(int i=0;i<64 && client.LoadBalancingPeer.DispatchIncomingCommands();i++) {}
            _disconnectPending=client.State==ClientState.Disconnecting;
        }

        /// <summary>
        /// Writes one line per event: seconds with three decimals, a tab, the name, a tab, then the
        /// detail, for example "12.345\troom_joined\tactor=1;...". Newlines in the detail become
        /// spaces so each event stays on one line.
        /// </summary>
        internal void WriteTrace(string name,string detail)
        {
            lock(_traceLock)
            {
                StreamWriter writer = _trace;
                if (writer == null) return;
                writer.WriteLine(_clock.Elapsed.TotalSeconds.ToString("F3",CultureInfo.InvariantCulture)+"\t"+name+"\t"+detail.Replace('\r',' ').Replace('\n',' '));
            }
        }
        private void OnApplicationQuit() => StopSession();
        /// <summary>
        /// The session stops first, then Steam, the menus and the patches are released. The trace
        /// closes last so the earlier steps can still write to it, and clearing Instance makes
        /// every static handler fall back to stock behaviour.
        /// </summary>
        private void OnDestroy()
        {
            StopSession();_steam?.Dispose();_steamMenu?.Dispose();_matchHud.Dispose();_sandboxInputFont.Dispose();_smokeHarmony?.UnpatchSelf();_wireHarmony?.UnpatchSelf();
            lock(_traceLock){_trace?.Dispose();_trace=null;}
            Instance=null;
        }

        #region Match score HUD
        private void InstallMatchHudHooks(Harmony harmony)
        {
            // _hudSmoke is set here, in Awake, before Begin uses it to decide whether to create a
            // match score.
            _hudSmoke=SmokeEnabled && Array.IndexOf(Environment.GetCommandLineArgs(),"--rounds-p2p-hud-smoke")>=0;
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace),"GameOver"),prefix:new HarmonyMethod(typeof(Plugin),nameof(RecordMatchWinner)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace),"ResetMatch"),postfix:new HarmonyMethod(typeof(Plugin),nameof(CommitRematchScore)));
        }
        /// <summary>
        /// Prefix on GameOver. With a session score and exactly two players in the room, it credits
        /// the winning team's Photon actor and remembers the current map so the rematch wait can
        /// tell when a new one has loaded.
        /// </summary>
        private static void RecordMatchWinner(int winningTeamID)
        {
            Plugin plugin=Instance;if(plugin?._matchScore==null || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.PlayerCount!=2) return;
            plugin._matchScore.RecordMatchWinner(ActorForTeam(winningTeamID));
            plugin._mapBeforeRematch=MapManager.instance?.currentMap;
        }
        /// <summary>
        /// Postfix on ResetMatch. It advances the rematch number and arms WrapRematchStart for the
        /// next DoStartGame. The trace is written only when StartRematch reports true.
        /// </summary>
        private static void CommitRematchScore()
        {
            Plugin plugin=Instance;if(plugin?._matchScore==null || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.PlayerCount!=2) return;
            if(plugin._matchScore.StartRematch()) plugin.WriteTrace("lobby_rematch_score",string.Format("team0={0};team1={1}",plugin.MatchWinsForTeam(0),plugin.MatchWinsForTeam(1)));
            plugin._rematchNumber++;
            plugin._rematchArmed=true;
        }
        /// <summary>
        /// Returns the owner actor number of the first player on that team that has a Photon view,
        /// or 0 if there is none.
        /// </summary>
        private static int ActorForTeam(int teamId)
        {
            PlayerManager manager=PlayerManager.instance;if(manager==null) return 0;
            foreach(Player player in manager.players) if(player!=null && player.TeamID==teamId && player.data!=null && player.data.view!=null) return player.data.view.OwnerActorNr;
            return 0;
        }
        /// <summary>
        /// Wins are stored per actor, so team wins are looked up through the actor currently on
        /// that team. With no session score it returns 0.
        /// </summary>
        internal int MatchWinsForTeam(int teamId)=>_matchScore?.WinsFor(ActorForTeam(teamId))??0;
        /// <summary>
        /// The HUD shows only while a session score exists, the stock small round counter is
        /// visible and the client is in a room. The peer ping is null when there is no Steam
        /// session.
        /// </summary>
        private void LateUpdate()
        {
            UIHandler ui=UIHandler.instance;if(_matchScore==null || ui==null || ui.roundCounterSmall==null || !ui.roundCounterSmall.isActiveAndEnabled || !PhotonNetwork.InRoom){_matchHud.Hide();return;}
            _matchHud.Refresh(ui.roundCounterSmall,MatchWinsForTeam(0),MatchWinsForTeam(1),_steam?.PeerPingMilliseconds);
        }
        #endregion

        #region Rematch synchronization
        private void InstallRematchHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace),"GameOverRematch"),transpiler:new HarmonyMethod(typeof(Plugin),nameof(ReplacePreviewLoad)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace),"GetRematchYesNo"),prefix:new HarmonyMethod(typeof(Plugin),nameof(DismissRematchPrompt)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace),"DoStartGame"),postfix:new HarmonyMethod(typeof(Plugin),nameof(WrapRematchStart)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace),"PlayerDied"),prefix:new HarmonyMethod(typeof(Plugin),nameof(AllowRoundEnding)));
        }
        /// <summary>
        /// Transpiler for GameOverRematch. It turns the first LoadNextLevel call into a static call
        /// to LoadRematchPreview; the manager instance and both bools are already on the stack in
        /// the order the static method's parameters expect.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplacePreviewLoad(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo load=AccessTools.Method(typeof(MapManager),"LoadNextLevel");
            MethodInfo replacement=AccessTools.Method(typeof(Plugin),nameof(LoadRematchPreview));
            var list=new List<CodeInstruction>(instructions);
            CodeInstruction instruction=list.Find(code=>code.Calls(load));
            // Throws instead of returning the method unchanged when the stock call cannot be
            // found.
            if(instruction==null) throw new InvalidOperationException("RoundsP2P could not locate the stock rematch map preload.");
            instruction.opcode=OpCodes.Call;
            instruction.operand=replacement;
            return list;
        }
        /// <summary>
        /// Without a session score the stock preload runs as before.
        /// </summary>
        private static void LoadRematchPreview(MapManager manager,bool callInImmediately,bool forceLoad)
        {
            Plugin plugin=Instance;if(plugin?._matchScore==null){manager.LoadNextLevel(callInImmediately,forceLoad);return;}
            // The stock method chooses first and loads immediately. Defer the choice and map
            // load until both clients have acknowledged the same match number.
            plugin.WriteTrace("rematch_preview_skipped","map_is_requested_after_both_votes");
        }
        /// <summary>
        /// Prefix that lets the stock rematch prompt run but stops its yes/no effects and plays its
        /// animations out, during session matches only.
        /// </summary>
        private static void DismissRematchPrompt()
        {
            if(Instance?._matchScore==null) return;
            PopUpHandler popup=UIHandler.instance?.popUpHandler;if(popup==null) return;
            popup.yesPart.Stop();popup.noPart.Stop();popup.yesAnim.PlayOut();popup.noAnim.PlayOut();
        }
        /// <summary>
        /// Prefix on PlayerDied. Returning false skips the stock method while a rematch is still
        /// being prepared.
        /// </summary>
        private static bool AllowRoundEnding() => Instance?._rematchPreparing!=true;
        /// <summary>
        /// Postfix that swaps the coroutine returned by DoStartGame for a wrapper. Clearing
        /// _rematchArmed makes this happen once per ResetMatch.
        /// </summary>
        private static void WrapRematchStart(GM_ArmsRace __instance,ref IEnumerator __result)
        {
            Plugin plugin=Instance;if(plugin==null || !plugin._rematchArmed || plugin._matchScore==null) return;
            plugin._rematchArmed=false;
            __result=plugin.RunRematchStart(__instance,__result,plugin._matchScore,plugin._mapBeforeRematch,plugin._rematchNumber);
        }
        /// <summary>
        /// Steps the stock start coroutine by hand. The first WaitForSecondsRealtime it yields is
        /// replaced by the wait for both clients' maps; every other yield passes through unchanged.
        /// </summary>
        private IEnumerator RunRematchStart(GM_ArmsRace game,IEnumerator original,LobbyMatchScore session,MapWrapper oldMap,int number)
        {
            _rematchPreparing=true;
            bool waitedForLoad=false;
            try
            {
                while(IsRematchActive(game,session,number) && original.MoveNext())
                {
                    if(!waitedForLoad && original.Current is WaitForSecondsRealtime)
                    {
                        yield return WaitForBothMaps(game,session,oldMap,number);
                        waitedForLoad=true;
                    }
                    else yield return original.Current;
                }
                // After the stock coroutine ends, the battle stays paused until the map has been
                // entered and both players are alive.
                if(!IsRematchActive(game,session,number)) yield break;
                // Steam's cards can finish before the replacement arena exists. Keep the
                // stock battle paused until the arena and both players are actually present.
                GameManager.instance.battleOngoing=false;
                while(IsRematchActive(game,session,number) && !PlayersAndMapEntered()) yield return null;
                if(IsRematchActive(game,session,number))
                {
                    GameManager.instance.battleOngoing=true;
                    WriteTrace("rematch_battle_ready","cards_finished;map_entered;players_spawned");
                }
            }
            finally
            {
                (original as IDisposable)?.Dispose();
                // _rematchPreparing is cleared only if this is still the current session and
                // rematch, so a newer rematch keeps its own flag.
                if(_matchScore==session && _rematchNumber==number)_rematchPreparing=false;
            }
        }
        /// <summary>
        /// Publishes "number:levelID" once a new map is loaded, the old one is unloaded and a level
        /// id exists; rematch 2 on level 7 gives "2:7". Values left from an earlier rematch have a
        /// different number prefix and never match. A failed SetCustomProperties is retried on the
        /// next frame.
        /// </summary>
        private IEnumerator WaitForBothMaps(GM_ArmsRace game,LobbyMatchScore session,MapWrapper oldMap,int number)
        {
            string ready=null;
            while(IsRematchActive(game,session,number))
            {
                MapManager manager=MapManager.instance;MapWrapper map=manager?.currentMap;
                if(ready==null && map!=null && map!=oldMap && (oldMap==null || !oldMap.Scene.isLoaded) && map.Scene.isLoaded && map.Map!=null && manager.currentLevelID>=0)
                {
                    string value=number+":"+manager.currentLevelID;
                    if(PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{{RematchReadyKey,value}},null,null)) ready=value;
                }
                if(ready!=null && BothPlayersLoaded(ready))
                {
                    WriteTrace("rematch_map_ready","both_clients_loaded_matching_map");
                    yield break;
                }
                yield return null;
            }
        }
        /// <summary>
        /// Any change of session, rematch number, game-mode state or player count makes the waiting
        /// coroutines stop.
        /// </summary>
        private bool IsRematchActive(GM_ArmsRace game,LobbyMatchScore session,int number)
            =>_matchScore==session && _rematchNumber==number && game!=null && game.isActiveAndEnabled && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.PlayerCount==2;
        /// <summary>
        /// Every player in the room must hold the same string; a missing property counts as not
        /// ready.
        /// </summary>
        private static bool BothPlayersLoaded(string ready)
        {
            foreach(Photon.Realtime.Player player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                if(!player.CustomProperties.TryGetValue(RematchReadyKey,out object value) || value as string!=ready) return false;
            }
            return true;
        }
        /// <summary>
        /// Needs the current map entered and exactly two players who are playing and not dead.
        /// </summary>
        private static bool PlayersAndMapEntered()
        {
            Map map=MapManager.instance?.currentMap?.Map;List<Player> players=PlayerManager.instance?.players;
            if(map==null || !map.hasEntered || players==null || players.Count!=2) return false;
            foreach(Player player in players) if(player==null || player.data==null || !player.data.isPlaying || player.data.dead) return false;
            return true;
        }
        #endregion

        #region Steam lobbies
        internal string SteamStatus => _steam?.Status??_steamUnavailable;
        internal bool HasSteamLobby => _steam?.HasLobby??false;
        internal bool CanInviteSteamFriend => _steam?.CanInvite??false;
        /// <summary>
        /// Each prefix returns false when it takes over, so Harmony skips the stock method;
        /// otherwise stock code runs.
        /// </summary>
        private static void InstallSteamHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(MainMenuHandler),"PlayOnlineMultiplayer"),prefix:new HarmonyMethod(typeof(Plugin),nameof(OpenSteamOnline)));
            // The Online button is implemented by the separate CheckUserPrivilegeButton
            // component. Patch its activation path as well as the surrounding page method.
            harmony.Patch(AccessTools.Method(typeof(CheckUserPrivilegeButton),"TestPrivilege"),prefix:new HarmonyMethod(typeof(Plugin),nameof(OpenSteamOnlineFromMainMenu)));
            foreach(string method in new[]{"HostPrivateRoom","HostPrivateAndInviteFriend"})
                harmony.Patch(AccessTools.Method(typeof(NetworkConnectionHandler),method),prefix:new HarmonyMethod(typeof(Plugin),nameof(CreateSteamLobbyFromStockRoom)));
            harmony.Patch(AccessTools.Method(typeof(ClientSteamLobby),"OnLobbyJoinRequest"),prefix:new HarmonyMethod(typeof(Plugin),nameof(HandleSteamInvite)));
            harmony.Patch(AccessTools.Method(typeof(NetworkConnectionHandler),"RPCA_FoundGame"),prefix:new HarmonyMethod(typeof(Plugin),nameof(PrepareSteamMatchLoading)));
        }
        /// <summary>
        /// The Steam menu is always created. Without an initialized Steam client, only the
        /// unavailable message is set.
        /// </summary>
        private void InitializeSteamFeatures()
        {
            _steamMenu=new NativeSteamMenu(this);
            if(!SteamManager.Initialized){_steamUnavailable="Steam недоступен. Запустите Steam и войдите в аккаунт.";return;}
            _steam=new SteamLobbySession(this,GameFingerprint());
            string invite=null;
            string[] args=Environment.GetCommandLineArgs();
            // The last "+connect_lobby <id>" pair among the process arguments gives an invite
            // lobby id.
            for(int i=0;i+1<args.Length;i++) if(args[i]=="+connect_lobby")invite=args[i+1];
            SteamApps.GetLaunchCommandLine(out string publicLaunch,2048);
            // The Steam launch command line, when it matches, overrides the process arguments; for
            // "+connect_lobby 123" the group holds "123". A non-numeric id fails TryParse and is
            // ignored.
            Match launchMatch=Regex.Match(publicLaunch??string.Empty,@"(?:^|\s)\+connect_lobby\s+(\d+)");
            if(launchMatch.Success) invite=launchMatch.Groups[1].Value;
            if(ulong.TryParse(invite,out ulong id)) _steam.ReceiveInvite(new CSteamID(id),null);
            if(Array.IndexOf(args,"--rounds-p2p-steam-ui-smoke")>=0) StartCoroutine(SteamUiSmoke());
        }
        /// <summary>
        /// Once the plugin exists, the stock Online flow is skipped even when opening the mod's
        /// page fails; the error goes to ShowSteamFailure.
        /// </summary>
        private static bool OpenSteamOnline()
        {
            if(Instance==null) return true;
            try{Instance._steamMenu?.OpenOnline();}catch(Exception error){Instance.ShowSteamFailure(error.Message);}return false;
        }
        /// <summary>
        /// Only privilege buttons under the main menu page are rerouted; the same component
        /// elsewhere keeps its stock behaviour.
        /// </summary>
        private static bool OpenSteamOnlineFromMainMenu(CheckUserPrivilegeButton __instance)
        {
            ListMenuPage menu=MainMenuHandler.instance?.MainMenu;
            if(menu==null || !__instance.transform.IsChildOf(menu.transform)) return true;
            Instance?.WriteTrace("steam_online_routed","main_menu_privilege_button");
            return OpenSteamOnline();
        }
        /// <summary>
        /// Both stock private-room entry points create a Steam lobby and show the mod's lobby page
        /// instead.
        /// </summary>
        private static bool CreateSteamLobbyFromStockRoom(){if(Instance?._steamMenu==null) return true;Instance.CreateSteamLobby();Instance._steamMenu.ShowLobby();return false;}
        private static bool HandleSteamInvite(ClientSteamLobby __instance,GameLobbyJoinRequested_t param)
        {
            Plugin plugin=Instance;if(plugin?._steam==null) return true;
            CSteamID lobby=param.m_steamIDLobby;
            // Stock JoinLobby is not called now; it is passed as a callback that SteamLobbySession
            // may invoke later through reflection.
            plugin._steam.ReceiveInvite(lobby,()=>AccessTools.Method(typeof(ClientSteamLobby),"JoinLobby").Invoke(__instance,new object[]{lobby}));
            return false;
        }
        private static void PrepareSteamMatchLoading(){if(Instance?._usingSteam ?? false) Instance.ShowMatchLoading();}
        /// <summary>
        /// Closes the character and main menus, sets the stock game start time to 1 and starts the
        /// loading screen.
        /// </summary>
        private void ShowMatchLoading()
        {
            CharacterCreatorHandler.instance?.CloseMenus();
            MainMenuHandler.instance.Close();
            TimeHandler.instance.gameStartTime=1f;
            LoadingScreen.instance.StartLoading(true);
        }

        internal void CreateSteamLobby()
        {
            try{if(_steam==null) throw new InvalidOperationException(_steamUnavailable);_steam.Create();}
            catch(Exception error){ShowSteamFailure(error.Message);}
        }
        internal void InviteSteamFriend(){try{_steam?.Invite();}catch(Exception error){ShowSteamFailure(error.Message);}}
        internal void LeaveSteamLobby()
        {
            _steam?.Leave();StopSession();
            // The Steam match screen reuses the current hosted session. After leaving, stop
            // listening and return to the stock main menu through the game's own shutdown.
            if(GameManager.instance!=null && GameManager.instance.isPlaying) NetworkConnectionHandler.instance.NetworkRestart();
        }
        internal void ShowSteamFailure(string message)
        {
            _steamUnavailable=message;WriteTrace("steam_error",message);Logger.LogError(message);_steamMenu?.Refresh();
        }
        /// <summary>
        /// Picks two different free loopback UDP ports for the local server and hosts with a
        /// 40-second timeout.
        /// </summary>
        internal PrototypeOptions StartSteamHost(string room)
        {
            int master=FreeUdpPort(),game;
            do{game=FreeUdpPort();}while(game==master);
            PrototypeOptions options=new PrototypeOptions(PrototypeRole.Host,"127.0.0.1","127.0.0.1",room,master,game,40);
            BeginSteam(options);return options;
        }
        internal void StartSteamClient(int master,int game,string room)=>BeginSteam(new PrototypeOptions(PrototypeRole.Client,"127.0.0.1","127.0.0.1",room,master,game,40));
        private void BeginSteam(PrototypeOptions options)
        {
            _usingSteam=true;_steamPlayerJoined=false;_steamOptions=options;
            // A Begin that throws before the session is active leaves StopSession nothing to reset,
            // so the Steam flags are cleared here; later direct sessions must not inherit them.
            try{Begin(options.Role);}catch{_usingSteam=false;_steamOptions=null;throw;}
            // Begin reports setup failures through Fail without throwing, so an inactive session
            // afterwards means the start failed.
            if(!_active) throw new InvalidOperationException("Не удалось подготовить игровую сессию.");
        }
        /// <summary>
        /// Used from the Steam side to end the Photon part; the stock restart runs only while a
        /// game is in progress.
        /// </summary>
        internal void StopSteamPhoton(){StopSession();if(GameManager.instance!=null && GameManager.instance.isPlaying) NetworkConnectionHandler.instance.NetworkRestart();}
        internal void ShowSteamLobbyPage()=>_steamMenu?.ShowLobby();
        internal void SimulateSteamFailureForSmoke()
        {
            if(!SmokeEnabled || _steam==null) throw new InvalidOperationException("Steam failure smoke requires the explicit test driver and a running Steam client.");
            _steam.Fail("Тестовое завершение соединения.");
        }
        /// <summary>
        /// Steam callbacks and menu refresh run every frame. Exceptions go to the Steam session's
        /// Fail instead of escaping Update.
        /// </summary>
        private void UpdateSteamFeatures()
        {
            try
            {
                _steam?.Pump();_steamMenu?.Refresh();
                // Outside smoke runs, the local player is created once, after the room has two
                // players, the arms-race mode is active and loading has finished.
                if(_usingSteam && !_steamPlayerJoined && !SmokeEnabled && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.PlayerCount==2 && GM_ArmsRace.instance!=null && GM_ArmsRace.instance.gameObject.activeInHierarchy && LoadingScreen.instance!=null && !LoadingScreen.instance.IsLoading)
                {
                    _steamPlayerJoined=true;
                    PlayerAssigner.instance.CreatePlayer(null,false);
                    WriteTrace("steam_player_joined","stock_player_assignment");
                }
            }
            catch(Exception error){_steam?.Fail(error.Message);}
        }
        /// <summary>
        /// Binds a loopback socket to port 0 so the OS picks a free port, then closes it before
        /// returning that number.
        /// </summary>
        private static int FreeUdpPort()
        {using(UdpClient client=new UdpClient(new IPEndPoint(IPAddress.Loopback,0)))return ((IPEndPoint)client.Client.LocalEndPoint).Port;}
        /// <summary>
        /// Hashes four game assemblies with SHA-256, joins them as "name:XX-XX-..." entries, then
        /// hashes that text again. The result is 64 lowercase hex characters, passed to
        /// SteamLobbySession.
        /// </summary>
        private static string GameFingerprint()
        {
            StringBuilder parts=new StringBuilder();
            using(SHA256 sha=SHA256.Create())
            {
                foreach(string name in new[]{"Assembly-CSharp.dll","Photon3Unity3D.dll","PhotonRealtime.dll","PhotonUnityNetworking.dll"})
                {
                    using(FileStream stream=File.OpenRead(Path.Combine(Application.dataPath,"Managed",name))) parts.Append(name).Append(':').Append(BitConverter.ToString(sha.ComputeHash(stream)));
                }
                return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(parts.ToString()))).Replace("-",string.Empty).ToLowerInvariant();
            }
        }
        /// <summary>
        /// Smoke run: open the stock Online page, click the mod's create-lobby button, wait up to
        /// 45 seconds for invites to become possible, hold, then leave and exit with code 0; any
        /// failed step exits with code 2.
        /// </summary>
        private IEnumerator SteamUiSmoke()
        {
            while(ListMenu.instance==null || !ListMenu.instance.IsInitialized) yield return null;
            ListMenuPage menu=MainMenuHandler.instance.MainMenu;
            Button online=menu.GetComponentInChildren<CheckUserPrivilegeButton>(true)?.GetComponent<Button>();
            if(online==null || !online.interactable)
            {
                FailSteamUiSmoke("Missing stock Online button.");
                yield break;
            }
            // Skips the intro if one is present, then clicks the real Online button so the same
            // patched route as a user click is tested.
            UnityEngine.Object.FindObjectOfType<SkipIntro>(true)?.Skip();
            menu.Show();online.onClick.Invoke();
            yield return null;
            // Using the same native page path as the Online button avoids matching titled
            // stock buttons incorrectly or clicking the Photon room button that is hidden behind it.
            if(!_steamMenu.TryClickCreateLobbyForSmoke()){FailSteamUiSmoke("Stock Online button did not open the mod's Online page.");yield break;}
            WriteTrace("steam_ui_stock_online_verified","clicked_native_online_and_create_lobby_buttons");
            double deadline=_clock.Elapsed.TotalSeconds+45;
            while(_steam!=null && !_steam.CanInvite && _clock.Elapsed.TotalSeconds<deadline) yield return null;
            if(_steam?.CanInvite!=true){WriteTrace("steam_ui_smoke_failed",SteamStatus);Application.Quit(2);yield break;}
            WriteTrace("steam_ui_smoke_ready","lobby_created;host_photon_ready;invite_available;no_invites_sent");
            // Leave time for a deliberate live two-client check without making the smoke
            // permanent. The Steam invite button remains available; it is not pressed here.
            float hold=float.TryParse(CommandLineValue("--rounds-p2p-steam-ui-hold="),out float value)?Math.Max(0,Math.Min(120,value)):15f;
            yield return new WaitForSecondsRealtime(hold);
            // Leaving the lobby also stops the hosted session, so the process exits with no server
            // left running.
            LeaveSteamLobby();
            WriteTrace("steam_ui_smoke_complete","lobby_and_host_cleaned");
            Application.Quit(0);
        }
        private void FailSteamUiSmoke(string reason)
        {
            WriteTrace("steam_ui_smoke_failed",reason);Application.Quit(2);
        }
        #endregion
    }
}
