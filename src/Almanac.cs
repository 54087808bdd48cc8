using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace OdinsAlmanac
{
  internal sealed class Spell
  {
    // One stretch of a single weather, with the wind as it stands at its start.
    public EnvSetup Env;
    public double    Start;             // when it begins, in game seconds
    public float     WindIntensity;
    public float     WindFrom;          // compass bearing it's coming from
    public double    End = double.NaN;  // when it ends; NaN if that wasn't found within the window
  }

  internal sealed class ForecastResult
  {
    public string      BiomeName;
    public double      Now;
    public Spell       Current;
    public bool        Overridden;      // the sky is forced or overridden, so nothing past it can be forecast
    public bool        NeverChanges;    // no change found, and only one weather is made for here

    public readonly List<Spell> Upcoming = new List<Spell>();
  }

  // Valheim's own weather draw, run ahead of time for the coming periods.
  internal static class Forecast
  {
    private const int MaxPeriods = 200;

    // Member-access delegates, built once at startup
    private static Func<EnvMan, BiomeSector>  _getBiome;
    private static Func<EnvMan, string>       _getEnvironmentOverride;
    private static Func<EnvMan, List<EnvEntry>, EnvSetup> _selectWeightedEnvironment;
    private static AccessTools.FieldRef<EnvMan, string> _forceEnv;

    private static readonly List<EnvEntry> Entries = new List<EnvEntry>();
    private static readonly HashSet<string> LoggedBiomes = new HashSet<string>();

    // False means Valheim's weather code isn't where we think it is,
    // so the almanac stays shut rather than pipe up with made-up advice.
    internal static bool Init()
    {
      // Any lookup that fails throws here, so all four accessors are bound, or none is used and
      // Init returns false.
      try
      {
        _getBiome = AccessTools.MethodDelegate<Func<EnvMan, BiomeSector>>(
          AccessTools.Method(typeof(EnvMan), "GetBiome"));
        _getEnvironmentOverride = AccessTools.MethodDelegate<Func<EnvMan, string>>(
          AccessTools.Method(typeof(EnvMan), "GetEnvironmentOverride"));
        _selectWeightedEnvironment = AccessTools.MethodDelegate<Func<EnvMan, List<EnvEntry>, EnvSetup>>(
          AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment"));
        _forceEnv = AccessTools.FieldRefAccess<EnvMan, string>("m_forceEnv");
        return true;
      }
      catch (Exception e)
      {
        Plugin.Log.LogError("Couldn't find Valheim's weather code; a game update may have changed it. The almanac is closed. (" + e.Message + ")");
        return false;
      }
    }

    // The forecast around right now.
    // Null when there's nothing to work out: mid-load, no weather period length, or no weather for this biome.
    internal static ForecastResult Compute()
    {
      EnvMan env = EnvMan.instance;
      Camera cam = Utils.GetMainCamera();
      // All four objects are needed, and any of them can be missing while loading or on the main
      // menu.
      if (env == null || cam == null || ZNet.instance == null || WorldGenerator.instance == null) return null;

      long duration = env.m_environmentDuration;
      // The check on the duration guards the division by it further down.
      if (duration <= 0) return null;

      double   now   = ZNet.instance.GetTimeSeconds();
      BiomeSector b = _getBiome(env);
      var f = new ForecastResult { BiomeName = b.GetName(false), Now = now };

      // A forced or overridden sky isn't drawn at random,
      // so there's nothing honest to forecast past this sky.
      if (!string.IsNullOrEmpty(_forceEnv(env)) || !string.IsNullOrEmpty(_getEnvironmentOverride(env)))
      {
        f.Overridden = true;
        // Only the current sky is filled in. Upcoming stays empty, and Body stops after "Now" when
        // Overridden is set.
        f.Current    = MakeSpell(env, env.GetCurrentEnvironment(), now, now);
        return f;
      }

      // Entries is a shared buffer reused by Pick, UniqueWeathers and LogBiomeOnce. It has to be
      // filled for this biome before any of them runs.
      Entries.Clear();
      List<EnvEntry> avail = env.GetAvailableEnvironments(b);
      if (avail != null) Entries.AddRange(avail);
      // A biome with no weather entries can't be forecast.
      if (Entries.Count == 0) return null;

      LogBiomeOnce(f.BiomeName);

      // The same position checks the game makes when it picks the weather.
      Vector3 pos     = cam.transform.position;
      bool    ashlands= WorldGenerator.IsAshlands(pos.x, pos.z);
      bool    deepNorth = WorldGenerator.IsDeepnorth(pos.x, pos.z);

      // Integer division gives the index of the weather period we're in. For example, with now =
      // 12345 s and duration = 666 s, the current period is 18, which began at 11988 s.
      long current = (long)now / duration;

      EnvSetup setup = Pick(env, current, ashlands, deepNorth);
      if (setup == null) return null;

      f.Current = MakeSpell(env, setup, now, now);
      int want = Plugin.ForecastCount.Value;

      Spell s = f.Current;
      // Searching stops after MaxPeriods periods, so a biome whose draw rarely changes costs at
      // most 200 draws per refresh.
      for (long p = current + 1; p <= current + MaxPeriods; p++)
      {
        EnvSetup next = Pick(env, p, ashlands, deepNorth);
        // A period that draws the same weather as the spell before it only lengthens that spell. A
        // null draw is skipped the same way.
        if (next == null || next.m_name == s.Env.m_name) continue;

        // The double cast keeps the product from overflowing a long. The spell starts at the
        // period boundary, not at now.
        double start = p * (double)duration;
        // The change closes the previous spell before the count check, so the last spell shown
        // still gets its end and its length.
        s.End = start;

        // The loop breaks once want spells are listed and the next change has been found. That
        // keeps the End of the last spell set, and the spell after it is never added.
        if (f.Upcoming.Count == want) break;
        s = MakeSpell(env, next, start, start);
        f.Upcoming.Add(s);
      }

      // Nothing changed within the window and only one weather is made for here - it never changes.
      f.NeverChanges = f.Upcoming.Count == 0 && UniqueWeathers() <= 1;
      return f;
    }

    // Valheim's own draw for one period, on that period's seed, without touching the game's random sequence.
    // The Ashlands and Deep North swaps are applied the way the game applies them.
    private static EnvSetup Pick(EnvMan env, long period, bool ashlands, bool deepNorth)
    {
      // Random.state is saved and restored in finally, so running draws ahead leaves the game's
      // own random sequence exactly where it was, even if the draw throws.
      Random.State saved = Random.state;
      try
      {
        // Seeding with the period number means the same period always gives the same draw, so the
        // forecast agrees with what the game picks when that period arrives. The cast to int wraps
        // for very large period numbers.
        Random.InitState((int)period);
        EnvSetup setup = _selectWeightedEnvironment(env, Entries);

        // The loop runs over every entry and a later matching entry overwrites an earlier one, so
        // the last override entry that applies wins. Deep North is checked after Ashlands, so it
        // wins when both apply.
        foreach (EnvEntry e in Entries)
        {
          if (e.m_ashlandsOverride && ashlands)   setup = e.m_env;
          if (e.m_deepnorthOverride && deepNorth) setup = e.m_env;
        }
        return setup;
      }
      finally { Random.state = saved; }
    }

    // Wind isn't picked with the weather: it's worked out from seeds keyed off the time.
    // For each spell it's taken at the given moment.
    private static Spell MakeSpell(EnvMan env, EnvSetup setup, double start, double windAt)
    {
      var s = new Spell { Env = setup, Start = start };
      if (setup != null) Wind(env, setup, (long)windAt, out s.WindIntensity, out s.WindFrom);
      return s;
    }

    private static void Wind(EnvMan env, EnvSetup setup, long timeSec, out float intensity, out float fromBearing)
    {
      Random.State saved = Random.state;
      float bearing    = 0f;   // radians, where the wind is going to
      float force      = 0.5f;
      try
      {
        foreach (int div in new[] { 1, 2, 4, 8 })
        {
          // Four layers, at the full wind period and at a half, a quarter and an eighth of it.
          // Each is reseeded from the time bucket it falls in, so the same moment always gives the
          // same wind.
          long period = env.m_windPeriodDuration / div;
          // With a short m_windPeriodDuration, the finer divisions come out as 0 and are skipped.
          // That also avoids dividing by zero.
          if (period <= 0) continue;
          Random.InitState((int)(timeSec / period));
          // Each layer adds up to a full turn divided by div, so the coarse layer sets most of the
          // direction.
          bearing += Random.value * (6.2831855f / div);
          // Each layer adds a value in -0.5/div to +0.5/div. Starting from 0.5, force stays within
          // about -0.44 to 1.44, and Lerp clamps it to 0 to 1.
          force   += -0.5f / div + Random.value / div;
        }
      }
      finally { Random.state = saved; }

      intensity = Mathf.Clamp(Mathf.Lerp(setup.m_windMin, setup.m_windMax, force), 0.05f, 1f);
      // Adding 180° turns "going to" into "coming from". Repeat wraps the result into 0 to 360,
      // e.g. 90° going to becomes 270° coming from.
      fromBearing = Mathf.Repeat(bearing * Mathf.Rad2Deg + 180f, 360f);
    }

    private static int UniqueWeathers()
    {
      var names = new HashSet<string>();
      foreach (EnvEntry e in Entries)
        if (e.m_env != null) names.Add(e.m_env.m_name);
      return names.Count;
    }

    private static void LogBiomeOnce(string biome)
    {
      // Add returns false for a biome already logged, so each biome's weather list is logged once
      // per session.
      if (!LoggedBiomes.Add(biome)) return;
      var parts = new List<string>();
      foreach (EnvEntry e in Entries) parts.Add(e.ToString());
      Plugin.Log.LogInfo(biome + " weather: " + string.Join(", ", parts));
    }
  }

  internal static class ForecastText
  {
    // Colours for values, the flavour line and notes.
    private const string ValueColor = "orange";
    private const string FlavorColor = "#B9B3A8";
    private const string NoteColor = "#B0B0B0";

    private static readonly StringBuilder Sb = new StringBuilder();

    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      // The game's weather names, made readable
      ["Clear"]              = "Clear",
      ["Twilight_Clear"]     = "Clear twilight",
      ["Heath clear"]        = "Clear",
      ["Misty"]              = "Mist",
      ["DeepForest Mist"]    = "Forest mist",
      ["Darklands_dark"]     = "Gloom",
      ["Rain"]               = "Rain",
      ["LightRain"]          = "Light rain",
      ["ThunderStorm"]       = "Thunderstorm",
      ["SwampRain"]          = "Swamp rain",
      ["Snow"]               = "Snow",
      ["SnowStorm"]          = "Snowstorm",
      ["Twilight_Snow"]      = "Twilight snow",
      ["Twilight_SnowStorm"] = "Twilight snowstorm",
      ["Mistlands_clear"]    = "Clear above the mist",
      ["Mistlands_rain"]     = "Rain over the mist",
      ["Mistlands_thunder"]  = "Thunder over the mist",
      ["Ashlands_ashrain"]   = "Ash rain",
      ["Ashlands_misty"]     = "Ash haze",
      ["Ashlands_storm"]     = "Ash storm",
      ["Ashlands_CinderRain"]= "Cinder rain",
      ["Ashlands_SeaStorm"]  = "Sea storm",
    };

    private static readonly Dictionary<Kind, string[]> Remarks = new Dictionary<Kind, string[]>
    {
      [Kind.Clear] = new[] {
        "Fair skies. Get the boat out.",
        "Good drying weather. For hides, and for you."},
      [Kind.Mist] = new[] {
        "Can't see your own boots. Sail slowly, or not at all.",
        "Fog. Everything sounds closer than it is."},
      [Kind.Gloom] = new[] {
        "Gloomy. The trees like it. You won't.",
        "Dark at noon. Bring a torch and a friend."},
      [Kind.Rain] = new[] {
        "Wet. The mead is dry, though.",
        "Rain on the way. Fires out, cloaks on."},
      [Kind.Storm] = new[] {
        "Stay in port. The sea is in a mood.",
        "Thunder means Thor's drinking again. Stay in."},
      [Kind.Snow] = new[] {
        "Cold enough to freeze the mead. Dress for it.",
        "Snow coming. Wear the fur, not the face."},
      [Kind.Ash] = new[] {
        "Ash in your beard, fire in your boots.",
        "Hot, grey and angry. Like Odin before breakfast."},
    };

    private static readonly string[] Points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

    private enum Kind { Clear, Mist, Gloom, Rain, Storm, Snow, Ash }

    internal static string Title(ForecastResult f) => f.BiomeName + " forecast";

    internal static string Body(ForecastResult f)
    {
      Sb.Clear();
      if (Plugin.ShowFlavor.Value)
        Sb.Append("<i><color=").Append(FlavorColor).Append('>').Append(Remark(f)).Append("</color></i>\n\n");

      AppendSpell("Now", f.Current, null);

      if (f.Overridden)
      {
        Sb.Append("\n<color=").Append(NoteColor).Append(">Something other than the sky is setting the weather here. No forecast until you leave it.</color>");
        return Sb.ToString();
      }

      if (f.Upcoming.Count == 0)
      {
        Sb.Append("\n<color=").Append(NoteColor).Append('>').Append(f.NeverChanges ? "The weather here never changes." : "No change in sight.").Append("</color>");
        return Sb.ToString();
      }

      for (int i = 0; i < f.Upcoming.Count; i++)
      {
        Sb.Append('\n');
        AppendSpell(i == 0 ? "Next" : "Then", f.Upcoming[i], Duration(f.Upcoming[i].Start - f.Now));
      }
      Sb.Append("\n<color=").Append(NoteColor).Append(">For this biome. The weather changes with it if you travel.</color>");
      return Sb.ToString();
    }

    private static void AppendSpell(string label, Spell s, string arrivesIn)
    {
      Sb.Append(label).Append(": <color=").Append(ValueColor).Append('>').Append(Name(s.Env)).Append("</color>");
      if (arrivesIn != null) Sb.Append(" in ").Append(arrivesIn);
      // The current spell never shows a length. A spell whose end wasn't found within the window
      // shows no length either.
      if (label != "Now" && !double.IsNaN(s.End)) Sb.Append(", for ").Append(Duration(s.End - s.Start));
      Sb.Append('\n');
      if (Plugin.ShowWind.Value && s.Env != null)
        Sb.Append("  Wind: <color=").Append(ValueColor).Append('>').Append(WindWord(s.WindIntensity)).Append(", from the ").Append(Compass(s.WindFrom)).Append("</color>\n");
    }

    internal static string Name(EnvSetup env)
    {
      if (env == null) return "Unknown";
      if (Names.TryGetValue(env.m_name, out string pretty)) return pretty;
      return Tidy(env.m_name);   // a future biome's weather, not one we've written down
    }

    private static string Tidy(string raw)
    {
      var sb = new StringBuilder();
      for (int i = 0; i < raw.Length; i++)
      {
        char c = raw[i];
        if (c == '_' || c == '-') c = ' ';
        else if (char.IsUpper(c) && i > 0 && char.IsLower(raw[i - 1])) sb.Append(' ');
        sb.Append(sb.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
      }
      // Replacing double spaces covers a separator that sits next to a case break, e.g. "Foo_Bar"
      // would otherwise give two spaces.
      return sb.ToString().Replace("  ", " ").Trim();
    }

    private static string Remark(ForecastResult f)
    {
      if (f.Overridden)   return "This sky isn't the weather's doing. Odin won't guess.";
      if (f.NeverChanges) return "Same sky as always. Settle in.";

      // With nothing upcoming, the remark is about the current weather instead.
      Spell lead = f.Upcoming.Count > 0 ? f.Upcoming[0] : f.Current;
      Kind kind  = KindOf(lead.Env);
      string[] pool = Remarks[kind];

      // Picked off the spell's start, so it holds steady while that spell is the one shown.
      long bucket = (long)Math.Abs(lead.Start) / 60;
      return pool[(int)(bucket % pool.Length)];
    }

    private static Kind KindOf(EnvSetup env)
    {
      if (env == null) return Kind.Clear;
      string n = env.m_name.ToLowerInvariant();
      // The order sets precedence. An ash storm counts as Ash and a thunder rain counts as Storm,
      // because earlier tests win.
      if (n.Contains("ash") || n.Contains("cinder")) return Kind.Ash;
      if (n.Contains("storm") || n.Contains("thunder")) return Kind.Storm;
      if (n.Contains("snow") || env.m_isFreezing) return Kind.Snow;
      if (n.Contains("rain") || env.m_isWet) return Kind.Rain;
      if (n.Contains("mist") || n.Contains("fog")) return Kind.Mist;
      if (n.Contains("dark") || env.m_alwaysDark) return Kind.Gloom;
      return Kind.Clear;
    }

    // Rounded to the minute, so no false exactness.
    internal static string Duration(double seconds)
    {
      if (seconds < 60) return "under a minute";
      // The seconds are rounded to whole minutes. For example, 5460 s gives 91 min, shown as "1 h
      // 31 min", and 7190 s rounds to 120, shown as "2 h".
      int mins = Mathf.RoundToInt((float)(seconds / 60));
      if (mins < 60) return mins + " min";
      return mins % 60 == 0 ? (mins / 60) + " h" : (mins / 60) + " h " + (mins % 60) + " min";
    }

    private static string WindWord(float intensity)
    {
      if (intensity < 0.2f) return "calm";
      if (intensity < 0.4f) return "light";
      if (intensity < 0.6f) return "fresh";
      if (intensity < 0.8f) return "strong";
      return "gale";
    }

    // Where it's COMING from, which is what a ship wants
    private static string Compass(float bearing)
    {
      // The modulo folds bearings from 337.5° up to 360° back to north. For example, 350/45 rounds
      // to 8, which becomes index 0.
      return Points[Mathf.RoundToInt(bearing / 45f) % Points.Length];
    }
  }

  // The forecast, shown on ShowKey rather than by hovering, in a copy of the game's topic/text tooltip.
  internal class ForecastTooltip : MonoBehaviour
  {
    private const float RefreshInterval = 0.5f;
    private readonly Vector3[] _corners = new Vector3[4];

    private GameObject            _tooltip;   // the copy we create, with a CanvasGroup on it
    private RectTransform         _panel;
    private TMP_Text              _topic;
    private TMP_Text              _text;
    private CanvasGroup           _group;

    private float                 _shownAt;            // when the current open began - what it fades in from
    private float                 _fadeOutStart = -1f; // when the fade-out begins; -1 before the first open
    private float                 _fadeOutLength;
    private float                 _nextRefresh;

    private void LateUpdate()
    {
      bool available = CanShow();

      // The key only counts while the almanac may be shown
      if (available && ShowKeyDown())
      {
        // A press during the fade-out reopens the panel instead of closing it, so it comes back
        // from its current alpha.
        if (IsOpen() && !IsFading()) Close();   // a press while it's fully up closes it early
        else                         Open();    // otherwise it opens, also mid fade-out
      }

      // When the almanac can't be shown, for example because a menu opened, it is hidden but its
      // timers keep running, so it may reappear once the menu closes.
      if (!available || !IsOpen())
      {
        Hide();
        return;
      }

      // A failed creation is retried every frame while open, since the inventory UI may not exist
      // yet.
      if (_tooltip == null && !CreateTooltip()) return;

      if (Time.time >= _nextRefresh)
      {
        _nextRefresh = Time.time + RefreshInterval;
        ForecastResult f = Forecast.Compute();
        // A null forecast hides the panel, but it stays logically open and is tried again next
        // frame, so nothing shows in between.
        if (f == null) { Hide(); _nextRefresh = 0f; return; }

        _topic.text = ForecastText.Title(f);
        _text.text  = ForecastText.Body(f);
        // The layout is rebuilt before Place reads the corners, so the centring uses the new size.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);   // the text panel sizes itself off the text inside it
      }

      if (!_tooltip.activeSelf)
      {
        _tooltip.SetActive(true);
        // Placing it last among its siblings draws it above the rest of that canvas.
        _tooltip.transform.SetAsLastSibling();
      }

      _group.alpha = Alpha();
      Place();
    }

    private void OnDestroy()
    {
      if (_tooltip != null) Destroy(_tooltip);
    }

    // Open means visible at all, the fade-out included; fading means the fade-out has begun.
    private bool IsOpen() => Time.time < _fadeOutStart + _fadeOutLength;
    private bool IsFading() => Time.time >= _fadeOutStart;

    // A re-open carries the current alpha over and runs from there, so it won't pop to full opacity.
    private void Open()
    {
      float current = IsOpen() ? Alpha() : 0f;
      // Setting _shownAt back in time lets the fade-in resume at the current alpha. For example,
      // at alpha 0.5 with a 0.3 s fade-in, it starts 0.15 s in.
      _shownAt      = Time.time - current * Plugin.FadeInSeconds.Value;
      _fadeOutStart = Time.time + Plugin.ShowSeconds.Value;
      _fadeOutLength = Plugin.FadeOutSeconds.Value;
      // Zero is always behind Time.time, so the next LateUpdate rebuilds the text at once.
      _nextRefresh = 0f;
    }

    // An early close makes the almanac fade out in the fade-in's own length, instead of at the pace a natural fade-out gets.
    private void Close()
    {
      _fadeOutStart  = Time.time;
      _fadeOutLength = Plugin.FadeInSeconds.Value;
    }

    // Fade in, hold, fade out - both ends as configured.
    private float Alpha()
    {
      float fadeIn = Plugin.FadeInSeconds.Value;
      float rise = fadeIn > 0 ? Mathf.Clamp01((Time.time - _shownAt) / fadeIn) : 1f;

      float fall = _fadeOutLength > 0
        ? Mathf.Clamp01((Time.time - _fadeOutStart) / _fadeOutLength)
        : IsFading() ? 1f : 0f;

      // The two curves multiply, so a re-open during the fade-out doesn't jump. The rise restarts
      // from the carried alpha while the fall resets to 0.
      return rise * (1f - fall);
    }

    private static bool CanShow()
    {
      // Only for a living player, with the HUD up and no menu, map, text input, console or chat in front.
      Player p = Player.m_localPlayer;
      if (p == null || p.IsDead() || !HudVisible()) return false;
      return !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
          && !TextInput.IsVisible()   && !global::Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus());
    }

    private static bool HudVisible() => Hud.instance != null && !Hud.IsUserHidden() && Hud.instance.IsVisible();

    // The main key has to be going down right now, with every modifier held
    private static bool ShowKeyDown()
    {
      KeyboardShortcut sc = Plugin.ShowKey.Value;
      if (sc.MainKey == KeyCode.None || !ZInput.GetKeyDown(sc.MainKey, false)) return false;
      foreach (KeyCode mod in sc.Modifiers)
        if (!ZInput.GetKey(mod, false)) return false;
      return true;
    }

    // The configured point (0 = left/bottom edge, 1 = right/top) maps to screen pixels, which Unity's Y axis measures from the bottom up.
    private void Place()
    {
      var want = new Vector2(Plugin.PositionX.Value * Screen.width, Plugin.PositionY.Value * Screen.height);

      // Put it there, then shift it so the panel's centre lands on that point
      _tooltip.transform.position = want;
      // The corners are taken after the first move, so the offset from the panel's centre to the
      // wanted point is measured where the panel actually sits.
      _panel.GetWorldCorners(_corners);
      Vector2 centre = (_corners[0] + _corners[2]) / 2f;
      _tooltip.transform.position += (Vector3)(want - centre);

      // If it goes off-screen, nudge it so it stays inside
      Utils.ClampUIToScreen(_panel);
    }

    // Copies the game's own tooltip prefab, so the almanac looks like the rest of the UI.
    private bool CreateTooltip()
    {
      var prefab = FindTooltipPrefab();
      if (prefab == null) return false;

      // Goes under the inventory's root canvas
      Canvas root = InventoryGui.instance.GetComponentInParent<Canvas>()?.rootCanvas;
      if (root == null) return false;

      _tooltip = Instantiate(prefab, root.transform);
      _tooltip.name = "OdinsAlmanac";

      _panel = _tooltip.transform.GetChild(0) as RectTransform;
      _topic = Utils.FindChild(_tooltip.transform, "Topic")?.GetComponent<TMP_Text>();
      _text  = Utils.FindChild(_tooltip.transform, "Text")?.GetComponent<TMP_Text>();
      // Without any one of these parts, the copy is useless, so it is destroyed and creation is
      // tried again later.
      if (_panel == null || _topic == null || _text == null) { Destroy(_tooltip); _tooltip = null; return false; }

      // Never catch clicks meant for the game's UI
      foreach (Graphic g in _tooltip.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;

      _group = _tooltip.GetComponent<CanvasGroup>();              // the prefab may already have one
      if (_group == null) _group = _tooltip.AddComponent<CanvasGroup>();
      _group.interactable = false;
      // Also setting blocksRaycasts on the group covers any Graphic added later.
      _group.blocksRaycasts = false;
      _group.alpha = 0f;                                          // starts invisible; Alpha() takes over from here
      return true;
    }

    // The tooltip prefab the inventory grid's elements use.
    private static GameObject FindTooltipPrefab()
    {
      InventoryGui gui = InventoryGui.instance;
      if (gui == null) return null;

      // The player grid's element prefab is checked first, so the usual inventory tooltip is used
      // when it exists.
      UITooltip t = gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null
        ? gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true)
        : null;
      if (t != null && t.m_tooltipPrefab != null) return t.m_tooltipPrefab;

      // Failing that, the prefab of any tooltip in the inventory UI.
      foreach (UITooltip any in gui.GetComponentsInChildren<UITooltip>(true))
        if (any.m_tooltipPrefab != null) return any.m_tooltipPrefab;

      return null;
    }

    private void Hide()
    {
      if (_tooltip != null && _tooltip.activeSelf) _tooltip.SetActive(false);
    }
  }

  // Houses the configs and attaches the tooltip.
  [BepInPlugin(Guid, Name, Version)]
  public class Plugin : BaseUnityPlugin
  {
    public const string Guid    = "talvira.valheim.odinsalmanac";
    public const string Name    = "Odin's Almanac";
    public const string Version = "0.1.4";

    internal static ManualLogSource Log;

    internal static ConfigEntry<KeyboardShortcut> ShowKey;
    internal static ConfigEntry<float> ShowSeconds;
    internal static ConfigEntry<float> FadeInSeconds;
    internal static ConfigEntry<float> FadeOutSeconds;
    internal static ConfigEntry<float> PositionX;
    internal static ConfigEntry<float> PositionY;
    internal static ConfigEntry<int>   ForecastCount;
    internal static ConfigEntry<bool>  ShowWind;
    internal static ConfigEntry<bool>  ShowFlavor;

    private ForecastTooltip _tooltip;

    private void Awake()
    {
      Log = Logger;

      ShowKey = Config.Bind("Display", "ShowKey", new KeyboardShortcut(KeyCode.K),
        "Key that opens the almanac. Press again to close it early, or while it's fading to bring it back.");

      ShowSeconds = Config.Bind("Display", "ShowSeconds", 15f, new ConfigDescription(
        "How long the forecast stays fully visible after pressing ShowKey, before it starts to fade.",
        new AcceptableValueRange<float>(2f, 60f)));

      FadeInSeconds = Config.Bind("Display", "FadeInSeconds", 0.3f, new ConfigDescription(
        "How long the forecast takes to fade in. Also used when closing it with ShowKey. 0 = instant.",
        new AcceptableValueRange<float>(0f, 2f)));

      FadeOutSeconds = Config.Bind("Display", "FadeOutSeconds", 5f, new ConfigDescription(
        "How long the forecast takes to fade away once ShowSeconds is up. 0 = vanish at once.",
        new AcceptableValueRange<float>(0f, 30f)));

      // The panel's centre is placed on this point.
      PositionX = Config.Bind("Display", "PositionX", 0.5f,
        new ConfigDescription("Horizontal position of the forecast, 0 = left edge, 1 = right edge.",
          new AcceptableValueRange<float>(0f, 1f)));
      PositionY = Config.Bind("Display", "PositionY", 0.72f,
        new ConfigDescription("Vertical position of the forecast, 0 = bottom, 1 = top.",
          new AcceptableValueRange<float>(0f, 1f)));

      ForecastCount = Config.Bind("General", "ForecastCount", 2,
        new ConfigDescription("How many upcoming weather changes to show.", new AcceptableValueRange<int>(1, 3)));
      ShowWind   = Config.Bind("General", "ShowWind", true, "Show wind strength and direction for each kind of weather.");
      ShowFlavor = Config.Bind("General", "ShowFlavor", true, "Show Odin's one-line remark about what's coming.");

      // When Init fails, the component is never added, so the key does nothing this session.
      if (!Forecast.Init()) return;   // closed for this session, and the reason's in the log

      _tooltip = gameObject.AddComponent<ForecastTooltip>();
      Logger.LogInfo(Name + " " + Version + " loaded. Odin has licked a finger and held it up.");
    }

    private void OnDestroy()
    {
      if (_tooltip != null) Destroy(_tooltip);
    }
  }

  internal static class BuildInfo
  {
    public const string Version = Plugin.Version;
  }
}
