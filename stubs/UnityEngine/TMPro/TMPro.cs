// Stand-in for TextMeshPro (Unity.TextMeshPro.dll); not the real library.
namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public class TextMeshProUGUI : TMP_Text { }
}
