// Stands in for the game's executable: the engine host, BepInEx's chainloader, the game's first scene, then the frame loop.
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

string root=System.AppContext.BaseDirectory;
// Application.dataPath is <game>/Rounds_Data; LoadScene(0) rebuilds the first scene through GameBoot.Boot.
EngineHost.Start(Path.Combine(root,"Rounds_Data"),GameBoot.Boot);
Chainloader.Initialize(Path.Combine(root,"Rounds.dll"));
Chainloader.Start();
GameBoot.Boot();
EngineHost.Run();
