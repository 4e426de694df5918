// Stands in for the game's match scene: its singletons, the networked player, skins and platform achievements.
using System;
using System.Collections.Generic;
using Photon.Pun;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InControl { public class InputDevice { } }

namespace FriendlyFoe.Platform
{
  public static class PlatformManager
  {
    static int _streak;
    public static void UnlockAchievement(string achievement)=>Store(SteamUserStats.SetAchievement(achievement));
    public static void ProgressAchievement(string achievement,int amount)=>Store(SteamUserStats.SetStat(achievement,_streak+=amount));
    public static void ClearAchievementsProgress()=>Store(SteamUserStats.SetStat("WIN_STREAK",_streak=0));
    // Only the writes Steam accepted (it refuses them while not running) are stored.
    static void Store(bool written){if(written) SteamUserStats.StoreStats();}
  }
}

public static class MatchScene
{
  public static void Build()
  {
    var root=new GameObject("Match");
    root.AddComponent<GameManager>();root.AddComponent<PlayerManager>();root.AddComponent<PlayerAssigner>();
    GameObject modes=Child(root,"GameModes"),arms=Child(modes,"ArmsRace"),pick=View(Child(root,"CardChoice"),903);
    modes.AddComponent<GameModeManager>();
    // Scene views carry fixed ids so that both peers address the same object.
    arms.SetActive(false);View(arms,901).AddComponent<GM_ArmsRace>();
    View(Child(root,"MapManager"),902).AddComponent<MapManager>();
    pick.AddComponent<CardChoice>().cards=Array.ConvertAll(new[]{"Reload","Big Bullet","Shield","Lifesteal","Tank"},n=>{GameObject c=Child(pick,n);c.SetActive(false);var info=c.AddComponent<CardInfo>();info.CardName=n;return info;});
    var canvas=new GameObject("MatchCanvas",typeof(RectTransform),typeof(Canvas));
    var ui=canvas.AddComponent<UIHandler>();ui.score=Label(canvas,"Score",300);
    RectTransform counter=Rect(canvas,"RoundCounterSmall",0,250,160,60);
    var rounds=ui.roundCounterSmall=counter.gameObject.AddComponent<RoundCounter>();
    (rounds.p1Parent,rounds.p1Platform)=Row(counter,0,15);(rounds.p2Parent,rounds.p2Platform)=Row(counter,1,-15);
    counter.gameObject.SetActive(false);
    var popup=ui.popUpHandler=Child(canvas,"PopUp").AddComponent<PopUpHandler>();
    popup.title=Label(popup.gameObject,"Title",40);
    (popup.yesAnim,popup.yesPart)=Answer(popup.gameObject,"Yes (key Y)");(popup.noAnim,popup.noPart)=Answer(popup.gameObject,"No (key N)");
    PhotonNetwork.PrefabPool=new PlayerPool();
  }
  static GameObject Child(GameObject parent,string name){var go=new GameObject(name);go.transform.SetParent(parent.transform,false);return go;}
  static GameObject View(GameObject go,int id){go.AddComponent<PhotonView>().ViewID=id;return go;}
  static RectTransform Rect(GameObject parent,string name,float x,float y,float w,float h)
  {
    var rect=(RectTransform)new GameObject(name,typeof(RectTransform)).transform;
    rect.SetParent(parent.transform,false);rect.anchoredPosition=new Vector2(x,y);rect.sizeDelta=new Vector2(w,h);return rect;
  }
  static TextMeshProUGUI Label(GameObject parent,string name,float y){var label=Rect(parent,name,0,y,400,30).gameObject.AddComponent<TextMeshProUGUI>();label.font=TMP_Settings.defaultFontAsset;return label;}
  // A team's row: one dot per round to win, and the platform image the dots stand on.
  static (Transform,Image) Row(RectTransform counter,int team,float y)
  {
    RectTransform row=Rect(counter.gameObject,"P"+(team+1),-20,y,100,20);
    for(int i=0;i<5;i++) Rect(row.gameObject,"Round"+i,i*20-40,0,16,16).gameObject.AddComponent<Image>();
    Image platform=Rect(counter.gameObject,"P"+(team+1)+"Platform",-20,y-12,110,4).gameObject.AddComponent<Image>();
    platform.color=PlayerSkinBank.GetPlayerSkinColors(team).winText;return (row,platform);
  }
  // An answer: its label, animated in and out, and its particle part (particles under its first child).
  static (CurveAnimation,GeneralParticleSystem) Answer(GameObject popup,string text)
  {
    TextMeshProUGUI label=Label(popup,text,0);label.text=text;label.gameObject.SetActive(false);
    GameObject part=Child(popup,text+" particles"),particles=Child(part,"Particles");
    for(int i=0;i<3;i++) Child(particles,"Particle"+i).SetActive(false);
    return (label.gameObject.AddComponent<CurveAnimation>(),part.AddComponent<GeneralParticleSystem>());
  }
}

