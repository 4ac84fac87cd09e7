// Example host: does the BepInEx loader's part and no more. The config goes to the folder given
// as the first argument, or to a new temp folder; Awake runs when the plug-in is added.
using System;
using System.IO;
using BepInEx;
using CoolerOxydeShip;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "CoolerOxydeShip.Host." + Guid.NewGuid().ToString("N"));
new GameObject("NetworkManager").AddComponent<NetworkManager>();
new GameObject("BepInEx_Manager").AddComponent<CoolerOxydeShipPatch>();

string config = Path.Combine(Paths.ConfigPath, "VelneVex.CoolerOxydeShip.cfg");
Console.WriteLine($"Config bound: {config}");
Console.WriteLine(File.ReadAllText(config));
foreach (var method in Harmony.GetAllPatchedMethods())
    Console.WriteLine($"Patched: {method.DeclaringType.FullName}.{method.Name}");
