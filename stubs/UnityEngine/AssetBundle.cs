// Stand-in for the Unity engine's asset bundles (UnityEngine.dll); not the real engine. A loaded bundle holds no assets.
namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null || binary.Length == 0 ? null : new AssetBundle();
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
