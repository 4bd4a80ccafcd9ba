// The start: the host's part, as BepInEx's chainloader and the game do it, on the stand-ins in stubs/.
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Networking;
using System;
using UnityEngine;
using WhereToDie;

GameHost.Boot();

// BepInEx: Risk of Options is installed; the plug-in is created on the chainloader's object.
Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo { Location = typeof(ModSettingsManager).Assembly.Location };
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<WhereToDiePlugin>();

// The game: the host's client, a run on a normal stage, one local player who picks up the N'tormat.
NetworkManagerSystem.StartHost();
GameHost.StartRun("golemplains");
var player = GameHost.SpawnPlayer("Player", true);
var pickup = new PickupDef.GrantContext { body = player.GetBody(), pickupIndex = PickupCatalog.FindPickupIndex(DLC4Content.KeyItems.CursedBook.keyItemIndex) };
KeyItemDef.AttemptGrant(ref pickup);
for (int frame = 0; frame < 120; frame++)
{
    Engine.Step();
}

var mod = ModSettingsManager.Mods[WhereToDiePlugin.PluginGUID];
Console.WriteLine($"Risk of Options holds '{mod.Name}': {mod.Description}");
Console.WriteLine($"  icon: {mod.Icon.texture.width}x{mod.Icon.texture.height}");
foreach (CheckBoxOption option in mod.Options)
{
    var definition = option.GetConfigEntry().Definition;
    Console.WriteLine($"  [{(option.Value ? "x" : " ")}] {definition.Section}: {definition.Key}");
}
