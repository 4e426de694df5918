// Stands in for the game's match flow: arms-race rules (points, rounds, game over, rematch), card picks and map loads.
using System;
using System.Collections;
using System.Collections.Generic;
using FriendlyFoe.Platform;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GM_ArmsRace : MonoBehaviour
{
  public static GM_ArmsRace instance;
  public int p1Rounds,p2Rounds,p1Points,p2Points,roundsToWinGame=5,pointsToWinRound=2;
  bool _started;
  MapWrapper _oldMap;
  readonly List<int> _rematchVotes=new();
  PhotonView View=>GetComponent<PhotonView>();
  void Awake()=>instance=this;
  // The master loads the map the players spawn into; the loading screen goes once it is entered.
  void Start(){if(PhotonNetwork.IsMasterClient) MapManager.instance.LoadNextLevel();}
  void Update()
  {
    LoadingScreen loading=LoadingScreen.instance;
    if(loading!=null && loading.IsLoading && MapManager.instance.currentMap?.Map.hasEntered==true) loading.StopLoading();
    if(!_started && PhotonNetwork.IsMasterClient && PlayerManager.instance.players.Count==2){_started=true;View.RPC(nameof(RPCA_StartGame),RpcTarget.All);}
  }
  // Handlers note the map in place before the master's load request, which it sends a frame later.
  [PunRPC] public void RPCA_StartGame(){_oldMap=MapManager.instance.currentMap;StartCoroutine(DoStartGame());}
  public IEnumerator DoStartGame()
  {
    MapWrapper old=_oldMap;GameManager.instance.battleOngoing=false;
    yield return null;
    MapManager.instance.LoadNextLevel();
    yield return new WaitForSecondsRealtime(0.5f);
    yield return NewMap(old);
    foreach(Player player in PlayerManager.instance.players.ToArray()) yield return CardChoice.instance.DoPick(player.PlayerID);
    GameManager.instance.battleOngoing=true;
  }
  static IEnumerator NewMap(MapWrapper old){for(MapWrapper map;(map=MapManager.instance.currentMap)==null || map==old || !map.Map.hasEntered;) yield return null;}
  // Only the master scores: once a single player stands, the other team gets the point.
  public void PlayerDied(Player killedPlayer,int playersAlive){if(PhotonNetwork.IsMasterClient && playersAlive<=1) View.RPC(nameof(RPCA_NextPoint),RpcTarget.All,1-killedPlayer.TeamID);}
  [PunRPC] public void RPCA_NextPoint(int winningTeamID){_oldMap=MapManager.instance.currentMap;StartCoroutine(PointOver(winningTeamID));}
  IEnumerator PointOver(int winner)
  {
    GameManager.instance.battleOngoing=false;
    bool first=winner==0;int points=first?++p1Points:++p2Points;
    if(points<pointsToWinRound) yield return new WaitForSecondsRealtime(0.5f);
    else
    {
      p1Points=p2Points=0;
      if((first?++p1Rounds:++p2Rounds)>=roundsToWinGame){GameOver(winner);yield break;}
      // A won round moves to the next map, where the losers pick a card.
      MapWrapper old=_oldMap;
      yield return null;
      MapManager.instance.LoadNextLevel();
      yield return NewMap(old);
      foreach(Player player in PlayerManager.instance.players.ToArray()) if(player.TeamID!=winner) yield return CardChoice.instance.DoPick(player.PlayerID);
    }
    PlayerManager.instance.Revive();GameManager.instance.battleOngoing=true;
  }
  public void GameOver(int winningTeamID)
  {
    GameManager.instance.battleOngoing=false;
    // The stock game over records the local player's online win and streak.
    Player me=PlayerManager.instance.players.Find(p=>p.data.view.IsMine);
    if(me!=null && me.TeamID==winningTeamID){PlatformManager.UnlockAchievement("WIN_ONLINE_GAME");PlatformManager.ProgressAchievement("WIN_STREAK",1);}
    else PlatformManager.ClearAchievementsProgress();
    StartCoroutine(OfferRematch(winningTeamID));
  }
  IEnumerator OfferRematch(int winningTeamID){yield return new WaitForSecondsRealtime(2f);GameOverRematch(winningTeamID);}
  // The stock game preloads the next map while the players answer.
  public void GameOverRematch(int winningTeamID)
  {
    MapManager.instance.LoadNextLevel(false,false);
    UIHandler.instance.popUpHandler.StartPicking((winningTeamID==0?"ORANGE":"BLUE")+" WINS! REMATCH?",GetRematchYesNo);
  }
  public void GetRematchYesNo(PopUpHandler.YesNo yesNo)
  {
    if(yesNo==PopUpHandler.YesNo.yes) View.RPC(nameof(RPCA_RematchVote),RpcTarget.All,PhotonNetwork.LocalPlayer.ActorNumber);
    else Landfall.Network.NetworkConnectionHandler.instance.NetworkRestart();
  }
  // The master restarts the match for both once both players said yes.
  [PunRPC] public void RPCA_RematchVote(int actor){if(!_rematchVotes.Contains(actor)) _rematchVotes.Add(actor);if(PhotonNetwork.IsMasterClient && _rematchVotes.Count==2) View.RPC(nameof(RPCA_Rematch),RpcTarget.All);}
  [PunRPC] public void RPCA_Rematch(){_rematchVotes.Clear();_oldMap=MapManager.instance.currentMap;ResetMatch();StartCoroutine(DoStartGame());}
  public void ResetMatch(){p1Rounds=p2Rounds=p1Points=p2Points=0;PlayerManager.instance.Revive();GameManager.instance.isPlaying=true;}
}

