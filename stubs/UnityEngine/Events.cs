// Stands in for UnityEngine.Events (UnityEvent, UnityAction) and UnityEngine.SceneManagement.
namespace UnityEngine.Events
{
 public delegate void UnityAction();
 public abstract class UnityEventBase
 {
  internal List<Delegate> calls=new();
  // Instantiate gives a cloned component its own event with the same listeners.
  internal UnityEventBase Copy(){var e=(UnityEventBase)MemberwiseClone();e.calls=new(calls);return e;}
 }
 public class UnityEvent:UnityEventBase
 {
  public void AddListener(UnityAction call)=>calls.Add(call);
  public void Invoke(){foreach(UnityAction c in calls.ToArray())c();}
 }
}
namespace UnityEngine.SceneManagement
{
 internal sealed class SceneInfo{internal bool loaded=true;}
 public struct Scene
 {
  internal SceneInfo i;
  public bool isLoaded=>i?.loaded==true;
  public GameObject[] GetRootGameObjects()=>EngineHost.Roots(i??new());
  }
 public static class SceneManager
 {
  internal static SceneInfo Active=new(),Ddol=new();
  public static Scene CreateScene(string sceneName)=>new(){i=new()};
  public static void MoveGameObjectToScene(GameObject go,Scene scene){go.transform.Link(null);go.si=scene.i;}
  // Roots go at the end of the frame, as Destroy does; the scene reads as unloaded at once.
  public static AsyncOperation UnloadSceneAsync(Scene scene){foreach(var g in scene.GetRootGameObjects())Object.Destroy(g);if(scene.i!=null)scene.i.loaded=false;return new();}
  public static void LoadScene(int sceneBuildIndex)=>EngineHost.LoadPending=true;
 }
}
namespace UnityEngine{public class AsyncOperation:YieldInstruction{}}
