/*
 * Exercises the almanac plug-in end to end through a scripted game scene. Load gives each test a
 * fresh config folder, rebuilds the scene and attaches the plug-in. Press and Run then feed keys
 * and advance time in fixed frames, and the Panel, Alpha, Corners and Text helpers read the result
 * back from the canvas. The checks cover the written config file, the computed forecast, the
 * panel's fade timing and placement, the effect of edited settings, and the text formatting. Every
 * test depends on the shared static scene, input and config path, so the tests must run one after
 * another.
 */
using System;
using System.IO;
using BepInEx;
using OdinsAlmanac;
using TMPro;
using UnityEngine;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AlmanacTests
{
  /// <summary>
  /// Frame length in seconds: Run advances time in 0.1 s frames, and the timings in the tests are
  /// multiples of it.
  /// </summary>
  private const float Step = 0.1f;

  // The loader's part: a fresh config folder (with the user's file, if any), the scene, then the plug-in.
  private static Plugin Load(string config = null)
  {
    // A new GUID-named temp folder on each call means no file left by an earlier test is read
    // back.
    Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "almanac-" + Guid.NewGuid());
    if (config != null)
    {
      Directory.CreateDirectory(Paths.ConfigPath);
      // The file must be in place before AddComponent, because the BaseUnityPlugin constructor
      // opens the config file at that moment.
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
    // The half-step margin absorbs float drift. Run(1f) always gives 10 frames, even if t after
    // ten additions of 0.1f lands at 0.9999999 rather than 1.0000001.
    for (float t = 0f; t < seconds - Step / 2; t += Step) Time.Frame(Step);
  }

  /// <summary>
  /// Null when no child named OdinsAlmanac exists, for example after the plug-in is destroyed.
  /// Shown checks for this, but Alpha, Corners and Text throw in that case.
  /// </summary>
  private static GameObject Panel => Utils.FindChild(GameScene.Canvas, "OdinsAlmanac")?.gameObject;
  private static bool Shown => Panel != null && Panel.activeSelf;
  private static float Alpha => Panel.GetComponent<CanvasGroup>().alpha;
  private static Vector3[] Corners
  {
    get
    {
      var corners = new Vector3[4];
      ((RectTransform)Panel.transform.GetChild(0)).GetWorldCorners(corners);
      return corners;
    }
  }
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

  [Fact]
  public void KeyShowsTheBiomesForecastAsTheGameWillDrawIt()
  {
    var log = new StringWriter();
    System.Console.SetOut(log);
    Load();
    ZNet.instance.m_netTime = 12345;
    string text = Show("Black Forest");

    // The weather line must be logged exactly once for the whole second of frames, not once per
    // frame.
    Assert.Single(log.ToString().Split('\n'), line => line.Contains("Black Forest weather: DeepForest Mist (2), Clear (2)"));
    Assert.Same(GameScene.Canvas, Panel.transform.parent);
    Assert.Equal("Black Forest forecast", Utils.FindChild(Panel.transform, "Topic").GetComponent<TMP_Text>().text);
    Assert.Contains("Now: ", text);
    Assert.Contains("Then: ", text);
    Assert.Equal(3, text.Split("Wind: ").Length - 1);

    ForecastResult f = Forecast.Compute();
    // Moving the net time to the first upcoming spell's start and asking EnvMan shows that the
    // forecast agrees with the game's own choice at that moment.
    ZNet.instance.m_netTime = f.Upcoming[0].Start;
    Assert.Equal(f.Upcoming[0].Env, EnvMan.instance.GetCurrentEnvironment());
    Assert.NotEqual(f.Current.Env.m_name, f.Upcoming[0].Env.m_name);
    Assert.Contains("Next: <color=orange>" + ForecastText.Name(f.Upcoming[0].Env) + "</color> in ", text);
  }

  [Fact]
  public void PanelFadesInHoldsFadesOutInPlaceAndCatchesNoClicks()
  {
    Load();
    Press(KeyCode.K);
    // At 0.2 s the fade-in is under way, and at 14.7 s the panel is fully opaque. After another
    // second, at 15.7 s, it is fading out, and 5 s later it is gone.
    Run(2 * Step);
    Assert.InRange(Alpha, 0.01f, 0.99f);
    Run(14.5f);
    Assert.Equal(1f, Alpha);

    Vector3[] corners = Corners;
    // The last argument is the precision in decimal places.
    Assert.Equal(0.5f * Screen.width, (corners[0].x + corners[2].x) / 2f, 1);
    Assert.Equal(0.72f * Screen.height, (corners[0].y + corners[2].y) / 2f, 1);
    Assert.All(Panel.GetComponentsInChildren<UnityEngine.UI.Graphic>(true), g => Assert.False(g.raycastTarget));

    Run(1f);
    Assert.InRange(Alpha, 0.01f, 0.99f);
    Run(5f);
    Assert.False(Shown);
  }

  [Fact]
  public void PressWhileShownClosesEarlyAndPressWhileFadingBringsItBack()
  {
    Load();
    Show();
    Press(KeyCode.K);
    Run(0.4f);
    Assert.False(Shown);

    Press(KeyCode.K);
    // 17 s after the press falls inside the fade-out window traced in the fade test (15.7 s to
    // 20.7 s), so a press here has to raise the alpha again.
    Run(17f);
    float fading = Alpha;
    Press(KeyCode.K);
    Run(2 * Step);
    Assert.InRange(Alpha, fading + 0.01f, 0.99f);
  }

  [Fact]
  public void PanelHidesWhileTheInventoryIsOpen()
  {
    Load();
    Show();
    InventoryGui.instance.m_open = true;
    Run(Step);
    Assert.False(Shown);
    InventoryGui.instance.m_open = false;
    Run(Step);
    Assert.True(Shown);
  }

  [Fact]
  public void EditedSettingsChangeWhatShows()
  {
    // PositionY = 1 centres the panel on the top edge. ForecastCount = 9 lies outside its range,
    // and the assertions below expect it to be held to 3.
    Load("[Display]\nShowKey = J + LeftControl\nPositionY = 1\n[General]\nForecastCount = 9\nShowWind = false\nShowFlavor = false\n");
    Press(KeyCode.J);
    Run(1f);
    // J alone must not open the panel, because the bound shortcut also needs LeftControl held.
    Assert.False(Shown);

    Press(KeyCode.J, KeyCode.LeftControl);
    Run(1f);
    Assert.Equal(2, Text.Split("Then: ").Length - 1);   // ForecastCount is held to its range, 3
    Assert.DoesNotContain("Wind: ", Text);
    Assert.DoesNotContain("<i>", Text);
    Assert.Equal(Screen.height, Corners[2].y, 1);   // centred on the top edge, then kept on screen
  }

  [Fact]
  public void ForcedSkyAndSingleWeatherGetTheirNotes()
  {
    Load();
    Assert.Contains("The weather here never changes.", Show("Mistlands"));

    Load();
    EnvMan.instance.SetForceEnvironment("Rain");
    string text = Show();
    Assert.Contains("Now: <color=orange>Rain</color>", text);
    Assert.Contains("Something other than the sky is setting the weather here.", text);
    Assert.DoesNotContain("Next: ", text);
  }

  [Fact]
  public void NothingToWorkOutKeepsThePanelHidden()
  {
    Load();
    // A sector with only a name has no weather to forecast, so nothing should show.
    EnvMan.instance.m_biomes.Add(new BiomeSector { m_name = "Nowhere" });
    Assert.Null(Show("Nowhere"));

    Load();
    // A zero environment duration leaves no spell lengths to work from, so the panel stays hidden
    // as well.
    EnvMan.instance.m_environmentDuration = 0;
    Assert.Null(Show());
  }

  [Fact]
  public void ForecastLeavesTheGamesRandomSequenceWhereItWas()
  {
    Load();
    UnityEngine.Random.InitState(42);
    float next = UnityEngine.Random.value;
    // Reseeding with 42 and drawing after Compute must give the same value as the first draw. That
    // holds only if Compute restores the random state it used.
    UnityEngine.Random.InitState(42);
    Forecast.Compute();
    Assert.Equal(next, UnityEngine.Random.value);
  }

  [Fact]
  public void DurationsRoundToTheMinute()
  {
    // 59 s is below 60, so it reads as under a minute. 7190 s is 119.8 min, which rounds to 120
    // and reads as 2 h. 5460 s is exactly 91 min, so it reads as 1 h 31 min.
    Assert.Equal("under a minute", ForecastText.Duration(59));
    Assert.Equal("10 min", ForecastText.Duration(600));
    Assert.Equal("2 h", ForecastText.Duration(7190));
    Assert.Equal("1 h 31 min", ForecastText.Duration(5460));
  }

  [Fact]
  public void WindFromNearlyNorthAndUnknownWeatherNamesReadWell()
  {
    Load();
    var odd = new EnvSetup { m_name = "Heath_FogBank" };
    // The underscore and the inner capital are split into lower-case words, giving Heath fog bank.
    // A wind from 350 degrees, ten off due north, must still read as from the north.
    var f = new ForecastResult { BiomeName = "Heath", Current = new Spell { Env = odd, WindFrom = 350f } };
    Assert.Contains("Now: <color=orange>Heath fog bank</color>", ForecastText.Body(f));
    Assert.Contains("from the north</color>", ForecastText.Body(f));
  }
}
