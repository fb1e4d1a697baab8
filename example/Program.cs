// The host's part, short: builds a world in the stand-in, loads the plug-in as the mod loader does
// (Awake, then Start), runs some frames (Update, LateUpdate) and exits.
using BepInEx.Bootstrap;
using UnityEngine;

GameHost.World(42);
Physics.GroundHeight = 32f;
Player player = GameHost.LocalPlayer("Viking", 1, new Vector3(10f, 32f, 10f));
player.GetInventory().AddItem(GameHost.Item("Wood", stack: 20));
player.GetInventory().AddItem(GameHost.Item("MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, 3));
Game.instance.GetPlayerProfile().SetCustomSpawnPoint(new Vector3(120f, 32f, 80f));
Chainloader.Register("com.jotunn.jotunn", "Jotunn", "2.30.0");
Chainloader.Load(typeof(Wayfarer.Plugin));
for (int frame = 0; frame < 120; frame++) Host.RunFrame();
System.Console.WriteLine("example: 120 frames run, player at " + player.transform.position);
