/*
 * Checks that the sandbox dev console renders Cyrillic, Latin and digits. It waits for the main
 * menu, starts the sandbox, then opens the console twice, types a fixed string each time and
 * compares every rendered glyph's code point with the input. After each open it leaves a card name
 * in the field, closes the console and requires the label to have its starting font again. The
 * first failed check traces and quits with exit code 2; passing both rounds quits with 0.
 */
namespace RoundsP2P.Plugin;

using System;
using System.Collections;
using TMPro;
using UnityEngine;

internal static class SandboxFontSmoke
{
  internal static IEnumerator Run(Plugin plugin, int holdSeconds)
  {
    // Polls once per frame until the list menu exists and reports itself initialized.
    while (ListMenu.instance == null || !ListMenu.instance.IsInitialized)
    {
      yield return null;
    }
    MainMenuHandler.instance.PlaySandbox();
    DevConsole console = UnityEngine.Object.FindObjectOfType<DevConsole>();
    if (console == null || GM_Test.instance == null ||
      !GM_Test.instance.gameObject.activeSelf)
    {
      plugin.WriteTrace("sandbox_font_smoke_failed",
        "sandbox or its input not found");
      Application.Quit(2);
      yield break;
    }
    TMP_InputField field = console.inputField;
    TMP_FontAsset originalFont = field.textComponent.font;
    const string expected = "Ёё Фрост Щит Яя ROUNDS 123";
    int count = expected.Length;
    for (int attempt = 0; attempt < 2; attempt++)
    {
      console.ToggleConsole();
      // One frame lets the toggle take effect before the text is set.
      yield return null;
      field.SetTextWithoutNotify(expected);
      field.ForceLabelUpdate();
      field.textComponent.ForceMeshUpdate();
      TMP_TextInfo info = field.textComponent.textInfo;
      bool rendered = field.text == expected &&
        field.gameObject.activeInHierarchy &&
        info.characterCount >= count;
      for (int index = 0; rendered && index < count; index++)
      {
        // A null textElement yields null, which never equals a char, so a missing element fails;
        // the loop stops at the first mismatch.
        rendered = info.characterInfo[index].textElement?.unicode == expected[index];
      }
      if (rendered && attempt == 0 && holdSeconds > 0)
      {
        yield return new WaitForSecondsRealtime(holdSeconds);
      }
      field.SetTextWithoutNotify("");
      // A catalog with no card that has a name fails the round just like a glyph mismatch.
      if (rendered)
      {
        CardInfo card = Array.Find(CardChoice.instance.cards, item =>
          item != null && !string.IsNullOrEmpty(item.CardName));
        if (card != null)
        {
          field.SetTextWithoutNotify(card.CardName);
        }
        else
        {
          rendered = false;
        }
      }
      if (!rendered)
      {
        plugin.WriteTrace("sandbox_font_smoke_failed",
          "rendered glyph codes or card catalog mismatch");
        Application.Quit(2);
        yield break;
      }
      console.ToggleConsole();
      // Compared by reference with the font captured before the first open.
      if (field.textComponent.font != originalFont)
      {
        plugin.WriteTrace("sandbox_font_smoke_failed",
          "original font was not restored");
        Application.Quit(2);
        yield break;
      }
    }
    plugin.WriteTrace("sandbox_font_smoke_complete",
      "cyrillic_latin_digits_match_input_on_two_opens");
    Application.Quit(0);
  }
}
