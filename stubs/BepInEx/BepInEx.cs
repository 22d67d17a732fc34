// Stand-in for the BepInEx loader's plug-in API (BepInEx.dll); not the real loader.
namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
}
