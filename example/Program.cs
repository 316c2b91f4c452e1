// Plays the Unity Editor and its user, through the stand-in in stubs/, on a Unity project folder
// (the argument, else a new temporary folder), and shows what each editor hook does to it.
using System;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using ZalviBex.ZalviBexUnitySDK.Commands;
using ZalviBex.ZalviBexUnitySDK.Editor;
using ZalviBex.ZalviBexUnitySDK.InputModule;

const string scenePath = "Assets/Scenes/Main.unity";
const string inputManager = @"InputManager:
  serializedVersion: 2
  m_Axes:
  - serializedVersion: 3
    m_Name: Horizontal
    negativeButton: left
    positiveButton: right
    gravity: 3
    dead: 0.001
    sensitivity: 3
    snap: 1
    type: 0
    axis: 0
  - serializedVersion: 3
    m_Name: Fire1
    positiveButton: left ctrl
    gravity: 1000
    sensitivity: 1000
    type: 0
    axis: 0
";

string project = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("ZalviBexProject").FullName);
writeIfMissing("ProjectSettings/InputManager.asset", inputManager);
writeIfMissing("Assets/ZalviBex/Runtime/Plugins/libZalviBexNative.so", string.Empty);

// 1. The editor loads; the user makes a scene and the ZalviBex® prefab is inserted and tracked.
EditorHost.Open(project);
var input = new GameObject("Input");
input.AddComponent<AltInput>();
var nestedInput = new GameObject("Nested inactive input");
nestedInput.AddComponent<AltInput>();
nestedInput.transform.SetParent(input.transform);
nestedInput.SetActive(false);
var runner = new GameObject("ZalviBexPrefab");
runner.AddComponent<AltRunner>();
EditorSceneManager.SaveScene(SceneManager.GetActiveScene(), scenePath);
AltPrefabCleanup.Track(scenePath, runner);

// 2. and 3. An instrumented build, then a regular one.
AltScriptingDefineSymbols.AddEverywhere("ZALVIBEX");
build("Builds/Instrumented");
AltScriptingDefineSymbols.RemoveEverywhere("ZALVIBEX");
build("Builds/Regular");

// 4. Play mode, then quit.
EditorApplication.EnterPlaymode();
Console.WriteLine("== AltInput.InputAxesData in play mode\n" + AltInput.InputAxesData);
EditorApplication.ExitPlaymode();
EditorHost.Quit();

void build(string folder)
{
    Console.WriteLine($"==== Build into {Path.Combine(project, folder)}");
    BuildPipeline.BuildPlayer(new[] { scenePath }, folder, BuildTarget.StandaloneLinux64);
    EditorHost.Update();
    show(folder + "/ZalviBexLink.xml");
    show(folder + "/Resources/ZalviBex/ZalviBexInputAxisData.json");
    show(folder + "/Main.unity");
    string plugins = folder + "/Plugins";
    Console.WriteLine("== Plugins in the build: " + (Directory.Exists(plugins) ? string.Join(", ", Directory.GetFiles(plugins).Select(Path.GetFileName)) : "none"));
    show(scenePath);
}

void show(string path) => Console.WriteLine($"== {path}\n" + (File.Exists(path) ? File.ReadAllText(path).TrimEnd() : "(none)"));

void writeIfMissing(string path, string text)
{
    path = Path.Combine(project, path);
    if (!File.Exists(path))
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }
}
