// Stand-in for Valheim's own classes (global namespace), which can't be had here: the weather and the
// world it is drawn for, the player, the HUD and menus, the inventory GUI and the keyboard. Only what the
// plug-in reads, plus the setters the host needs to drive them. Written for this project, not the game's code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class EnvSetup
{
  public string m_name;
  public float m_windMin, m_windMax;
  public bool m_isFreezing, m_isWet, m_alwaysDark;
}

public class EnvEntry
{
  public EnvSetup m_env;
  public float m_weight = 1f;
  public bool m_ashlandsOverride, m_deepnorthOverride;

  public override string ToString() => m_env.m_name + " (" + m_weight + ")";
}

// One of the world's biomes, with the weathers made for it.
public class BiomeSector
{
  public string m_name;
  public List<EnvEntry> m_environments = new List<EnvEntry>();

  public string GetName(bool localize) => m_name;
}

public class EnvMan
{
  public static EnvMan instance;

  public long m_environmentDuration = 666;
  public long m_windPeriodDuration = 125;
  public readonly List<BiomeSector> m_biomes = new List<BiomeSector>();

  private string m_forceEnv = "";

  // As the game's console forces a weather; an empty name lifts it.
  public void SetForceEnvironment(string env) => m_forceEnv = env;

  public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome) => biome.m_environments;

  // The forced or zone weather where one is set, else this period's draw, seeded with the period's number.
  public EnvSetup GetCurrentEnvironment()
  {
    string set = !string.IsNullOrEmpty(m_forceEnv) ? m_forceEnv : GetEnvironmentOverride();
    if (!string.IsNullOrEmpty(set)) return m_biomes.SelectMany(b => b.m_environments).Select(e => e.m_env).FirstOrDefault(e => e.m_name == set);

    List<EnvEntry> entries = GetAvailableEnvironments(GetBiome());
    Random.InitState((int)((long)ZNet.instance.GetTimeSeconds() / m_environmentDuration));
    EnvSetup setup = SelectWeightedEnvironment(entries);
    Vector3 pos = Player.m_localPlayer.transform.position;
    foreach (EnvEntry e in entries)
    {
      if (e.m_ashlandsOverride && WorldGenerator.IsAshlands(pos.x, pos.z)) setup = e.m_env;
      if (e.m_deepnorthOverride && WorldGenerator.IsDeepnorth(pos.x, pos.z)) setup = e.m_env;
    }
    return setup;
  }

  private BiomeSector GetBiome() => Player.m_localPlayer.m_currentBiome;

  // The stand-in world has no environment zones.
  private string GetEnvironmentOverride() => null;

  // One draw by weight from UnityEngine.Random.
  private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
  {
    float pick = Random.Range(0f, environments.Sum(e => e.m_weight));
    foreach (EnvEntry e in environments)
    {
      pick -= e.m_weight;
      if (pick <= 0f) return e.m_env;
    }
    return environments.LastOrDefault()?.m_env;
  }
}

public class ZNet
{
  public static ZNet instance;

  // The world's clock, in seconds, as the host sets it.
  public double m_netTime;

  public double GetTimeSeconds() => m_netTime;
}

// The map: the Ashlands lie in the far south, the Deep North in the far north.
public class WorldGenerator
{
  public static WorldGenerator instance;

  private const float FarEdge = 7000f;

  public static bool IsAshlands(float x, float z) => z < -FarEdge;
  public static bool IsDeepnorth(float x, float z) => z > FarEdge;
}

public static class Utils
{
  public static Camera GetMainCamera() => Camera.main;

  // Searched through the whole hierarchy below parent, depth first.
  public static Transform FindChild(Transform parent, string name)
  {
    for (int i = 0; i < parent.childCount; i++)
    {
      Transform child = parent.GetChild(i);
      if (child.name == name) return child;
      Transform deeper = FindChild(child, name);
      if (deeper != null) return deeper;
    }
    return null;
  }

  // Moves the rect back inside the screen wherever it sticks out.
  public static void ClampUIToScreen(RectTransform rect)
  {
    var c = new Vector3[4];
    rect.GetWorldCorners(c);
    float dx = c[0].x < 0 ? -c[0].x : c[2].x > Screen.width ? Screen.width - c[2].x : 0f;
    float dy = c[0].y < 0 ? -c[0].y : c[2].y > Screen.height ? Screen.height - c[2].y : 0f;
    rect.position += new Vector3(dx, dy, 0f);
  }
}

public class Player : MonoBehaviour
{
  public static Player m_localPlayer;

  public BiomeSector m_currentBiome;
  public bool m_dead;

  public bool IsDead() => m_dead;
}

public class Hud
{
  public static Hud instance;

  public bool m_userHidden, m_visible = true;

  public static bool IsUserHidden() => instance.m_userHidden;
  public bool IsVisible() => m_visible;
}

public class InventoryGui : MonoBehaviour
{
  public static InventoryGui instance;

  public InventoryGrid m_playerGrid;
  public bool m_open;

  public static bool IsVisible() => instance != null && instance.m_open;
}

public class InventoryGrid : MonoBehaviour
{
  public GameObject m_elementPrefab;
}

public class UITooltip : MonoBehaviour
{
  public GameObject m_tooltipPrefab;
}

public class Menu
{
  public static bool m_open;
  public static bool IsVisible() => m_open;
}

public class Minimap
{
  public static bool m_open;
  public static bool IsOpen() => m_open;
}

public class TextInput
{
  public static bool m_open;
  public static bool IsVisible() => m_open;
}

public class Console
{
  public static bool m_open;
  public static bool IsVisible() => m_open;
}

public class Chat
{
  public static Chat instance;

  public bool m_focus;

  public bool HasFocus() => m_focus;
}

// The keyboard as the host presses it: a press goes down in the next frame and counts for that frame only.
public static class ZInput
{
  private static readonly Dictionary<KeyCode, int> Pressed = new Dictionary<KeyCode, int>();
  private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

  public static void Press(KeyCode key) => Pressed[key] = Time.frameCount + 1;
  public static void Hold(KeyCode key) => Held.Add(key);

  public static bool GetKeyDown(KeyCode key, bool logWarning) => Pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
  public static bool GetKey(KeyCode key, bool logWarning) => Held.Contains(key);

  internal static void Reset()
  {
    Pressed.Clear();
    Held.Clear();
  }
}
