// The start: the host loads the plug-in, places an AIO Assembler, chooses a recipe on its panel,
// plays frames, saves, starts afresh, loads the save, plays on and unloads.
using System;
using System.IO;
using System.Linq;
using Example;

// The first argument chooses the folder; otherwise a fixed folder under temp is used, so config
// and save files carry over from one run to the next.
string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "aio-assembler-example");
string save = Path.Combine(folder, "factory.sav");
Directory.CreateDirectory(folder);

using (var host = new Host(folder) { Echo = Console.Out })
{
    host.LoadPlugins();
    // Entity 1 is the hub in both sessions, because each Host's counter starts at zero.
    int hub = host.Place(host.HubItem.ID);
    host.Storage(hub).AddItem(Host.IronOre, 60, 0, out _);
    Show(host, hub, "Placed an AIO Assembler and put 60 iron ore in it");
    host.OpenStorage(hub);
    host.Frame();
    // The first "Recipe" button is slot 1's; picking then goes through the recipe picker.
    host.Click(host.PanelButtons("Recipe")[0]);
    host.UI.recipePicker.Pick(LDB.recipes.Select(Host.SmeltIron));
    host.Frame();
    Console.WriteLine("Opened its panel and picked Iron ingot for slot 1: " + host.PanelTexts.First(text => text.StartsWith("Slot 1")).Replace('\n', ' '));
    host.Frame(599);
    Show(host, hub, "After 600 frames");
    File.WriteAllBytes(save, host.Save());
    Console.WriteLine($"Saved {new FileInfo(save).Length} bytes to {save}");
}

// A fresh Host resets the global tables, so only the save file links the two sessions.
using (var host = new Host(folder) { Echo = Console.Out })
{
    host.LoadPlugins();
    // The hub is placed before Load, so the entity exists when Import runs.
    int hub = host.Place(host.HubItem.ID);
    host.Load(File.ReadAllBytes(save));
    host.Storage(hub).AddItem(Host.IronOre, 20, 0, out _);
    Show(host, hub, "Started afresh, loaded the save and put 20 iron ore in");
    host.Frame(300);
    Show(host, hub, "After 300 more frames");
}
Console.WriteLine("Unloaded the plug-in.");

static void Show(Host host, int hub, string step)
{
    var storage = host.Storage(hub);
    // Grids holding the same item are summed, so 60 ore split over several stacks shows as one
    // entry.
    var items = storage.grids.Where(grid => grid.count > 0).GroupBy(grid => grid.itemId)
        .Select(group => LDB.items.Select(group.Key).name + " x" + group.Sum(grid => grid.count));
    Console.WriteLine($"{step}: storage holds {string.Join(", ", items.DefaultIfEmpty("nothing"))}; power asked {host.PowerDemand(hub)} per tick");
}
