// Loads the stand-in mods of this project the way the BepInEx loader would; not part of any real mod.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Weldero.StandIn.Mods;

public static class ModRegistry
{
    public static BaseUnityPlugin Register(string guid)
    {
        if (Chainloader.PluginInfos.TryGetValue(guid, out var known) && known.Instance) return known.Instance;
        var type = typeof(ModRegistry).Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>()?.GUID == guid)
            ?? throw new ArgumentException("No stand-in mod with GUID " + guid, nameof(guid));
        // As the loader does: the entry is listed first, then the plug-in object is built and picks it up.
        Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location };
        var host = new GameObject(type.FullName);
        UnityEngine.Object.DontDestroyOnLoad(host);
        return (BaseUnityPlugin)host.AddComponent(type);
    }

    public static void Unregister(string guid)
    {
        if (Chainloader.PluginInfos.Remove(guid, out var info) && info.Instance) UnityEngine.Object.Destroy(info.Instance.gameObject);
    }
}
