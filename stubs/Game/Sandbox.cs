// Stands in for the game's sandbox mode and its developer console.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class GM_Test : MonoBehaviour
{
    public static GM_Test instance;
    private void Awake()=>instance=this;
}

public class DevConsole : MonoBehaviour
{
    public TMP_InputField inputField;
    private void Update(){if(Input.GetKeyDown(KeyCode.Return)) ToggleConsole();}
    // Closing runs the typed line: a card name from the catalog is looked up, anything else is unknown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleConsole()
    {
        bool open=!inputField.gameObject.activeSelf;
        if(!open && inputField.text.Length>0)
        {
            CardInfo card=Array.Find(CardChoice.instance.cards,c=>c!=null && string.Equals(c.CardName,inputField.text.Trim(),StringComparison.OrdinalIgnoreCase));
            Debug.Log(card!=null?"DevConsole: card "+card.CardName:"DevConsole: unknown command "+inputField.text);
            inputField.text="";
        }
        inputField.gameObject.SetActive(open);
        ListMenu.instance.Unfocus=open;
    }
}
