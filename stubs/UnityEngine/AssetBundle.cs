// Stand-in for the Unity engine's asset bundles (UnityEngine.dll); not the real engine. A loaded bundle holds the shaders asked for by asset path (as Shader.Find holds every shader) and no other assets.
namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null || binary.Length == 0 ? null : new AssetBundle();
        public T LoadAsset<T>(string name) where T : Object => typeof(T) == typeof(Shader) && !string.IsNullOrEmpty(name) ? (T)(Object)Shader.Find(System.IO.Path.GetFileNameWithoutExtension(name)) : null;
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
