// Plays the host's part: BepInEx creates the plug-in, Unity calls Awake and Start, and the
// ServersideQoL stand-in writes one chest's sign, which is printed.
// Usage: example CONFIG_DIR LOCALIZATION_DIR 'Prefab=$token' ...
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using LocalizedContainerSigns;
using ServersideQoL.ContainerSigns;
using UnityEngine;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example CONFIG_DIR LOCALIZATION_DIR 'Prefab=$token' ...");
    return 2;
}
Paths.ConfigPath = Directory.CreateDirectory(args[0]).FullName;
Localization.Initialize(Directory.GetFiles(args[1], "*.csv").OrderBy(f => f, StringComparer.Ordinal)
    .Select(f => new TextAsset(File.ReadAllText(f)) { name = Path.GetFileNameWithoutExtension(f) }).ToList());

// A soft dependency loads first.
var processor = new ContainerAndSignProcessor();
var plugin = new Plugin();
foreach (var message in new[] { "Awake", "Start" })
    typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

var chest = new Inventory(5, 2);
foreach (var item in args.Skip(2).Select(a => a.Split('=', 2)))
    chest.GetAllItems().Add(new ItemDrop.ItemData { m_dropPrefab = new GameObject(item[0]), m_shared = { m_name = item[1] } });
Console.WriteLine(processor.WriteSignText("{ContentList}", new ContainerState(chest)));
return 0;
