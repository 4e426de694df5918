// Stands in for BepInEx 5 (plugin base, config, paths, logs, chainloader) and HarmonyX's UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx
{
 public class BepInPlugin:Attribute{public BepInPlugin(string GUID,string Name,string Version){this.GUID=GUID;this.Name=Name;this.Version=new(Version);} public string GUID{get;} public string Name{get;} public Version Version{get;}}
 public class PluginInfo{public BepInPlugin Metadata{get;internal set;} public string Location{get;internal set;}}
 public abstract class BaseUnityPlugin:MonoBehaviour
 {
  protected BaseUnityPlugin(){var m=GetType().GetCustomAttribute<BepInPlugin>();Info=new(){Metadata=m,Location=GetType().Assembly.Location};Logger=new(m.Name);Config=new(Path.Combine(Paths.ConfigPath,m.GUID+".cfg"),true);}
  public PluginInfo Info{get;} protected ManualLogSource Logger{get;} public ConfigFile Config{get;}
 }
 public static class Paths
 {
  public static string GameRootPath{get;private set;} public static string BepInExRootPath=>Path.Combine(GameRootPath,"BepInEx");
  public static string ConfigPath=>Path.Combine(BepInExRootPath,"config"); public static string CachePath=>Path.Combine(BepInExRootPath,"cache"); public static string PluginPath=>Path.Combine(BepInExRootPath,"plugins");
  public static void SetExecutablePath(string executablePath)=>GameRootPath=Path.GetDirectoryName(Path.GetFullPath(executablePath));
 }
}
namespace BepInEx.Logging
{
 public class ManualLogSource
 {
  readonly string n;public ManualLogSource(string sourceName){n=sourceName;}
  void W(string l,object d)=>Console.WriteLine($"[{l,-7}:{n}] {d}");
  public void LogInfo(object data)=>W("Info",data); public void LogError(object data)=>W("Error",data);
 }
}
namespace BepInEx.Configuration
{
 public sealed class ConfigEntry<T>
 {
  internal ConfigFile file;internal T v;
  public T Value{get=>v;set{if(Equals(v,value))return;v=value;file.Save();}}
 }
 // BepInEx's .cfg form, written at every bind and change and read back at the next start.
 public class ConfigFile
 {
  readonly List<(string s,string k,string d,object v,Func<object> c)> entries=new();readonly Dictionary<(string,string),string> read=new();
  readonly string ConfigFilePath;
  /// <summary>
  /// saveOnInit is ignored and the constructor writes nothing, so a missing file first appears at
  /// the first Bind; BepInEx saves it at once when saveOnInit is true.
  /// </summary>
  public ConfigFile(string configPath,bool saveOnInit)
  {
   ConfigFilePath=configPath;string section="";
   if(File.Exists(configPath))foreach(string l in File.ReadAllLines(configPath).Select(l=>l.Trim()))
    if(l.StartsWith('[')&&l.EndsWith(']'))section=l[1..^1];else if(!l.StartsWith('#')&&l.IndexOf('=') is int i&&i>0)read[(section,l[..i].Trim())]=l[(i+1)..].Trim();
  }
  /// <summary>
  /// Binding the same section and key again adds a second entry, written twice, in this stub;
  /// BepInEx returns the entry already bound.
  /// </summary>
  public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description)
  {
   var e=new ConfigEntry<T>{file=this,v=defaultValue};
   // A stored value that does not parse leaves the default, as BepInEx does.
   if(read.TryGetValue((section,key),out string s))try{e.v=typeof(T).IsEnum?(T)Enum.Parse(typeof(T),s,true):(T)Convert.ChangeType(s,typeof(T),CultureInfo.InvariantCulture);}catch{}
   entries.Add((section,key,description,defaultValue,()=>e.v));Save();return e;
  }
  static string F(object o)=>o is bool b?(b?"true":"false"):Convert.ToString(o,CultureInfo.InvariantCulture);
  /// <summary>
  /// Only bound entries are written here, so a stored key that is never bound is lost at the first
  /// save; BepInEx keeps such orphaned entries.
  /// </summary>
  public void Save()
  {
   var w=new System.Text.StringBuilder();
   foreach(var g in entries.GroupBy(e=>e.s))
   {
    w.Append($"[{g.Key}]\n\n");
    foreach(var e in g)w.Append($"## {e.d}\n# Setting type: {e.v.GetType().Name}\n# Default value: {F(e.v)}\n{e.k} = {F(e.c())}\n\n");
   }
   Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));File.WriteAllText(ConfigFilePath,w.ToString());
  }
 }
}
namespace BepInEx.Bootstrap
{
 public static class Chainloader
 {
  public static GameObject ManagerObject{get;private set;}
  public static void Initialize(string gameExePath)=>Paths.SetExecutablePath(gameExePath);
  // Every dll under BepInEx/plugins; each [BepInPlugin] type is added to the manager object, so its Awake runs.
  public static void Start()
  {
   ManagerObject=new GameObject("BepInEx_Manager");UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
   // Plugins start in file order, with no dependency sorting, unlike BepInEx, which orders them by
   // their declared dependencies.
   foreach(string dll in Directory.GetFiles(Paths.PluginPath,"*.dll",SearchOption.AllDirectories))
   {
    Type[] types;
    try{types=Assembly.LoadFrom(dll).GetTypes();}catch(ReflectionTypeLoadException e){types=e.Types.Where(t=>t!=null).ToArray();}catch{continue;}
    foreach(Type t in types.Where(t=>!t.IsAbstract&&t.IsSubclassOf(typeof(BaseUnityPlugin))&&t.IsDefined(typeof(BepInPlugin))))
     try{ManagerObject.AddComponent(t);}catch(Exception e){Console.WriteLine($"[Error  :   BepInEx] {t.Name}: {e.InnerException??e}");}
   }
  }
 }
}
namespace HarmonyLib{public static class HarmonyExtensions{public static void UnpatchSelf(this Harmony harmony)=>harmony.UnpatchAll(harmony.Id);}}
