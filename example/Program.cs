/*
 * Host example. Creates the plugin as BepInEx's chainloader does, then reads one command a line
 * from standard input, plays the game's part of it and runs one frame: Update, then OnGUI for a
 * Layout and a Repaint event. The README lists the commands.
 */
using System;
using System.Globalization;
using System.Threading;
using OneGuaranteedHaggle;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Plugin>();
var shopKeeper = new GameObject("ShopKeeper").AddComponent<ShopKeeper>();
var vanillaShare = new System.Random();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var argument = words.Length > 1 ? words[1].Trim() : "";
    try
    {
        switch (words[0])
        {
            case "press": Input.KeyDownThisFrame = Enum.Parse<KeyCode>(argument, true); break;
            case "show": Show(int.Parse(argument)); break;
            case "scene": SceneManager.LoadScene(argument); break;
            case "locale": LocalizationSettings.SelectedLocale = Locale.CreateLocale(argument); break;
            case "client": SemiFunc.IsClient = true; break;
            case "host": SemiFunc.IsClient = false; break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, CultureInfo.InvariantCulture))); break;
            // As when the game closes; the shop goes on without the plugin.
            case "unload": UnityEngine.Object.Destroy(manager); break;
            default: Console.WriteLine($"Unknown command: {words[0]}"); continue;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
    {
        Console.WriteLine($"Bad argument for {words[0]}: {argument}");
        continue;
    }

    manager.SendMessage("Update");
    Input.KeyDownThisFrame = KeyCode.None;
    foreach (var type in new[] { EventType.Layout, EventType.Repaint })
    {
        Event.current = new Event { type = type };
        manager.SendMessage("OnGUI");
    }
}
UnityEngine.Object.Destroy(manager);

// The player shows a new item worth the given thousands. On a yes the game cuts its price with the
// vanilla share, a final price of 30-50 % of the value, removing at least 5.
void Show(int value)
{
    var item = new GameObject("Item");
    var attributes = item.AddComponent<ItemAttributes>();
    attributes.value = value;
    shopKeeper.itemReactObject = item.AddComponent<PhysGrabObject>();
    var verdict = shopKeeper.ItemVerdictPositiveGet();
    Console.WriteLine($"Verdict: {(verdict ? "yes" : "no")}");
    if (verdict) attributes.ValueDiscount(1f - vanillaShare.Next(30, 51) / 100f, 5);
    Console.WriteLine($"Value: ${value}K -> ${attributes.value}K");
}
