// Stands in for the game's main-menu scene (scene 0): builds in code what the engine would load from it.
using Landfall.Network;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class GameBoot
{
    // Runs at start and on every SceneManager.LoadScene(0); only the DontDestroyOnLoad SteamManager survives a reload.
    public static void Boot()
    {
        if(!SteamManager.Exists) new GameObject("SteamManager",typeof(SteamManager));
        new GameObject("ClientSteamLobby",typeof(ClientSteamLobby));
        GameObject net=new GameObject("NetworkConnectionHandler",typeof(PhotonView));
        // A scene view has a fixed id, the same on every client.
        net.GetComponent<PhotonView>().ViewID=1;
        net.AddComponent<NetworkConnectionHandler>();
        new GameObject("CharacterCreatorHandler",typeof(CharacterCreatorHandler));
        new GameObject("TimeHandler",typeof(TimeHandler));
        GameObject sandbox=new GameObject("GM_Test");sandbox.SetActive(false);sandbox.AddComponent<GM_Test>();
        MatchScene.Build();

        Transform canvas=new GameObject("Canvas",typeof(RectTransform),typeof(Canvas)).transform;
        GameObject menuObject=Ui("Menu",canvas);
        ListMenu list=menuObject.AddComponent<ListMenu>();
        list.m_bar=(RectTransform)Ui("Bar",menuObject.transform).transform;
        MainMenuHandler main=menuObject.AddComponent<MainMenuHandler>();
        main.MainMenu=Page("Main",menuObject,out Transform grid);
        Btn(grid,"ONLINE",null).gameObject.AddComponent<CheckUserPrivilegeButton>();
        Btn(grid,"SANDBOX",main.PlaySandbox);
        ListMenuPage options=Page("Options",menuObject,out Transform optionsGrid);
        Btn(grid,"OPTIONS",null).gameObject.AddComponent<OptionsButton>().m_page=options;
        Btn(grid,"QUIT",null).gameObject.AddComponent<QuitButton>();
        Btn(optionsGrid,"BACK",()=>ListMenu.instance.CloseTopPage());
        main.m_online=Page("Online",menuObject,out grid);
        Btn(grid,"HOST PRIVATE",()=>NetworkConnectionHandler.instance.HostPrivateRoom());
        Btn(grid,"INVITE FRIEND",()=>NetworkConnectionHandler.instance.HostPrivateAndInviteFriend());
        Btn(grid,"BACK",()=>ListMenu.instance.CloseTopPage());
        options.gameObject.SetActive(false);main.m_online.gameObject.SetActive(false);

        GameObject console=Ui("DevConsole",canvas);console.SetActive(false);
        GameObject input=Ui("Input",console.transform);input.SetActive(false);
        TMP_InputField field=input.AddComponent<TMP_InputField>();
        // The console keeps the game's own default font, which has Latin letters only.
        (field.textComponent=Label(input.transform,"")).font=TMP_Settings.defaultFontAsset;
        console.AddComponent<DevConsole>().inputField=field;
        main.m_sandbox=sandbox;main.m_console=console;

        GameObject loading=Ui("LoadingScreen",canvas);
        GameObject shown=loading.AddComponent<LoadingScreen>().m_screen=Label(loading.transform,"LOADING...").gameObject;shown.SetActive(false);
        GameObject intro=Ui("Intro",canvas);
        Label(intro.transform,"INTRO");intro.AddComponent<SkipIntro>();
    }

    // The menus' font is dynamic over a desktop font, so it also covers the localized (Cyrillic) captions.
    private static TMP_FontAsset s_menuFont;
    private static GameObject Ui(string name,Transform parent){GameObject go=new GameObject(name,typeof(RectTransform));go.transform.SetParent(parent,false);return go;}
    private static TextMeshProUGUI Label(Transform parent,string text)
    {
        TextMeshProUGUI label=Ui("Text",parent).AddComponent<TextMeshProUGUI>();
        label.font=s_menuFont??=TMP_FontAsset.CreateFontAsset(Font.CreateDynamicFontFromOSFont("Arial",36));label.text=text;
        return label;
    }
    // A page's first child is its button list, laid out top to bottom.
    private static ListMenuPage Page(string name,GameObject menu,out Transform grid)
    {
        GameObject page=Ui(name,menu.transform);
        GameObject list=Ui("Grid",page.transform);list.AddComponent<VerticalLayoutGroup>().spacing=12f;
        grid=list.transform;
        return page.AddComponent<ListMenuPage>();
    }
    private static Button Btn(Transform grid,string caption,UnityAction click)
    {
        GameObject go=Ui(caption,grid);
        ((RectTransform)go.transform).sizeDelta=new Vector2(400,80);
        Button button=go.AddComponent<Button>();go.AddComponent<ListMenuButton>();
        if(click!=null) button.onClick.AddListener(click);
        TextMeshProUGUI label=Label(go.transform,caption);
        UILocalizedString localized=label.gameObject.AddComponent<UILocalizedString>();
        localized.Text=label;localized.ResetReference(caption);
        return button;
    }
}
