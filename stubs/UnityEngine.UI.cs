// Stand-in for Unity UI (UnityEngine.UI), which can't be had here: a graphic that may catch clicks,
// and a layout pass that sizes a panel to its text. Written for this project, not Unity's code.
using System;
using System.Text.RegularExpressions;
using TMPro;

namespace UnityEngine.UI
{
  public class Graphic : MonoBehaviour
  {
    public bool raycastTarget { get; set; } = true;
  }

  public static class LayoutRebuilder
  {
    private const float CharWidth = 8f, LineHeight = 18f, Padding = 16f;

    // The panel takes the size of the text in it, rich-text tags left out, one text under another.
    public static void ForceRebuildLayoutImmediate(RectTransform rect)
    {
      float width = 0f, height = 0f;
      foreach (TMP_Text t in rect.GetComponentsInChildren<TMP_Text>(false))
      {
        string[] lines = Regex.Replace(t.text, "<[^>]*>", "").Split('\n');
        foreach (string line in lines) width = Math.Max(width, line.Length * CharWidth);
        height += lines.Length * LineHeight;
      }
      rect.sizeDelta = new Vector2(width + Padding, height + Padding);
    }
  }
}
