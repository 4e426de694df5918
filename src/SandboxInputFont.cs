/*
 * Swaps the sandbox console's input font for a copy that can show Cyrillic. A Harmony prefix on
 * DevConsole.ToggleConsole applies the copy just before the console opens in an active sandbox,
 * and restores the original on a close or outside the sandbox. The copy is a clone of the current
 * font with one extra fallback, taken from a loaded font asset or generated from the OS font.
 * Dispose destroys every object this class created.
 */
namespace RoundsP2P.Plugin;

using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

internal sealed class SandboxInputFont : IDisposable
{
  /// <summary>
  /// All 33 uppercase and 33 lowercase letters, Ё included; a font must cover every one to count.
  /// </summary>
  private const string Cyrillic =
    "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ" + "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
  /// <summary>
  /// Set by Install so the static prefix can reach this object's state; while null the prefix does
  /// nothing.
  /// </summary>
  private static SandboxInputFont _instance;
  /// <summary>
  /// The label that was swapped, with the font and material to put back on it.
  /// </summary>
  private TMP_Text _label;
  private TMP_FontAsset _original;
  private Material _originalMaterial;
  private TMP_FontAsset _localFont;
  /// <summary>
  /// Built from the OS font only when no loaded asset covers the letters, then kept across opens.
  /// </summary>
  private TMP_FontAsset _generatedFallback;
  private Font _systemFont;

  internal void Install(Harmony harmony)
  {
    harmony.Patch(AccessTools.Method(typeof(DevConsole), "ToggleConsole"),
      prefix: new HarmonyMethod(typeof(SandboxInputFont), nameof(BeforeToggleConsole)));
    _instance = this;
  }

  private static void BeforeToggleConsole(DevConsole __instance)
  {
    SandboxInputFont self = _instance;
    if (self == null)
    {
      return;
    }
    TMP_InputField field = __instance.inputField;
    GM_Test sandbox = GM_Test.instance;
    // An active field means the console is open and this toggle closes it, so the label is put
    // back.
    if (field == null || field.gameObject.activeSelf || sandbox == null ||
      !sandbox.gameObject.activeSelf)
    {
      self.RestoreLabel();
      return;
    }
    try
    {
      self.Apply(field.textComponent);
    }
    catch (Exception exception)
    {
      self.RestoreLabel();
      Plugin.Instance?.WriteTrace("sandbox_font_error", exception.Message);
    }
  }

  private void Apply(TMP_Text label)
  {
    if (label == null || label.font == null)
    {
      return;
    }
    if (_label == label && label.font == _localFont)
    {
      return;
    }
    TMP_FontAsset current = label.font;
    // With fallback search on, a font whose chain already covers every letter is left untouched.
    if (current.HasCharacters(Cyrillic, out _, true, false))
    {
      return;
    }
    // The clone is rebuilt only when the label or its source font changed; otherwise the earlier
    // clone is reused.
    if (_label != label || _original != current)
    {
      ReleaseLocalFont();
      TMP_FontAsset source = FindFallback();
      if (source == null)
      {
        return;
      }
      _localFont = UnityEngine.Object.Instantiate(current);
      _localFont.name = current.name + " (ROUNDS P2P sandbox)";
      // The clone gets its own list, so adding the source touches only the clone's fallbacks.
      _localFont.fallbackFontAssetTable = current.fallbackFontAssetTable == null
        ? []
        : [.. current.fallbackFontAssetTable];
      _localFont.fallbackFontAssetTable.Add(source);
      _label = label;
      _original = current;
      _originalMaterial = label.fontSharedMaterial;
      Plugin.Instance?.WriteTrace("sandbox_font_ready",
        current.name + " => " + source.name);
    }
    label.font = _localFont;
    // The material saved at the first swap is reapplied after the font assignment.
    if (_originalMaterial != null)
    {
      label.fontSharedMaterial = _originalMaterial;
    }
  }

  private TMP_FontAsset FindFallback()
  {
    foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
    {
      if (asset != null && asset != _localFont && asset.HasCharacters(Cyrillic))
      {
        return asset;
      }
    }
    if (_generatedFallback != null)
    {
      return _generatedFallback;
    }
    _systemFont = Font.CreateDynamicFontFromOSFont("Arial", 32);
    if (_systemFont == null)
    {
      return null;
    }
    // Adding characters is allowed here, so the check fills the atlas from the OS font; on failure
    // everything generated is destroyed and a later call tries again.
    _generatedFallback = TMP_FontAsset.CreateFontAsset(_systemFont);
    if (_generatedFallback != null &&
      _generatedFallback.HasCharacters(Cyrillic, out _, false, true))
    {
      return _generatedFallback;
    }
    ReleaseGeneratedFallback();
    return null;
  }

  private void RestoreLabel()
  {
    // Only a label still holding the clone is restored; a font set elsewhere is left alone.
    if (_label != null && _original != null && _label.font == _localFont)
    {
      _label.font = _original;
      if (_originalMaterial != null)
      {
        _label.fontSharedMaterial = _originalMaterial;
      }
    }
  }

  private void ReleaseLocalFont()
  {
    // Restores first so the label never keeps the clone destroyed below.
    RestoreLabel();
    if (_localFont != null)
    {
      UnityEngine.Object.Destroy(_localFont);
    }
    _localFont = null;
    _original = null;
    _originalMaterial = null;
    _label = null;
  }

  private void ReleaseGeneratedFallback()
  {
    if (_generatedFallback != null)
    {
      foreach (Texture2D texture in _generatedFallback.atlasTextures)
      {
        if (texture != null)
        {
          UnityEngine.Object.Destroy(texture);
        }
      }
      if (_generatedFallback.material != null)
      {
        UnityEngine.Object.Destroy(_generatedFallback.material);
      }
      UnityEngine.Object.Destroy(_generatedFallback);
      _generatedFallback = null;
    }
    if (_systemFont != null)
    {
      UnityEngine.Object.Destroy(_systemFont);
    }
    _systemFont = null;
  }

  public void Dispose()
  {
    // Clears the static link only if it still points here, so a newer installed instance keeps
    // working.
    if (ReferenceEquals(_instance, this))
    {
      _instance = null;
    }
    ReleaseLocalFont();
    ReleaseGeneratedFallback();
  }
}
