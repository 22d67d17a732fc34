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
    public static CraftingStation Workbench { get; private set; }

    /// <summary>
    /// Sets the loader's paths under the data folder, loads the other mods given (stand-ins, by
    /// GUID; none is the default) as the loader does before this plug-in, which soft-depends on
    /// them, loads the plug-in, and then, as the game does long after, starts the world and spawns
    /// the local player.
    /// </summary>
    public static Plugin Start(string dataFolder, params string[] mods)
    {
        Paths.SetGameRoot(dataFolder);
        // The game's own save folder (character profiles) under the data folder too.
        Application.persistentDataPath = Path.Combine(Paths.GameRootPath, "Valheim");
        foreach (var guid in mods) Weldero.StandIn.Mods.ModRegistry.Register(guid);
        LoadPlugin();
        StartWorld();
        return Plugin;
    }

    public static void StartWorld()
    {
        ZNet.m_isServer = true;
        ZNet.m_isDedicated = false;
        Root = new GameObject("_GameMain");
        Root.AddComponent<ZNet>();
        // The zone system (world keys; the sea a little under the ground) and the ground: one flat
        // meadows terrain tile whose top is at y = 0.
        Root.AddComponent<ZoneSystem>().m_waterLevel = -1f;
        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.SetParent(Root.transform, false);
        ground.AddComponent<Heightmap>().m_width = 256f;
        var box = ground.AddComponent<BoxCollider>(); box.size = new Vector3(256f, 1f, 256f); box.center = new Vector3(0f, -.5f, 0f);
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        // The scene and the item database wake with their content, as their prefab does in the game.
        Root.SetActive(false);
        var scene = Root.AddComponent<ZNetScene>();
        var db = Root.AddComponent<ObjectDB>();
        HostContent.Fill(db, scene, prefabs.transform);
        Root.SetActive(true);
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
        // The floating damage numbers of the game's HUD.
        new GameObject("DamageText", typeof(DamageText)).transform.SetParent(Root.transform, false);
        var player = new GameObject("Player", typeof(Rigidbody), typeof(ZNetView), typeof(VisEquipment), typeof(Skills)).AddComponent<Player>();
        // The player's body, on the character layer as in the game (areas and enemies find it; building rays do not).
        player.gameObject.layer = LayerMask.NameToLayer("character");
        player.gameObject.AddComponent<CapsuleCollider>().center = Vector3.up;
        player.SetLocalPlayer();
        player.m_name = "Host";
        // The character's level-of-detail group, which VisEquipment refills with its renderers.
        var lod = player.GetComponent<VisEquipment>().m_lodGroup = player.gameObject.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(.1f, Array.Empty<Renderer>()) });
        // The eye the placement and aiming rays start from; the look (its pitch) is set as the mouse would.
        player.m_eye = new GameObject("EyePos").transform;
        player.m_eye.SetParent(player.transform, false);
        player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        // The game's default key bindings for the buttons it reads.
        ZInput.m_buttons["Attack"] = KeyCode.Mouse0; ZInput.m_buttons["Remove"] = KeyCode.Mouse2;
        // As the game does on spawn: the profile's player id and name.
        player.SetPlayerID(Utils.GenerateUID(), "Host");
        foreach (var (name, amount) in HostContent.StartingItems) player.GetInventory().AddItem(name, amount, 1, 0, 0L, "", new Vector2i(-1, -1));
        // The session's character profile, a workbench beside the player, and the recipes the character knows.
        // The game's player prefab, which names the characters' ZDOs; the host's player is built as its instance.
        Root.AddComponent<Game>().m_playerPrefab = player.gameObject;
        Workbench = UnityEngine.Object.Instantiate(scene.GetPrefab("piece_workbench"), new Vector3(1, 0, 0), Quaternion.identity).GetComponent<CraftingStation>();
        foreach (var recipe in db.m_recipes) player.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    /// <summary>Loads the plug-in as the loader does: a plug-in list entry, then a GameObject with Plugin added (Awake runs).</summary>
    public static Plugin LoadPlugin()
    {
        // The loader loads every plug-in assembly before any Awake; the plug-in looks the other
        // mods' types up by name across loaded assemblies, so theirs is loaded here even when no
        // other mod is registered.
        _ = typeof(Weldero.StandIn.Mods.ModRegistry).Assembly;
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
