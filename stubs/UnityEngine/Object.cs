// Stands in for Unity's object model: Object, GameObject, components, Transform/RectTransform, behaviours, coroutines.
namespace UnityEngine;
public class Object
{
 // Every object in creation order, for Find*, Resources and the frame loop; the dead leave at frame end.
 internal static readonly List<Object> All=new();
 internal const BindingFlags Any=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly;
 internal bool dead;string n;
 public Object(){All.Add(this);}
 internal Object Dup(){var o=(Object)MemberwiseClone();All.Add(o);return o;}
 public string name{get=>this is Component c?c.go.name:n??"";set{if(this is Component c)c.go.name=value;else n=value;}}
 // Unity's fake null: a destroyed object equals null and is false.
 public static implicit operator bool(Object o)=>!(o is null||o.dead);
 public static bool operator==(Object a,Object b){bool x=!a,y=!b;return x||y?x&&y:ReferenceEquals(a,b);}
 public static bool operator!=(Object a,Object b)=>!(a==b);
 public override bool Equals(object o)=>o is Object b?this==b:o==null&&!this; public override int GetHashCode()=>base.GetHashCode();
 /// <summary>
 /// The delay t is ignored, so the object goes at the end of this frame, whereas Unity destroys it
 /// after t seconds.
 /// </summary>
 public static void Destroy(Object obj,float t=0){if(obj)EngineHost.Doomed.Add(obj);}
 /// <summary>
 /// allowDestroyingAssets is ignored, so any live object is destroyed, unlike Unity, which refuses
 /// to destroy assets unless the flag is true.
 /// </summary>
 public static void DestroyImmediate(Object obj,bool allowDestroyingAssets=false){if(!obj)return;if(obj is GameObject g)g.Kill();else if(obj is Component c)c.Kill(true);else obj.dead=true;}
 /// <summary>
 /// On a child this marks the whole root hierarchy as surviving loads, whereas Unity only accepts
 /// root objects and warns otherwise.
 /// </summary>
 public static void DontDestroyOnLoad(Object target){var g=(target as Component)?.go??target as GameObject;if(g)g.transform.root.go.si=SceneManager.Ddol;}
 public static T Instantiate<T>(T original,Transform parent=null,bool worldPositionStays=false) where T:Object=>(T)Clone(original,parent,worldPositionStays);
 public static T FindObjectOfType<T>(bool includeInactive=false) where T:Object=>FindObjectsOfType<T>(includeInactive).FirstOrDefault();
 public static T[] FindObjectsOfType<T>(bool includeInactive=false) where T:Object=>All.OfType<T>().Where(o=>o&&(includeInactive||((o as Component)?.go??o as GameObject)?.activeInHierarchy!=false)).ToArray();
 // An asset is copied member-wise; a hierarchy with its components, whose fields pointing into it are re-pointed to the copies.
 static Object Clone(Object o,Transform parent,bool stays)
 {
  if(o is not GameObject&&o is not Component){var a=o.Dup();a.n=o.name+"(Clone)";return a;}
  GameObject s=(o as Component)?.go??(GameObject)o;
  var map=new Dictionary<object,object>(ReferenceEqualityComparer.Instance);
  GameObject g=s.Copy(map);g.name=s.name+"(Clone)";
  // Fields holding lists or other plain references stay shared between the original and the copy,
  // whereas Unity's Instantiate gives the copy its own serialized collections.
  foreach(var k in map.Values.OfType<Component>().ToArray())for(Type t=k.GetType();t!=typeof(Component);t=t.BaseType)if(t!=typeof(Behaviour)&&t!=typeof(Transform))foreach(var f in t.GetFields(Any))
  {object v=f.GetValue(k);if(v is Object&&map.TryGetValue(v,out var c))f.SetValue(k,c);else if(v is UnityEventBase e)f.SetValue(k,e.Copy());}
  Vector3 w=s.transform.position;g.transform.Link(parent);if(stays)g.transform.position=w;if(g.activeInHierarchy)g.Walk(true);
  return o is Component?(Object)map[o]:g;
 }
}
public class GameObject:Object
{
 internal List<Component> comps=new();internal SceneInfo si=SceneManager.Active;bool act=true;
 public GameObject(string name="New Game Object",params Type[] components)
 {
  this.name=name;Transform t=components.Contains(typeof(RectTransform))?new RectTransform():new Transform();t.go=this;comps.Add(t);transform=t;
  foreach(Type c in components)if(!typeof(Transform).IsAssignableFrom(c))AddComponent(c);
 }
 public Transform transform{get;private set;}
 public bool activeSelf=>act;
 public bool activeInHierarchy=>act&&!dead&&(transform.p==null||transform.p.go.activeInHierarchy);
 public void SetActive(bool value){bool was=activeInHierarchy;act=value;if(was!=activeInHierarchy)Walk(!was);}
 // Awake/OnEnable or OnDisable down the part of the hierarchy whose activity changed; deactivation stops coroutines.
 internal void Walk(bool on)
 {
  foreach(var c in comps.ToArray())if(c is Behaviour b&&b)
  {
   if(!on){if(b.en&&b.awoken)b.Send("OnDisable");b.Stop();}
   else{if(!b.awoken){b.awoken=true;b.Send("Awake");}if(b.en&&b&&activeInHierarchy)b.Send("OnEnable");}
  }
  foreach(var t in transform.kids.ToArray())if(t.go.act)t.go.Walk(on);
 }
 internal GameObject Copy(Dictionary<object,object> map)
 {
  var g=(GameObject)Dup();map[this]=g;g.comps=new();g.si=SceneManager.Active;
  foreach(var c in comps){var k=(Component)c.Dup();map[c]=k;k.go=g;g.comps.Add(k);if(k is Behaviour b)b.awoken=b.started=false;}
  var t=g.transform=(Transform)map[transform];t.kids=new();t.p=null;
  foreach(var kid in transform.kids){var cg=kid.go.Copy(map);cg.transform.p=t;t.kids.Add(cg.transform);}
  return g;
 }
 internal void Kill(){if(activeInHierarchy)Walk(false);transform.Link(null);Tree();}
 void Tree(){foreach(var t in transform.kids.ToArray())t.go.Tree();foreach(var c in comps.ToArray())c.Kill(false);dead=true;}
 public T AddComponent<T>() where T:Component=>(T)AddComponent(typeof(T));
 public Component AddComponent(Type componentType)
 {
  var c=(Component)Activator.CreateInstance(componentType,true);c.go=this;comps.Add(c);
  if(activeInHierarchy&&c is Behaviour b){b.awoken=true;b.Send("Awake");if(b.en&&b)b.Send("OnEnable");}
  return c;
 }
 public T GetComponent<T>()=>GetComponents<T>().FirstOrDefault();
 public T[] GetComponents<T>()=>comps.Where(c=>c).OfType<T>().ToArray();
 public T GetComponentInChildren<T>(bool includeInactive=false)=>GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
 public T[] GetComponentsInChildren<T>(bool includeInactive=false){var l=new List<T>();Collect(l,includeInactive);return l.ToArray();}
 void Collect<T>(List<T> l,bool inc){if(!inc&&!activeInHierarchy)return;l.AddRange(GetComponents<T>());foreach(var t in transform.kids)t.go.Collect(l,inc);}
 /// <summary>
 /// This also searches inactive parents, whereas Unity's GetComponentInParent without
 /// includeInactive skips inactive GameObjects.
 /// </summary>
 public T GetComponentInParent<T>(){for(var t=transform;t!=null;t=t.p)if(t.GetComponent<T>() is T c)return c;return default;}
}
public class Component:Object
{
 internal GameObject go;
 public GameObject gameObject=>go; public Transform transform=>go.transform;
 public T GetComponent<T>()=>go.GetComponent<T>(); public T[] GetComponents<T>()=>go.GetComponents<T>();
 public T GetComponentInChildren<T>(bool includeInactive=false)=>go.GetComponentInChildren<T>(includeInactive);
 public T[] GetComponentsInChildren<T>(bool includeInactive=false)=>go.GetComponentsInChildren<T>(includeInactive);
 public T GetComponentInParent<T>()=>go.GetComponentInParent<T>();
 internal void Kill(bool alone)
 {
  if(this is Behaviour b){if(alone&&b.en&&b.awoken&&go.activeInHierarchy)Send("OnDisable");b.Stop();if(b.awoken)Send("OnDestroy");}
  go.comps.Remove(this);dead=true;
 }
 // Messages are private instance methods, looked up by name once per type.
 static readonly Dictionary<(Type,string),MethodInfo> Msgs=new();
 internal void Send(string n)
 {
  var k=(GetType(),n);
  if(!Msgs.TryGetValue(k,out var m)){for(Type t=GetType();m==null&&t!=typeof(Component);t=t.BaseType)m=t.GetMethod(n,Any,null,Type.EmptyTypes,null);Msgs[k]=m;}
  try{if(m?.Invoke(this,null) is IEnumerator e&&this is MonoBehaviour mb)mb.StartCoroutine(e);}catch(TargetInvocationException x){Debug.LogException(x.InnerException);}
 }
}
public class Transform:Component,IEnumerable
{
 internal Transform p;internal List<Transform> kids=new();internal Vector3 lp;
 public Vector3 localPosition{get=>GetLP();set=>SetLP(value);}
 internal virtual Vector3 GetLP()=>lp; internal virtual void SetLP(Vector3 v)=>lp=v;
 public Quaternion localRotation{get;set;}=Quaternion.identity; public Vector3 localScale{get;set;}=Vector3.one;
 public Transform parent{get=>p;set=>SetParent(value);} public Transform root=>p==null?this:p.root;
 public int childCount=>kids.Count; public Transform GetChild(int index)=>kids[index];
 public bool IsChildOf(Transform parent)=>this==parent||p!=null&&p.IsChildOf(parent);
 public Transform Find(string n){Transform t=this;foreach(var s in n.Split('/'))if((t=t.kids.Find(k=>k.name==s))==null)break;return t;}
 public IEnumerator GetEnumerator()=>kids.ToArray().GetEnumerator();
 public void SetParent(Transform parent)=>SetParent(parent,true);
 public void SetParent(Transform parent,bool worldPositionStays){bool was=go.activeInHierarchy;Vector3 w=position;Link(parent);if(worldPositionStays)position=w;if(was!=go.activeInHierarchy)go.Walk(!was);}
 // A root keeps the scene of the hierarchy it left.
 internal void Link(Transform parent){var s=root.go.si;p?.kids.Remove(this);p=parent;parent?.kids.Add(this);if(parent==null)go.si=s;}
 public Vector3 position{get=>p==null?localPosition:p.TransformPoint(localPosition);set=>localPosition=p==null?value:p.InverseTransformPoint(value);}
 public Matrix4x4 localToWorldMatrix{get{var m=Matrix4x4.TRS(localPosition,localRotation,localScale);return p==null?m:p.localToWorldMatrix*m;}}
 public Matrix4x4 worldToLocalMatrix{get{var s=localScale;var m=Matrix4x4.Scale(new(1/s.x,1/s.y,1/s.z))*Matrix4x4.Rotate(Quaternion.Inverse(localRotation))*Matrix4x4.Translate(Vector3.zero-localPosition);return p==null?m:m*p.worldToLocalMatrix;}}
 public Vector3 TransformPoint(Vector3 position)=>localToWorldMatrix.MultiplyPoint3x4(position);
 public Vector3 InverseTransformPoint(Vector3 position)=>worldToLocalMatrix.MultiplyPoint3x4(position);
}
public sealed class RectTransform:Transform
{
 public Vector2 anchorMin{get;set;}=new(.5f,.5f); public Vector2 anchorMax{get;set;}=new(.5f,.5f); public Vector2 pivot{get;set;}=new(.5f,.5f); public Vector2 sizeDelta{get;set;}=new(100,100);
 public Vector2 anchoredPosition{get;set;}
 public Vector3 anchoredPosition3D{get=>new(anchoredPosition.x,anchoredPosition.y,lp.z);set{anchoredPosition=value;lp.z=value.z;}}
 Rect P=>p is RectTransform r?r.rect:default;
 // localPosition is anchoredPosition counted from the pivot's anchor point in the parent rect.
 Vector2 Ref{get{var r=P;return r.position+Vector2.Scale(r.size,anchorMin+Vector2.Scale(anchorMax-anchorMin,pivot));}}
 internal override Vector3 GetLP()=>(Vector3)(Ref+anchoredPosition)+new Vector3(0,0,lp.z);
 internal override void SetLP(Vector3 v){anchoredPosition=(Vector2)v-Ref;lp.z=v.z;}
 public Rect rect{get{var s=Vector2.Scale(P.size,anchorMax-anchorMin)+sizeDelta;return new(-pivot.x*s.x,-pivot.y*s.y,s.x,s.y);}}
}
public class Behaviour:Component
{
 internal bool en=true,awoken,started;
 public bool isActiveAndEnabled=>en&&this&&go.activeInHierarchy;
 internal void Stop()=>EngineHost.Routines.ForEach(r=>{if(r.o==this)r.done=true;});
}
public class MonoBehaviour:Behaviour
{
 /// <summary>
 /// A coroutine starts here even on an inactive object, whereas Unity logs an error and does not
 /// start it.
 /// </summary>
 public Coroutine StartCoroutine(IEnumerator routine){var c=new Coroutine{o=this};c.s.Push(routine);c.Step();if(!c.done)EngineHost.Routines.Add(c);return c;}
 public void StopCoroutine(Coroutine routine){if(routine!=null)routine.done=true;}
}
public class YieldInstruction{}
public sealed class Coroutine:YieldInstruction
{
 internal MonoBehaviour o;internal Stack<IEnumerator> s=new();internal object w;internal int f;internal bool done;
 internal bool Ready=>f<Time.frameCount&&w switch{Coroutine c=>c.done,_=>true};
 // Runs to the next yield; a yielded IEnumerator (CustomYieldInstruction too) runs nested, its caller resumes after it.
 internal void Step()
 {
  for(f=Time.frameCount;s.Count>0&&!done;)
  {
   var e=s.Peek();bool more;try{more=e.MoveNext();}catch(Exception x){Debug.LogException(x);break;}
   if(!more){s.Pop();continue;}
   if((w=e.Current) is IEnumerator n)s.Push(n);else return;
  }
  done=true;
 }
}
public abstract class CustomYieldInstruction:IEnumerator{public abstract bool keepWaiting{get;} public object Current=>null; public bool MoveNext()=>keepWaiting; public void Reset(){}}
public class WaitForSecondsRealtime:CustomYieldInstruction
{
 float until=-1,wait;
 public WaitForSecondsRealtime(float time){wait=time;}
 public override bool keepWaiting{get{float n=Time.realtimeSinceStartup;if(until<0)until=n+wait;if(n<until)return true;until=-1;return false;}}
}
/// <summary>
/// No ScriptableObject receives Awake, OnEnable or OnDestroy here, since messages go only to
/// components, while Unity sends them these.
/// </summary>
public class ScriptableObject:Object
{
}
public static class Resources{public static T[] FindObjectsOfTypeAll<T>() where T:Object=>Object.All.OfType<T>().Where(o=>o).ToArray();}