public class CardInfo : MonoBehaviour { public string CardName; }

public class CardChoice : MonoBehaviour
{
  public static CardChoice instance;
  public CardInfo[] cards;
  public bool IsPicking;
  public int pickrID=-1;
  private List<GameObject> spawnedCards=new();
  private bool isPlaying;
  int _pickNumber,_picked,_sent;
  readonly System.Random _random=new();
  void Awake()=>instance=this;
  // Both peers run the same picks in order: a pick is known by its number, and one that arrives early is kept.
  internal IEnumerator DoPick(int pickerID)
  {
    int number=++_pickNumber;IsPicking=true;pickrID=pickerID;isPlaying=true;
    for(int i=0;i<3;i++){GameObject card=Instantiate(cards[_random.Next(cards.Length)].gameObject,transform);card.SetActive(true);spawnedCards.Add(card);}
    yield return new WaitForSecondsRealtime(0.3f);
    isPlaying=false;
    while(_picked<number) yield return null;
    foreach(GameObject card in spawnedCards) Destroy(card);
    spawnedCards.Clear();IsPicking=false;pickrID=-1;
  }
  // Keys 1-3 pick a card for the local picker.
  void Update()
  {
    if(!IsPicking || isPlaying) return;
    Player picker=PlayerManager.instance.players.Find(p=>p.PlayerID==pickrID);
    for(int i=0;i<spawnedCards.Count;i++) if(Input.GetKeyDown(KeyCode.Alpha1+i) && picker!=null && picker.data.view.IsMine) Pick(spawnedCards[i]);
  }
  public void Pick(GameObject pickedCard,bool clear=false)
  {
    if(!IsPicking || pickedCard==null || _sent==_pickNumber) return;
    _sent=_pickNumber;GetComponent<PhotonView>().RPC(nameof(RPCA_DoPick),RpcTarget.All,_pickNumber,pickrID,pickedCard.GetComponent<CardInfo>().CardName);
  }
  [PunRPC]
  public void RPCA_DoPick(int number,int pickerID,string cardName)
  {
    _picked=Math.Max(_picked,number);
    PlayerManager.instance.players.Find(p=>p.PlayerID==pickerID)?.data.currentCards.Add(cardName);
  }
}

public class Map : MonoBehaviour
{
  public bool hasEntered;
  void Start()=>StartCoroutine(Enter());
  IEnumerator Enter(){yield return new WaitForSecondsRealtime(0.3f);hasEntered=true;}
}

public class MapWrapper
{
  public Map Map;
  public Scene Scene;
  public MapWrapper(Map map,Scene scene){Map=map;Scene=scene;}
}

public class MapManager : MonoBehaviour
{
  public static MapManager instance;
  public string[] levels={"Arena","Bridge","Pillars","Pit","Towers","Ledges"};
  public MapWrapper currentMap;
  public int currentLevelID=-1;
  readonly System.Random _random=new();
  void Awake()=>instance=this;
  // The master picks another level; every peer loads it.
  public void LoadNextLevel(bool callInImmediately=false,bool forceLoad=false)
  {
    if(PhotonNetwork.IsMasterClient) GetComponent<PhotonView>().RPC(nameof(RPCA_LoadLevel),RpcTarget.All,levels[(currentLevelID+1+_random.Next(levels.Length-1))%levels.Length]);
  }
  // A level is built in code into a scene of its own; the old one is unloaded.
  [PunRPC]
  public void RPCA_LoadLevel(string sceneName)
  {
    int id=Array.IndexOf(levels,sceneName);MapWrapper old=currentMap;
    Scene scene=SceneManager.CreateScene(sceneName);var root=new GameObject(sceneName);
    SceneManager.MoveGameObjectToScene(root,scene);
    currentMap=new MapWrapper(root.AddComponent<Map>(),scene);currentLevelID=id;
    if(old!=null) SceneManager.UnloadSceneAsync(old.Scene);
  }
}
