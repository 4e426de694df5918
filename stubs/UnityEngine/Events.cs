// Stands in for UnityEngine.Events (UnityEvent, UnityAction) and UnityEngine.SceneManagement.
namespace UnityEngine.Events
{
 public delegate void UnityAction(); public delegate void UnityAction<T0>(T0 arg0);
 public abstract class UnityEventBase
 {
  internal List<Delegate> calls=new();
  public void RemoveAllListeners()=>calls.Clear();
  // Instantiate gives a cloned component its own event with the same listeners.
  internal UnityEventBase Copy(){var e=(UnityEventBase)MemberwiseClone();e.calls=new(calls);return e;}
 }
 public class UnityEvent:UnityEventBase
 {
  public void AddListener(UnityAction call)=>calls.Add(call); public void RemoveListener(UnityAction call)=>calls.Remove(call);
  public void Invoke(){foreach(UnityAction c in calls.ToArray())c();}
 }
 public class UnityEvent<T0>:UnityEventBase
 {
  public void AddListener(UnityAction<T0> call)=>calls.Add(call); public void RemoveListener(UnityAction<T0> call)=>calls.Remove(call);
  public void Invoke(T0 arg0){foreach(UnityAction<T0> c in calls.ToArray())c(arg0);}
 }
}
namespace UnityEngine.SceneManagement
{
 internal sealed class SceneInfo{internal string name;internal bool loaded=true;}
 public struct Scene
 {
  internal SceneInfo i;
  public string name=>i?.name; public bool isLoaded=>i?.loaded==true; public bool IsValid()=>i!=null;
  public GameObject[] GetRootGameObjects()=>EngineHost.Roots(i??new());
  }
 public static class SceneManager
 {
  internal static SceneInfo Active=new(){name="Main"},Ddol=new(){name="DontDestroyOnLoad"};
  public static Scene GetActiveScene()=>new(){i=Active};
  public static Scene CreateScene(string sceneName)=>new(){i=new(){name=sceneName}};
  public static void MoveGameObjectToScene(GameObject go,Scene scene){go.transform.Link(null);go.si=scene.i;}
  // Roots go at the end of the frame, as Destroy does; the scene reads as unloaded at once.
  public static AsyncOperation UnloadSceneAsync(Scene scene){foreach(var g in scene.GetRootGameObjects())Object.Destroy(g);if(scene.i!=null)scene.i.loaded=false;return new();}
  public static void LoadScene(int sceneBuildIndex)=>EngineHost.LoadPending=true;
 }
}
namespace UnityEngine{public class AsyncOperation:YieldInstruction{public bool isDone=>true;}}
