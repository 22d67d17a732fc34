// Stand-in for the Unity engine's core object model (UnityEngine.dll); not the real engine.
namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public sealed class GameObject : Object { }
    public class Transform : Component { }
    public sealed class RectTransform : Transform { }
}
