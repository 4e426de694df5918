// Stands in for the game's match UI: the score, the small round counter, the yes/no pop-up and its particle parts.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIHandler : MonoBehaviour
{
  public static UIHandler instance;
  public RoundCounter roundCounterSmall;
  public PopUpHandler popUpHandler;
  internal TextMeshProUGUI score;
  void Awake()=>instance=this;
  // Both show while a match runs.
  void Update()
  {
    bool playing=GameManager.instance!=null && GameManager.instance.isPlaying;GM_ArmsRace game=GM_ArmsRace.instance;
    if(roundCounterSmall.gameObject.activeSelf!=playing) roundCounterSmall.gameObject.SetActive(playing);
    score.text=playing && game!=null?$"Rounds {game.p1Rounds}:{game.p2Rounds}  Points {game.p1Points}:{game.p2Points}":"";
  }
}

public class RoundCounter : MonoBehaviour
{
  public Transform p1Parent,p2Parent;
  public Image p1Platform,p2Platform;
  // A row's first dots take the team's colour, one per round won.
  void Update(){GM_ArmsRace game=GM_ArmsRace.instance;if(game!=null){Fill(p1Parent,game.p1Rounds,0);Fill(p2Parent,game.p2Rounds,1);}}
  static void Fill(Transform row,int rounds,int team){for(int i=0;i<row.childCount;i++) row.GetChild(i).GetComponent<Image>().color=i<rounds?PlayerSkinBank.GetPlayerSkinColors(team).winText:new Color(0.3f,0.3f,0.3f);}
}

public class PopUpHandler : MonoBehaviour
{
  public enum YesNo { yes, no }
  public bool isPicking;
  public GeneralParticleSystem yesPart,noPart;
  public CurveAnimation yesAnim,noAnim;
  internal TextMeshProUGUI title;
  private YesNo currentYesNo;
  private Action<YesNo> functionToCall;
  public void StartPicking(string text,Action<YesNo> functionToCall)
  {
    this.functionToCall=functionToCall;title.text=text;isPicking=true;currentYesNo=YesNo.yes;
    yesAnim.PlayIn();noAnim.PlayIn();yesPart.loop=noPart.loop=true;yesPart.Play();noPart.Play();
  }
  // Keys Y and N answer.
  void Update()
  {
    if(!isPicking || !Input.GetKeyDown(KeyCode.Y) && !Input.GetKeyDown(KeyCode.N)) return;
    currentYesNo=Input.GetKeyDown(KeyCode.Y)?YesNo.yes:YesNo.no;DonePicking();
  }
  // The stock close only drops the question: the answers stay shown and their parts keep looping.
  private void DonePicking(){isPicking=false;title.text="";functionToCall?.Invoke(currentYesNo);}
}

public class CurveAnimation : MonoBehaviour
{
  public void PlayIn()=>gameObject.SetActive(true);
  public void PlayOut()=>gameObject.SetActive(false);
}

public class GeneralParticleSystem : MonoBehaviour
{
  public bool loop;
  float _until;
  // A burst shows the particles (children of the first child) for a second; a loop keeps them until Stop.
  public void Play(){_until=Time.realtimeSinceStartup+1f;Show(true);}
  public void Stop(){loop=false;_until=0;Show(false);}
  void Update(){if(!loop && _until>0 && Time.realtimeSinceStartup>_until) Stop();}
  void Show(bool on){if(transform.childCount>0) foreach(Transform particle in transform.GetChild(0)) particle.gameObject.SetActive(on);}
}
