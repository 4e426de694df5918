// Stands in for the Unity player (frame loop, Time, Application, Debug, Input) with a console for keys, clicks and typing.
global using System;global using System.Collections;global using System.Collections.Generic;global using System.Linq;global using System.Reflection;global using TMPro;global using UnityEngine.EventSystems;global using UnityEngine.Events;global using UnityEngine.SceneManagement;global using UnityEngine.UI;global using UnityEngine;
using System.Threading;
namespace UnityEngine;
// What the host executable drives: Start once, then Run, which never returns.
public static class EngineHost
{
 internal static readonly System.Diagnostics.Stopwatch Clock=new();
 internal static List<Coroutine> Routines=new();internal static List<Object> Doomed=new();
 internal static int? QuitCode;internal static bool LoadPending;
 static Action loader;static readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines=new();static double hold;
 public static void Start(string dataPath,Action sceneLoader)
 {
  Application.dataPath=dataPath;loader=sceneLoader;Clock.Start();
  // A background reader queues stdin lines for the frame loop; EOF just ends it.
  new Thread(()=>{for(string l;(l=Console.In.ReadLine())!=null;)Lines.Enqueue(l);}){IsBackground=true}.Start();
 }
 public static void Run(){for(double next=0;;){Frame();next=Math.Max(next+1/60.0,Clock.Elapsed.TotalSeconds);Thread.Sleep(Math.Max(0,(int)((next-Clock.Elapsed.TotalSeconds)*1000)));}}
 static void Frame()
 {
  float now=Time.realtimeSinceStartup,dt=Time.frameCount==0?0:Math.Min(now-Time.unscaledTime,1/3f);
  Time.unscaledTime=now;Time.unscaledDeltaTime=dt;Time.deltaTime=dt*Time.timeScale;Time.time+=Time.deltaTime;Input.Down.Clear();
  // One console line a frame, so each line sees what the previous one did.
  if(Clock.Elapsed.TotalSeconds>=hold&&Lines.TryDequeue(out var l))try{Command(l.Trim());}catch(Exception e){Console.WriteLine("console: "+e.Message);}
  var bs=Object.All.OfType<MonoBehaviour>().ToArray();
  foreach(var b in bs)if(!b.started&&b.isActiveAndEnabled){b.started=true;b.Send("Start");}
  void Each(string m){foreach(var b in bs)if(b.started&&b.isActiveAndEnabled)b.Send(m);}
  Each("Update");
  foreach(var c in Routines.ToArray())if(!c.done&&c.Ready)c.Step();
  Routines.RemoveAll(c=>c.done);
  Each("LateUpdate");GUILayout.Drawing.Clear();Each("OnGUI");GUILayout.End();
  while(Doomed.Count>0){var d=Doomed;Doomed=new();d.ForEach(o=>Object.DestroyImmediate(o));}
  if(QuitCode is int q)
  {
   foreach(var b in bs)if(b&&b.awoken)b.Send("OnApplicationQuit");
   foreach(var g in Roots(null))Object.DestroyImmediate(g);
   Console.Out.Flush();Environment.Exit(q);
  }
  if(LoadPending)
  {
   // LoadScene(0): all but DontDestroyOnLoad goes, then the host builds the first scene again.
   LoadPending=false;foreach(var g in Roots(null))if(g.si!=SceneManager.Ddol){g.si.loaded=false;Object.DestroyImmediate(g);}
   SceneManager.Active=new();loader?.Invoke();
  }
  Object.All.RemoveAll(o=>o.dead);Time.frameCount++;
 }
 internal static GameObject[] Roots(SceneInfo s)=>Object.All.OfType<GameObject>().Where(g=>g&&g.transform.p==null&&(s==null||g.si==s)).ToArray();
 static void Command(string line)
 {
  string[] w=line.Split(' ',2);string a=w.Length>1?w[1]:"";var ui=Object.FindObjectsOfType<Selectable>().Where(s=>s.isActiveAndEnabled);
  var fs=ui.OfType<TMP_InputField>().ToArray();int f=GUILayout.Shown.Count(i=>i.k=='f'),n=0;
  switch(w[0])
  {
   case "key":Input.Down.Add(Enum.Parse<KeyCode>(a,true));break;
   // An IMGUI button answers true in its next OnGUI pass; a uGUI button is pressed now.
   case "click":
    if(GUILayout.Shown.Contains(new('b',a))){GUILayout.Clicked=a;break;}
    var b=ui.OfType<Button>().FirstOrDefault(x=>x.interactable&&Label(x)==a);
    if(b)b.onClick.Invoke();else Console.WriteLine("console: no button "+a);break;
   case "type":
    w=a.Split(' ',2);n=int.Parse(w[0]);a=w.Length>1?w[1]:"";
    if(n<=f)GUILayout.Typed=(n,a);else fs[n-f-1].text=a;break;
   case "screen":
    var o=new System.Text.StringBuilder("== screen\n");
    foreach(var i in GUILayout.Shown)o.Append(i.k switch{'a'=>"[area]",'l'=>"  label: ",'b'=>"  button: ",_=>"  field "+ ++n+": "}+i.t+"\n");
    o.Append("[ui]\n");
    foreach(var x in ui.OfType<Button>())o.Append("  button"+(x.interactable?"":" (disabled)")+": "+Label(x)+"\n");
    foreach(var t in Object.FindObjectsOfType<TMP_Text>().Where(t=>t.isActiveAndEnabled&&t.text is{Length:>0}&&t.GetComponentInParent<Selectable>()==null))o.Append("  text "+t.name+": "+t.Rendered()+"\n");
    foreach(var x in fs)o.Append("  field "+ ++n+" ["+x.textComponent?.font?.name+"]: "+x.textComponent?.Rendered()+"\n");
    Console.Write(o+"== end\n");break;
   case "wait":hold=Clock.Elapsed.TotalSeconds+double.Parse(a,System.Globalization.CultureInfo.InvariantCulture);break;
   case "quit":Application.Quit(0);break;
  }
 }
 static string Label(Button b)=>b.GetComponentInChildren<TMP_Text>()?.text;
}
public static class Time
{
 public static float time{get;internal set;} public static float deltaTime{get;internal set;} public static float unscaledTime{get;internal set;} public static float unscaledDeltaTime{get;internal set;}
 public static float timeScale{get;set;}=1; public static int frameCount{get;internal set;}
 public static float realtimeSinceStartup=>(float)EngineHost.Clock.Elapsed.TotalSeconds;
}
public static class Application
{
 /// <summary>
 /// unityVersion is a fixed string in this stub, whereas Unity reports the version of the player
 /// that is actually running.
 /// </summary>
 public static bool runInBackground{get;set;} public static string unityVersion=>"2019.4.0f1"; public static string dataPath{get;internal set;}
 // The process ends with exitCode at the end of this frame, after OnApplicationQuit and OnDestroy.
 public static void Quit(int exitCode=0)=>EngineHost.QuitCode??=exitCode;
}
public static class Debug
{
 /// <summary>
 /// Messages only go to the console here, while a Unity player also writes them to its log file.
 /// </summary>
 static void W(string l,object m)=>Console.WriteLine($"[{l,-7}: Unity Log] {m}");
 public static void Log(object message)=>W("Info",message); public static void LogWarning(object message)=>W("Warning",message);
 public static void LogError(object message)=>W("Error",message); public static void LogException(Exception exception)=>W("Error",exception);
}
/// <summary>
/// GetKeyDown here is true only for keys named by a console key command, for that one frame,
/// whereas Unity reads the real keyboard.
/// </summary>
public static class Input{internal static HashSet<KeyCode> Down=new(); public static bool GetKeyDown(KeyCode key)=>Down.Contains(key);}
/// <summary>
/// Only a handful of key codes exist here. Unity's KeyCode has a member for every key.
/// </summary>
public enum KeyCode{Return=13,Space=32,Alpha1=49,Alpha2,Alpha3,F=102,N=110,Y=121,F8=289}
/// <summary>
/// volume is only stored here because nothing plays sound, unlike Unity, where it scales all audio
/// output.
/// </summary>
public static class AudioListener{public static float volume{get;set;}=1;}