// PUN makes the player from this pool on every peer, inactive so that PUN sets its view first.
sealed class PlayerPool : IPunPrefabPool
{
  public GameObject Instantiate(string prefabId,Vector3 position,Quaternion rotation)
  {
    var go=new GameObject(prefabId);go.SetActive(false);
    go.AddComponent<PhotonView>();go.AddComponent<CharacterData>();go.AddComponent<HealthHandler>();go.AddComponent<Player>();return go;
  }
  public void Destroy(GameObject gameObject)=>UnityEngine.Object.Destroy(gameObject);
}

public class GameManager : MonoBehaviour
{
  public static GameManager instance;
  public bool isPlaying,battleOngoing;
  void Awake()=>instance=this;
}

public class GameModeManager : MonoBehaviour
{
  public static GameModeManager instance;
  void Awake()=>instance=this;
  public void SetGameMode(string gameMode){foreach(Transform mode in transform) mode.gameObject.SetActive(mode.name==gameMode);GameManager.instance.isPlaying=true;}
}

public class PlayerAssigner : MonoBehaviour
{
  public static PlayerAssigner instance;
  bool _created;
  void Awake()=>instance=this;
  void Update()
  {
    if(GM_ArmsRace.instance?.isActiveAndEnabled!=true) return;
    if(Input.GetKeyDown(KeyCode.Space)) CreatePlayer(null,true);
    // F: the local player hits a living opponent.
    Player me=PlayerManager.instance.players.Find(p=>p.data.view.IsMine),foe=PlayerManager.instance.players.Find(p=>p!=me && !p.data.dead);
    if(Input.GetKeyDown(KeyCode.F) && me!=null && foe!=null && GameManager.instance.battleOngoing) foe.data.healthHandler.CallTakeDamage(new Vector2(0,50),default,null,me);
  }
  // One player per peer, and only in a running game.
  public void CreatePlayer(InControl.InputDevice inputDevice,bool isKeyboard=false)
  {
    if(_created || !GameManager.instance.isPlaying || !PhotonNetwork.InRoom) return;
    _created=true;PhotonNetwork.Instantiate("Player",Vector3.zero,Quaternion.identity,0,null);
  }
}

public class PlayerManager : MonoBehaviour
{
  public static PlayerManager instance;
  public List<Player> players=new();
  void Awake()=>instance=this;
  internal void Add(Player player){players.Add(player);players.Sort((a,b)=>a.PlayerID-b.PlayerID);}
  internal void PlayerDied(Player player)=>GM_ArmsRace.instance.PlayerDied(player,players.FindAll(p=>!p.data.dead).Count);
  internal void Revive(){foreach(Player p in players){p.data.dead=false;p.data.health=p.data.maxHealth;p.data.isPlaying=true;}}
}

public class Player : MonoBehaviour
{
  public int PlayerID,TeamID;
  public CharacterData data;
  void Awake()=>data=GetComponent<CharacterData>();
  // The room's first actor plays team 0, the second team 1.
  void Start(){PlayerID=TeamID=(GetComponent<PhotonView>().OwnerActorNr+1)%2;PlayerManager.instance.Add(this);}
  void OnDestroy()=>PlayerManager.instance?.players.Remove(this);
}

public class CharacterData : MonoBehaviour
{
  public PhotonView view;
  public bool isPlaying=true,dead;
  public float health=100,maxHealth=100;
  public HealthHandler healthHandler;
  public Player player;
  public List<string> currentCards=new();
  void Awake(){view=GetComponent<PhotonView>();healthHandler=GetComponent<HealthHandler>();player=GetComponent<Player>();}
}

public class HealthHandler : MonoBehaviour
{
  public enum DamageSource { Normal }
  // Damage reaches every peer through the victim's view: all see the same death.
  public void CallTakeDamage(Vector2 damage,Vector2 position,GameObject damagingWeapon=null,Player damagingPlayer=null,bool lethal=true,DamageSource damageSource=DamageSource.Normal)
    =>GetComponent<PhotonView>().RPC(nameof(RPCA_SendTakeDamage),RpcTarget.All,damage.magnitude,lethal);
  [PunRPC]
  public void RPCA_SendTakeDamage(float amount,bool lethal)
  {
    CharacterData data=GetComponent<CharacterData>();if(data.dead) return;
    data.health=Math.Max(lethal?0:1,data.health-amount);
    if(data.health<=0){data.dead=true;PlayerManager.instance.PlayerDied(data.player);}
  }
}

public class PlayerSkin { public Color winText; }
public static class PlayerSkinBank
{
  static readonly PlayerSkin[] Skins={new(){winText=new Color(1f,0.55f,0.1f)},new(){winText=new Color(0.2f,0.55f,1f)}};
  public static PlayerSkin GetPlayerSkinColors(int team)=>Skins[team&1];
}
