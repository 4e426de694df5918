// Stands in for TextMesh Pro (TMPro) and the font/material/texture assets it uses.
namespace UnityEngine
{
 public class Material:Object{} public class Texture:Object{}
 public class Texture2D:Texture{public Texture2D(int width,int height){}}
 public class Font:Object
 {
  internal (int lo,int hi)[] ranges;
  // A pretend OS font: Latin, Latin-1, general punctuation and Cyrillic, as a common desktop font has.
  public static Font CreateDynamicFontFromOSFont(string fontname,int size)=>new(){name=fontname,ranges=new[]{(0x20,0x24F),(0x400,0x4FF),(0x2000,0x206F),(0x25A1,0x25A1)}};
  internal bool Covers(uint c)=>ranges.Any(r=>c>=r.lo&&c<=r.hi);
 }
}
namespace TMPro
{
 [Flags] public enum FontStyles{Bold=1}
 public enum TextAlignmentOptions{TopLeft=257,Left=513}
 public class TMP_TextElement{public uint unicode{get;set;}}
 public class TMP_Character:TMP_TextElement{}
 public struct TMP_CharacterInfo{public TMP_TextElement textElement;}
 public class TMP_TextInfo{public int characterCount;public TMP_CharacterInfo[] characterInfo=new TMP_CharacterInfo[8];}
 public class TMP_FontAsset:ScriptableObject
 {
  internal Font source;
  public List<TMP_FontAsset> fallbackFontAssetTable=new();
  public Dictionary<uint,TMP_Character> characterLookupTable{get;}=new();
  public Texture2D[] atlasTextures{get;}={new(1024,1024)};
  public Material material{get;set;}=new();
  // A dynamic asset starts empty and takes a glyph from its source font when asked.
  public static TMP_FontAsset CreateFontAsset(Font font)=>new(){name=font.name+" SDF",source=font};
  internal static TMP_FontAsset Static(string name,params (int lo,int hi)[] ranges){var f=new TMP_FontAsset{name=name};foreach(var(lo,hi)in ranges)for(int c=lo;c<=hi;c++)f.Add((uint)c);return f;}
  TMP_Character Add(uint c)=>characterLookupTable[c]=new(){unicode=c};
  TMP_Character Own(uint c,bool add)=>characterLookupTable.TryGetValue(c,out var e)?e:add&&source!=null&&source.Covers(c)?Add(c):null;
  // Own table first, then the fallbacks depth-first, each asset once.
  internal TMP_Character Find(uint c,bool add,HashSet<TMP_FontAsset> seen){if(!seen.Add(this))return null;var e=Own(c,add);if(e!=null)return e;foreach(var f in fallbackFontAssetTable)if(f&&f.Find(c,add,seen) is TMP_Character x)return x;return null;}
  public bool HasCharacters(string text)=>HasCharacters(text,out _);
  public bool HasCharacters(string text,out List<char> missingCharacters,bool searchFallbacks=false,bool tryAddCharacter=false)
  {
   missingCharacters=text.Where(c=>(searchFallbacks?Find(c,tryAddCharacter,new()):Own(c,tryAddCharacter))==null).ToList();
   return missingCharacters.Count==0;
  }
 }
 public static class TMP_Settings
 {
  static TMP_FontAsset d;
  // The default static atlas: printable ASCII, Latin-1 and general punctuation, no Cyrillic.
  public static TMP_FontAsset defaultFontAsset=>d??=TMP_FontAsset.Static("LiberationSans SDF",(0x20,0x7E),(0xA0,0xFF),(0x2000,0x206F),(0x25A1,0x25A1));
 }
 public class TMP_Text:MaskableGraphic
 {
  TMP_FontAsset f;
  public virtual string text{get;set;}
  // Setting the font also switches the label to that font's material.
  public TMP_FontAsset font{get=>f;set{f=value;fontSharedMaterial=value?.material;}}
  public Material fontSharedMaterial{get;set;}
  public FontStyles fontStyle{get;set;} public float fontSize{get;set;}=36; public bool enableWordWrapping{get;set;}=true;
  public TextAlignmentOptions alignment{get;set;}=TextAlignmentOptions.TopLeft;
  public TMP_TextInfo textInfo{get;}=new();
  public TMP_Text(){f=TMP_Settings.defaultFontAsset;fontSharedMaterial=f.material;}
  // Each character goes through the font and its fallbacks; one found nowhere shows as U+25A1.
  public void ForceMeshUpdate()
  {
   string s=text??"";var i=textInfo;i.characterCount=s.Length;if(i.characterInfo.Length<s.Length)i.characterInfo=new TMP_CharacterInfo[s.Length*2];
   for(int n=0;n<s.Length;n++)i.characterInfo[n]=new(){textElement=f?.Find(s[n],true,new())??new TMP_Character{unicode=0x25A1}};
  }
  internal string Rendered(){ForceMeshUpdate();return new string(textInfo.characterInfo.Take(textInfo.characterCount).Select(c=>(char)c.textElement.unicode).ToArray());}
 }
 public class TextMeshProUGUI:TMP_Text{}
 public class TMP_InputField:Selectable
 {
  string t="";
  public TMP_Text textComponent{get;set;}
  public string text{get=>t;set=>SetTextWithoutNotify(value);}
  public void SetTextWithoutNotify(string input){t=input??"";ForceLabelUpdate();}
  public void ForceLabelUpdate(){if(textComponent)textComponent.text=t;}
 }
}
