// Stand-in for the game's session, profile, map, messages, menus, input and localization (assembly_valheim.dll); not the real game.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_foodRate = 1f;
    public GameObject m_playerPrefab;
    public float m_worldLevelGearBaseDamage = 10f;
    public float m_worldLevelGearBaseAC = 2f;
    public PlayerProfile m_playerProfile = new("player", FileHelpers.FileSource.Local);

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public FileHelpers.FileSource m_fileSource;
    public string m_filename;
    public long m_playerID = 1L;
    public string m_playerName = "Player";
    public byte[] m_playerData;
    public byte[] m_mapData;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "player";
        m_fileSource = fileSource;
    }

    public string GetFilename() => m_filename;
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
    public void SetMapData(byte[] data) => m_mapData = data;

    private string GetPath() => Path.Combine(Application.persistentDataPath, "characters_local", m_filename + ".fch");

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.GetInventory().Save(pkg);
        pkg.Write(player.m_customData.Count);
        foreach (var pair in player.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_playerData = pkg.GetArray();
    }

    /// <summary>
    /// Writes only the ID, the name and the two data blobs, with no version number. The game's
    /// character file holds far more.
    /// </summary>
    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_playerData ?? new byte[0]);
        pkg.Write(m_mapData ?? new byte[0]);
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllBytes(GetPath(), pkg.GetArray());
        return true;
    }

    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
        m_playerID = pkg.ReadLong();
        m_playerName = pkg.ReadString();
        m_playerData = pkg.ReadByteArray();
        m_mapData = pkg.ReadByteArray();
        return true;
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public int m_textureSize = 256;
    public MapMode m_mode = MapMode.Small;
    public BitArray m_explored;
    public BitArray m_exploredOthers;

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    // The two bit loops keep the exact shape that the plug-in's serializer transpiler matches.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData()
    {
        // Only the two explored bit sets follow the header. The game's map data also stores the
        // player's map pins.
        ZPackage zPackage = new ZPackage();
        zPackage.Write(8);
        zPackage.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) zPackage.Write(m_explored[i]);
        for (int j = 0; j < m_explored.Length; j++) zPackage.Write(m_exploredOthers[j]);
        return zPackage.GetArray();
    }

    public void SaveMapData() => Game.instance.GetPlayerProfile().SetMapData(GetMapData());
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public Queue<MsgData> m_msgQeue = new();
    private float m_msgQueueTimer;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (type == MessageType.TopLeft) m_msgQeue.Enqueue(new MsgData { m_icon = icon, m_text = text, m_amount = amount });
        else if (m_messageCenterText) m_messageCenterText.text = text;
    }

    private void Update()
    {
        if ((m_msgQueueTimer -= Time.deltaTime) > 0f || m_msgQeue.Count == 0) return;
        var msg = m_msgQeue.Dequeue();
        if (m_messageText) m_messageText.text = msg.m_amount > 1 ? msg.m_text + " x" + msg.m_amount : msg.m_text;
        m_msgQueueTimer = 4f;
    }
}

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();
    public string m_language = "English";
    public Dictionary<string, string> m_translations = new();

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_root && instance.m_root.activeInHierarchy;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_rootPanel && instance.m_rootPanel.activeSelf;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_pieceSelectionWindow;
    public bool m_radialOpen;

    private void Awake() => instance = this;

    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionWindow && instance.m_pieceSelectionWindow.activeSelf;

    public static bool InRadial() => instance && instance.m_radialOpen;
}

public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;
    public GameObject m_panel;

    public static TextInput instance => m_instance;

    private void Awake() => m_instance = this;
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    public GameObject m_popup;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_popup && instance.m_popup.activeInHierarchy;
}

public static class ZInput
{
    public static Dictionary<string, KeyCode> m_buttons = new();
    private static readonly Dictionary<string, int> s_resetFrame = new();

    public static Vector3 pointerPosition => Input.mousePosition;
    /// <summary>
    /// These are fixed values: the mouse is always active and the gamepad and touch never are. The
    /// game's ZInput follows whichever input device is in use.
    /// </summary>
    public static bool IsMouseActive() => true;
    public static bool IsGamepadActive() => false;
    public static bool IsExclusiveGamepadActive() => false;
    public static bool IsTouchActive() => false;

    public static bool GetButtonDown(string name) =>
        !(s_resetFrame.TryGetValue(name, out var frame) && frame == Time.frameCount) && m_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);

    public static void ResetButtonStatus(string name) => s_resetFrame[name] = Time.frameCount;
}
