using System;
using System.IO;
using System.Linq;
using BepInEx;
using OdinsAlmanac;
using TMPro;
using UnityEngine;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AlmanacTests
{
  private const float Step = 0.1f;

  // The loader's part: a fresh config folder (with the user's file, if any), the scene, then the plug-in.
  private static Plugin Load(string config = null)
  {
    Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "almanac-" + Guid.NewGuid());
    if (config != null)
    {
      Directory.CreateDirectory(Paths.ConfigPath);
      File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), config);
    }
    GameScene.Load();
    return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
  }

  private static void Press(KeyCode key, params KeyCode[] held)
  {
    foreach (KeyCode k in held) ZInput.Hold(k);
    ZInput.Press(key);
  }

  private static void Run(float seconds)
  {
    for (float t = 0f; t < seconds - Step / 2; t += Step) Time.Frame(Step);
  }

  private static GameObject Panel => Utils.FindChild(GameScene.Canvas, "OdinsAlmanac")?.gameObject;
  private static bool Shown => Panel != null && Panel.activeSelf;
  private static float Alpha => Panel.GetComponent<CanvasGroup>().alpha;
  private static string Text => Utils.FindChild(Panel.transform, "Text").GetComponent<TMP_Text>().text;

  // Opens the forecast for a biome and returns its text, or null when nothing shows.
  private static string Show(string biome = "Meadows")
  {
    GameScene.PlacePlayer(GameScene.Biome(biome), 0f, 0f);
    Press(KeyCode.K);
    Run(1f);
    return Shown ? Text : null;
  }

  [Fact]
  public void LoadBindsTheSettingsAttachesThePanelAndLogs()
  {
    var log = new StringWriter();
    System.Console.SetOut(log);
    Plugin plugin = Load();

    string file = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
    foreach (string key in new[] { "ShowKey", "ShowSeconds", "FadeInSeconds", "FadeOutSeconds", "PositionX", "PositionY", "ForecastCount", "ShowWind", "ShowFlavor" })
      Assert.Contains(key + " = ", file);
    Assert.NotNull(plugin.GetComponent<ForecastTooltip>());
    Assert.Contains("Odin's Almanac 0.1.4 loaded.", log.ToString());

    Assert.NotNull(Show());
    UnityEngine.Object.Destroy(plugin);
    Assert.Null(Panel);
  }

  [Fact]
  public void OverrideEntriesApplyFarNorthAndFarSouth()
  {
    Load();
    foreach ((float z, string weather) in new[] { (9000f, "Twilight_Snow"), (-9000f, "Ashlands_storm") })
    {
      GameScene.PlacePlayer(GameScene.Biome("Ocean"), 100f, z);
      ForecastResult f = Forecast.Compute();
      Assert.Equal(weather, f.Current.Env.m_name);
      Assert.All(f.Upcoming, s => Assert.Equal(weather, s.Env.m_name));
    }
  }
}
