// Stand-in for the Unity engine (UnityEngine), which can't be had here: objects with components in a
// hierarchy, the frame clock, the screen, maths and a seeded random generator. Only what the plug-in
// calls, plus Time.Frame for the host to run a frame. Written for this project, not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public enum KeyCode
  {
    None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
  }

  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
  }

  public struct Vector3
  {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
  }

  public static class Mathf
  {
    public const float Rad2Deg = 57.29578f;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    // Wraps t into 0 to length, negative values included.
    public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    // A half goes to the even number.
    public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
  }

  // A splitmix64 generator: its whole state is one number, so it can be saved and put back.
  public static class Random
  {
    public struct State { internal ulong Seed; }

    private static ulong _seed;

    public static State state { get => new State { Seed = _seed }; set => _seed = value.Seed; }

    public static void InitState(int seed) => _seed = (uint)seed;

    // 0 to 1, both ends included.
    public static float value
    {
      get
      {
        ulong z = _seed += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return ((z ^ (z >> 31)) >> 40) / 16777215f;
      }
    }

    public static float Range(float min, float max) => min + (max - min) * value;
  }

  public static class Time
  {
    public static float time { get; private set; }
    public static int frameCount { get; private set; }

    // The host's frame: the clock moves on, then every live behaviour on an active object gets its LateUpdate.
    public static void Frame(float seconds)
    {
      time += seconds;
      frameCount++;
      foreach (MonoBehaviour b in MonoBehaviour.Live.ToArray())
        if (b.gameObject.activeInHierarchy) b.Call("LateUpdate");
    }

    internal static void Reset()
    {
      time = 0f;
      frameCount = 0;
      MonoBehaviour.Live.Clear();
    }
  }

  public static class Screen
  {
    public static int width => 1920;
    public static int height => 1080;
  }

  public class Object
  {
    public virtual string name { get; set; }

    // At once, where Unity waits for the end of the frame.
    public static void Destroy(Object obj) => obj?.Destroyed();

    // A copy of the object with its components and children, placed under parent at its own local position.
    public static GameObject Instantiate(GameObject original, Transform parent) => original.Copy(parent);

    internal virtual void Destroyed() { }
  }

  public sealed class GameObject : Object
  {
    private readonly List<Component> _components = new List<Component>();

    public GameObject(string name, params Type[] components)
    {
      this.name = name;
      Attach(new Transform());
      foreach (Type type in components) AddComponent(type);
    }

    public Transform transform { get; private set; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
      var c = (Component)Activator.CreateInstance(type, true);
      Attach(c);
      (c as MonoBehaviour)?.Call("Awake");
      return c;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
      var found = new List<T>();
      Collect(found, includeInactive);
      return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
      if (!includeInactive && !activeInHierarchy) return;
      found.AddRange(_components.OfType<T>());
      for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(found, includeInactive);
    }

    // A Transform given as a component takes the place of the one every object starts with.
    private void Attach(Component c)
    {
      c.gameObject = this;
      if (c is Transform t) { _components.Remove(transform); transform = t; }
      _components.Add(c);
      if (c is MonoBehaviour b) MonoBehaviour.Live.Add(b);
    }

    internal GameObject Copy(Transform parent)
    {
      var copy = new GameObject(name) { activeSelf = activeSelf };
      foreach (Component c in _components) copy.Attach(c.Clone());
      copy.transform.parent = parent;
      for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Copy(copy.transform);
      return copy;
    }

    internal void Remove(Component c) => _components.Remove(c);

    internal override void Destroyed()
    {
      while (transform.childCount > 0) transform.GetChild(0).gameObject.Destroyed();
      foreach (Component c in _components.ToArray()) c.Destroyed();
      transform.parent = null;
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    // This object's first, then each parent's in turn.
    public T GetComponentInParent<T>()
    {
      for (Transform t = transform; t != null; t = t.parent)
      {
        T c = t.GetComponent<T>();
        if (c != null) return c;
      }
      return default(T);
    }

    internal virtual Component Clone() => (Component)MemberwiseClone();

    internal override void Destroyed() => gameObject.Remove(this);
  }

  public class MonoBehaviour : Component
  {
    internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

    // Awake, LateUpdate and OnDestroy are found by name, whatever their access, as Unity finds them.
    internal void Call(string message) =>
      GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

    internal override void Destroyed()
    {
      Live.Remove(this);
      Call("OnDestroy");
      base.Destroyed();
    }
  }

  public class Transform : Component
  {
    private Transform _parent;
    private List<Transform> _children = new List<Transform>();

    public Vector3 localPosition { get; set; }

    // A new parent keeps the local position.
    public Transform parent
    {
      get => _parent;
      set
      {
        _parent?._children.Remove(this);
        _parent = value;
        _parent?._children.Add(this);
      }
    }

    // No rotation or scale: the world position is the parents' positions added up.
    public Vector3 position
    {
      get => _parent == null ? localPosition : _parent.position + localPosition;
      set => localPosition = _parent == null ? value : value - _parent.position;
    }

    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public void SetAsLastSibling() => parent = _parent;

    internal override Component Clone()
    {
      var t = (Transform)base.Clone();
      t._parent = null;
      t._children = new List<Transform>();
      return t;
    }
  }

  public class RectTransform : Transform
  {
    public Vector2 sizeDelta { get; set; }

    // Bottom-left, top-left, top-right, bottom-right, around the position (the pivot is the centre).
    public void GetWorldCorners(Vector3[] corners)
    {
      Vector3 p = position;
      float w = sizeDelta.x / 2f, h = sizeDelta.y / 2f;
      corners[0] = new Vector3(p.x - w, p.y - h, p.z);
      corners[1] = new Vector3(p.x - w, p.y + h, p.z);
      corners[2] = new Vector3(p.x + w, p.y + h, p.z);
      corners[3] = new Vector3(p.x + w, p.y - h, p.z);
    }
  }

  public class Canvas : Component
  {
    // The top-most canvas above this one, or this one.
    public Canvas rootCanvas
    {
      get
      {
        Canvas root = this;
        for (Transform t = transform.parent; t != null; t = t.parent) root = t.GetComponent<Canvas>() ?? root;
        return root;
      }
    }
  }

  public class CanvasGroup : Component
  {
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
  }

  public class Camera : Component
  {
    public static Camera main { get; set; }
  }
}
