// Stand-in for the engine's UI library (UnityEngine.UI.dll); not the real engine.
namespace UnityEngine.UI
{
    public abstract class Graphic : UnityEngine.MonoBehaviour { }
    public abstract class MaskableGraphic : Graphic { }
}
