// The start: does the loader's and the game's part around the plug-in (a listen-server world with a
// local player, the plug-in loaded as BepInEx loads it, frames, the console). Not the real game.
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace Weldero.Host;

public static class HostWorld
{
    public const float FrameTime = 1f / 60f;
    public static GameObject Root { get; private set; }
    public static Plugin Plugin { get; private set; }
    public static Player LocalPlayer => Player.m_localPlayer;
    public static Console Console { get; private set; }

    /// <summary>Sets the loader's paths under the data folder, starts the world and loads the plug-in.</summary>
    public static Plugin Start(string dataFolder)
    {
        Paths.SetGameRoot(dataFolder);
        StartWorld();
        return LoadPlugin();
    }

    public static void StartWorld()
    {
        ZNet.m_isServer = true;
        ZNet.m_isDedicated = false;
        Root = new GameObject("_GameMain");
        Root.AddComponent<ZNet>();
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        var scene = Root.AddComponent<ZNetScene>();
        var db = Root.AddComponent<ObjectDB>();
        HostContent.Fill(db, scene, prefabs.transform);
        var events = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        events.transform.SetParent(Root.transform, false);
        Console = new GameObject("Console").AddComponent<Console>();
        var hud = new GameObject("MessageHud").AddComponent<MessageHud>();
        hud.m_messageText = new GameObject("TopLeftText").AddComponent<TMPro.TextMeshProUGUI>();
        hud.m_messageCenterText = new GameObject("CenterText").AddComponent<TMPro.TextMeshProUGUI>();
        // The in-game GUI canvas: the HUD with its hotbar and the (closed) inventory window.
        var gui = new GameObject("IngameGui", typeof(RectTransform), typeof(Canvas));
        new GameObject("Hud", typeof(RectTransform), typeof(Hud)).transform.SetParent(gui.transform, false);
        new GameObject("HotKeyBar", typeof(RectTransform), typeof(HotkeyBar)).transform.SetParent(Hud.instance.transform, false);
        new GameObject("Inventory_screen", typeof(RectTransform), typeof(InventoryGui)).transform.SetParent(gui.transform, false);
        // The game's camera, tagged as the main camera and steered by GameCamera.
        new GameObject("Main Camera", typeof(Camera), typeof(GameCamera)) { tag = "MainCamera" }.transform.position = new Vector3(0, 2, -4);
        var player = new GameObject("Player", typeof(Rigidbody), typeof(ZNetView), typeof(VisEquipment)).AddComponent<Player>();
        player.SetLocalPlayer();
        player.m_name = "Host";
        foreach (var (name, amount) in HostContent.StartingItems) player.GetInventory().AddItem(name, amount, 1, 0, 0L, "", new Vector2i(-1, -1));
    }

    /// <summary>Loads the plug-in as the loader does: a plug-in list entry, then a GameObject with Plugin added (Awake runs).</summary>
    public static Plugin LoadPlugin()
    {
        var attribute = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
        Chainloader.PluginInfos[attribute.GUID] = new PluginInfo { Metadata = attribute, Location = typeof(Plugin).Assembly.Location };
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<Plugin>();
        return Plugin;
    }

    public static void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++) StandInLoop.RunFrame(FrameTime);
    }

    /// <summary>Hands a typed line to the game's console and returns what it wrote.</summary>
    public static List<string> Command(string line)
    {
        var before = Console.m_chatBuffer.Count;
        Console.TryRunCommand(line);
        Frames();
        return Console.m_chatBuffer.Skip(Math.Min(before, Console.m_chatBuffer.Count)).ToList();
    }

    public static void Stop()
    {
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        Frames();
    }
}
