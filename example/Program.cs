// The host's part, and no more: the loader adds the plug-in, the stand-in scene is the game's world, and
// the engine runs frames at a fixed step with the ShowKey setting pressed through ZInput.
// Arguments: <biome> <world seconds> [<x> <z>] [<weather to force>]
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using OdinsAlmanac;
using TMPro;
using UnityEngine;

const float Step = 0.1f;

GameScene.Load();
BiomeSector biome = args.Length >= 2 ? GameScene.Biome(args[0]) : null;
if (biome == null)
{
  System.Console.WriteLine((args.Length >= 2 ? "Unknown biome '" + args[0] + "'. " : "Arguments: <biome> <world seconds> [<x> <z>] [<weather>]. ")
    + "Known biomes: " + string.Join(", ", EnvMan.instance.m_biomes.Select(b => b.m_name)));
  return 1;
}
ZNet.instance.m_netTime = double.Parse(args[1], CultureInfo.InvariantCulture);
bool at = args.Length >= 4;
GameScene.PlacePlayer(biome, at ? float.Parse(args[2], CultureInfo.InvariantCulture) : 0f, at ? float.Parse(args[3], CultureInfo.InvariantCulture) : 0f);
if (args.Length % 2 == 1) EnvMan.instance.SetForceEnvironment(args[args.Length - 1]);   // as the game's console forces it

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

KeyboardShortcut key = Plugin.ShowKey.Value;
foreach (KeyCode modifier in key.Modifiers) ZInput.Hold(modifier);
ZInput.Press(key.MainKey);
Frame();

GameObject panel = Utils.FindChild(GameScene.Canvas, "OdinsAlmanac")?.gameObject;
if (panel == null || !panel.activeSelf)
{
  System.Console.WriteLine("Nothing shows: there is no forecast to work out here.");
  return 0;
}
var corners = new Vector3[4];
((RectTransform)panel.transform.GetChild(0)).GetWorldCorners(corners);
System.Console.WriteLine(Utils.FindChild(panel.transform, "Topic").GetComponent<TMP_Text>().text);
System.Console.WriteLine(Utils.FindChild(panel.transform, "Text").GetComponent<TMP_Text>().text);
System.Console.WriteLine($"Centre on the {Screen.width}x{Screen.height} screen: ({(corners[0].x + corners[2].x) / 2:0}, {(corners[0].y + corners[2].y) / 2:0})");

for (int second = 0; ; second++)
{
  float alpha = panel.activeSelf ? panel.GetComponent<CanvasGroup>().alpha : 0f;
  System.Console.WriteLine($"{second,3} s  alpha {alpha:0.00}");
  if (!panel.activeSelf) return 0;
  for (int i = 0; i < 10; i++) Frame();
}

// The engine's frame, with the world's clock moving on at the same pace.
static void Frame()
{
  ZNet.instance.m_netTime += Step;
  Time.Frame(Step);
}
