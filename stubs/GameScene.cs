// Stand-in for the game's running scene, built the one way that the example and the tests share: a small
// world of biomes with their weather tables, the player with the main camera, the HUD, and the inventory GUI
// under a root canvas, whose player grid's element carries the tooltip prefab that the plug-in copies.
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class GameScene
{
  private const float Height = 30f;   // the player's ordinary height above the map

  // The root canvas that the inventory GUI sits under.
  public static Transform Canvas { get; private set; }

  // A fresh scene at time 0, the player in the Meadows at the map's centre, nothing open and no key down.
  public static void Load()
  {
    Time.Reset();
    ZInput.Reset();
    Menu.m_open = Minimap.m_open = TextInput.m_open = Console.m_open = false;

    EnvMan.instance = new EnvMan();
    EnvMan.instance.m_biomes.AddRange(World());
    ZNet.instance = new ZNet();
    WorldGenerator.instance = new WorldGenerator();
    Hud.instance = new Hud();
    Chat.instance = new Chat();

    Player.m_localPlayer = new GameObject("Player", typeof(Player)).GetComponent<Player>();
    var camera = new GameObject("Main Camera", typeof(Camera));
    camera.transform.parent = Player.m_localPlayer.transform;
    camera.transform.localPosition = new Vector3(0f, 2f, 0f);
    Camera.main = camera.GetComponent<Camera>();
    PlacePlayer(Biome("Meadows"), 0f, 0f);

    Canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).transform;
    InventoryGui.instance = Child(Canvas, "Inventory_screen", typeof(InventoryGui)).GetComponent<InventoryGui>();
    InventoryGrid grid = Child(InventoryGui.instance.transform, "PlayerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
    InventoryGui.instance.m_playerGrid = grid;

    var tooltip = new GameObject("InventoryTooltip", typeof(RectTransform));
    Transform panel = Child(tooltip.transform, "Bkg", typeof(Graphic));
    panel.localPosition = new Vector3(0f, -80f, 0f);   // the panel sits below the tooltip's own point
    Child(panel, "Topic", typeof(TMP_Text));
    Child(panel, "Text", typeof(TMP_Text));
    grid.m_elementPrefab = new GameObject("InventoryElement", typeof(RectTransform), typeof(UITooltip));
    grid.m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;
  }

  public static BiomeSector Biome(string name) =>
    EnvMan.instance.m_biomes.Find(b => string.Equals(b.m_name, name, StringComparison.OrdinalIgnoreCase));

  // x runs west to east, z south to north.
  public static void PlacePlayer(BiomeSector biome, float x, float z)
  {
    Player.m_localPlayer.m_currentBiome = biome;
    Player.m_localPlayer.transform.position = new Vector3(x, Height, z);
  }

  private static Transform Child(Transform parent, string name, Type component)
  {
    Transform t = new GameObject(name, typeof(RectTransform), component).transform;
    t.parent = parent;
    return t;
  }

  private static BiomeSector[] World()
  {
    EnvSetup clear = Env("Clear", 0.1f, 0.6f), rain = Env("Rain", 0.4f, 0.8f), lightRain = Env("LightRain", 0.2f, 0.6f),
      thunder = Env("ThunderStorm", 0.7f, 1f), misty = Env("Misty", 0.05f, 0.3f), forestMist = Env("DeepForest Mist", 0.05f, 0.4f),
      swampRain = Env("SwampRain", 0.2f, 0.5f), snow = Env("Snow", 0.3f, 0.7f), snowStorm = Env("SnowStorm", 0.8f, 1f),
      ashStorm = Env("Ashlands_storm", 0.6f, 1f), twilightSnow = Env("Twilight_Snow", 0.3f, 0.8f), mist = Env("Mistlands_clear", 0.05f, 0.2f);
    return new[]
    {
      NewBiome("Meadows", Entry(clear, 5f), Entry(lightRain, 1f), Entry(rain, 1f), Entry(misty, 1f), Entry(thunder, 0.5f)),
      NewBiome("Black Forest", Entry(forestMist, 2f), Entry(clear, 2f), Entry(rain, 1f), Entry(thunder, 0.5f)),
      NewBiome("Swamp", Entry(swampRain, 3f), Entry(misty, 1f)),
      NewBiome("Mountain", Entry(snow, 3f), Entry(snowStorm, 1f), Entry(clear, 1f)),
      NewBiome("Ocean", Entry(clear, 3f), Entry(rain, 1f), Entry(thunder, 1f),
        new EnvEntry { m_env = ashStorm, m_weight = 0f, m_ashlandsOverride = true },
        new EnvEntry { m_env = twilightSnow, m_weight = 0f, m_deepnorthOverride = true }),
      NewBiome("Mistlands", Entry(mist, 1f)),
    };
  }

  private static EnvSetup Env(string name, float windMin, float windMax) =>
    new EnvSetup { m_name = name, m_windMin = windMin, m_windMax = windMax };

  private static EnvEntry Entry(EnvSetup env, float weight) => new EnvEntry { m_env = env, m_weight = weight };

  private static BiomeSector NewBiome(string name, params EnvEntry[] entries)
  {
    var biome = new BiomeSector { m_name = name };
    biome.m_environments.AddRange(entries);
    return biome;
  }
}
