// Stand-in for TextMeshPro (TMPro), which can't be had here: a text graphic holding its rich text.
// Written for this project, not TextMeshPro's code.
namespace TMPro
{
  public class TMP_Text : UnityEngine.UI.Graphic
  {
    public string text { get; set; } = "";
  }
}
