// Stands in for the game's menu classes: list menu and pages, main menu, its button behaviours, intro, loading screen.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ListMenu : MonoBehaviour
{
    public static ListMenu instance;
    public bool Unfocus;
    private Stack<ListMenuPage> m_menuStack=new Stack<ListMenuPage>();
    internal RectTransform m_bar;
    public bool IsInitialized{get;private set;}
    private void Awake()=>instance=this;
    // The menu counts as built once a page is open after the first frame; the selection bar hides while unfocused.
    private void Update(){IsInitialized|=m_menuStack.Count>0;m_bar.gameObject.SetActive(!Unfocus && m_menuStack.Count>0);}
    internal void Push(ListMenuPage page){if(m_menuStack.Count>0) m_menuStack.Peek().Hide();m_menuStack.Push(page);}
    public void CloseTopPage()
    {
        if(m_menuStack.Count==0) return;
        m_menuStack.Pop().Hide();
        if(m_menuStack.Count>0){ListMenuPage top=m_menuStack.Peek();top.Show();UpdateBar(top);}
    }
    // The bar takes the page's height and sits on its first selectable button.
    public void UpdateBar(ListMenuPage page)
    {
        m_bar.sizeDelta=new Vector2(m_bar.sizeDelta.x,page.barHeight);
        if(page.FirstSelected!=null) m_bar.position=page.FirstSelected.transform.position;
    }
}

public class ListMenuPage : MonoBehaviour
{
    public float barHeight=80f;
    private ListMenuButton firstSelected;
    private Transform firstActiveChild;
    // A page built in code finds its first button itself; firstActiveChild is the list that holds it.
    internal ListMenuButton FirstSelected=>firstSelected!=null?firstSelected:(firstSelected=GetComponentInChildren<ListMenuButton>(true));
    public void Open(){ListMenu.instance.Push(this);Show();ListMenu.instance.UpdateBar(this);}
    public void Show()=>gameObject.SetActive(true);
    public void Hide()=>gameObject.SetActive(false);
}

public class ListMenuButton : MonoBehaviour {}

public class UILocalizedString : MonoBehaviour
{
    public TextMeshProUGUI Text;
    private string m_reference;
    private UnityEvent m_onStringUpdated=new UnityEvent();
    // There is one language, so the reference is the caption; the update event writes it into the label.
    private void Awake()=>m_onStringUpdated.AddListener(()=>Text.text=m_reference);
    private void Start()=>m_onStringUpdated.Invoke();
    public void ResetReference(string reference){m_reference=reference;m_onStringUpdated.Invoke();}
}

public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;
    public ListMenuPage MainMenu;
    internal ListMenuPage m_online;
    internal GameObject m_sandbox, m_console;
    private void Awake()=>instance=this;
    private void Start()=>MainMenu.Open();
    public void Open()=>gameObject.SetActive(true);
    public void Close(){ListMenu.instance.Unfocus=true;gameObject.SetActive(false);}
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayOnlineMultiplayer()=>m_online.Open();
    public void PlaySandbox(){Close();m_sandbox.SetActive(true);m_console.SetActive(true);}
}

public class CheckUserPrivilegeButton : MonoBehaviour
{
    private void Awake()=>GetComponent<Button>().onClick.AddListener(TestPrivilege);
    // A PC account always holds the online privilege, so the check passes straight to the online menu.
    [MethodImpl(MethodImplOptions.NoInlining)] public void TestPrivilege()=>MainMenuHandler.instance.PlayOnlineMultiplayer();
}
public class OptionsButton : MonoBehaviour
{
    internal ListMenuPage m_page;
    private void Awake()=>GetComponent<Button>().onClick.AddListener(()=>m_page.Open());
}
public class QuitButton : MonoBehaviour { private void Awake()=>GetComponent<Button>().onClick.AddListener(()=>Application.Quit(0)); }

// The intro overlay covers the menu for its first seconds; Skip ends it early.
public class SkipIntro : MonoBehaviour
{
    private float m_left=1.5f;
    private void Update(){if((m_left-=Time.unscaledDeltaTime)<=0) Skip();}
    public void Skip()=>gameObject.SetActive(false);
}

public class CharacterCreatorHandler : MonoBehaviour
{
    public static CharacterCreatorHandler instance;
    private void Awake()=>instance=this;
    public void CloseMenus(){foreach(Transform menu in transform) menu.gameObject.SetActive(false);}
}

public class TimeHandler : MonoBehaviour
{
    public static TimeHandler instance;
    public float gameStartTime;
    private void Awake()=>instance=this;
}

public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen instance;
    internal GameObject m_screen;
    public bool IsLoading{get;private set;}
    private void Awake()=>instance=this;
    public void StartLoading(bool playerReady=false){IsLoading=true;m_screen.SetActive(true);}
    public void StopLoading(){IsLoading=false;m_screen.SetActive(false);}
}
