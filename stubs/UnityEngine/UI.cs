// Stands in for uGUI (UnityEngine.UI, EventSystems, Canvas) and IMGUI (GUI, GUILayout) drawn as console text.
namespace UnityEngine.EventSystems{public abstract class UIBehaviour:MonoBehaviour{} public class EventTrigger:MonoBehaviour{}}
namespace UnityEngine
{
 public enum TextAnchor{UpperLeft}
 public sealed class Canvas:Behaviour{}
 public sealed class GUIStyle{} public sealed class GUISkin{public GUIStyle box{get;}=new();}
 public static class GUI{public static GUISkin skin{get;}=new();}
 // Each OnGUI pass records what it drew; the console's screen, click and type read the last pass.
 public static class GUILayout
 {
  internal record struct Item(char k,string t);
  internal static List<Item> Shown=new(),Drawing=new();internal static string Clicked;internal static (int n,string t)? Typed;
  internal static void End(){Shown=new(Drawing);Clicked=null;Typed=null;}
  /// <summary>
  /// The rectangle and style are ignored and nothing is drawn on screen. Unlike Unity, only a
  /// marker is recorded.
  /// </summary>
  public static void BeginArea(Rect screenRect,GUIStyle style=null)=>Drawing.Add(new('a',""));
  public static void EndArea(){} public static void BeginHorizontal(){} public static void EndHorizontal(){}
  public static void Label(string text)=>Drawing.Add(new('l',text));
  public static bool Button(string text){Drawing.Add(new('b',text));if(Clicked!=text)return false;Clicked=null;return true;}
  public static string TextField(string text){Drawing.Add(new('f',text));if(Typed?.n!=Drawing.Count(i=>i.k=='f'))return text;text=Typed.Value.t;Typed=null;return text;}
 }
}
namespace UnityEngine.UI
{
 public struct Navigation{public enum Mode{Automatic=3} public Mode mode{get;set;}}
 public class Selectable:UIBehaviour{public bool interactable{get;set;}=true; public Navigation navigation{get;set;}}
 public class Button:Selectable{public class ButtonClickedEvent:UnityEvent{} public ButtonClickedEvent onClick{get;set;}=new();}
 public abstract class Graphic:UIBehaviour{public Color color{get;set;}=Color.white; public bool raycastTarget{get;set;}=true; public RectTransform rectTransform=>transform as RectTransform;}
 public abstract class MaskableGraphic:Graphic{}
 public class Image:MaskableGraphic{}
 public class LayoutElement:UIBehaviour{public bool ignoreLayout{get;set;} public float minHeight{get;set;} public float preferredHeight{get;set;} public float flexibleHeight{get;set;}}
 /// <summary>
 /// Layout groups and layout elements only store their settings here. Unlike Unity, nothing
 /// arranges the children.
 /// </summary>
 public abstract class LayoutGroup:UIBehaviour{public TextAnchor childAlignment{get;set;}}
 public abstract class HorizontalOrVerticalLayoutGroup:LayoutGroup{public float spacing{get;set;} public bool childControlWidth{get;set;} public bool childControlHeight{get;set;} public bool childForceExpandWidth{get;set;}=true; public bool childForceExpandHeight{get;set;}=true;}
 public class VerticalLayoutGroup:HorizontalOrVerticalLayoutGroup{}
}
