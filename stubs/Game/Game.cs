// Stand-in for the game's own classes that the plug-in uses: the player and its network view and
// data object, the profile and platform user, the console, the menu, input, the world and the
// minimap with its player pins. Plain versions that hold what the plug-in reads; the host example
// creates and drives them as the game would.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public readonly struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
}

/// <summary>A networked object's data; here only the local player's, kept in this process.</summary>
public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public ZDOID m_uid;

    public string GetString(string name, string defaultValue = "") =>
        m_strings.TryGetValue(name, out string value) ? value : defaultValue;

    public bool GetBool(string name, bool defaultValue = false) =>
        m_bools.TryGetValue(name, out bool value) ? value : defaultValue;

    public void Set(string name, string value) => m_strings[name] = value;

    public void Set(string name, bool value) => m_bools[name] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextId) };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance?.CreateNewZDO();
    }

    public bool IsValid() => m_zdo != null;

    /// <summary>Objects made in this process are owned by it.</summary>
    public bool IsOwner() => m_zdo != null && m_zdo.m_uid.UserID == ZNet.GetUID();

    public ZDO GetZDO() => m_zdo;
}

public class Character : MonoBehaviour
{
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private string m_name = string.Empty;

    protected override void Awake()
    {
        base.Awake();
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        m_name = profile != null ? profile.GetName() : "Stranger";
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public string GetPlayerName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        // The game places the player in the world here; there is no world to place it in.
    }
}

public class PlayerProfile
{
    private readonly string m_playerName;

    public PlayerProfile(string playerName)
    {
        m_playerName = playerName;
    }

    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>The character the player logged in with; set by the host.</summary>
    public PlayerProfile m_playerProfile;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public struct PlatformUserID
{
    public string m_userID;
}

public class UserInfo
{
    /// <summary>The platform account this process is logged in with; set by the host, null on a dedicated server.</summary>
    public static string LocalUserID;

    public PlatformUserID UserId;

    public static UserInfo GetLocalUser() => new UserInfo { UserId = new PlatformUserID { m_userID = LocalUserID } };
}

public class World
{
    public string m_name = string.Empty;
    public string m_seedName = string.Empty;
    public long m_uid;
}

/// <summary>A text console; what it is given to show goes to standard output.</summary>
public class Terminal : MonoBehaviour
{
    public virtual void AddString(string text)
    {
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public override void AddString(string text)
    {
        System.Console.WriteLine("[Chat] " + text);
    }
}

/// <summary>The game's menu, on the game's own GUI canvas.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}

public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> Pressed = new Dictionary<KeyCode, int>();

    /// <summary>The host presses a key between frames; it reads as down during the next frame.</summary>
    public static void PressKey(KeyCode key) => Pressed[key] = Time.frameCount + 1;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) =>
        Pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
}

/// <summary>
/// The minimap: a small map and a large one, the local player's marker on each, the host's public
/// position toggle, and a pin on the large map for every other player in the player list.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Player
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public Sprite m_icon;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;

    public MapMode m_mode;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public Toggle m_publicPosition;
    public List<SpriteData> m_icons = new List<SpriteData>();

    private readonly List<PinData> m_playerPins = new List<PinData>();
    /// <summary>The other players the pins were built from, at the same index as m_playerPins.</summary>
    private readonly List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    private bool m_pinUpdateRequired;

    private void Awake()
    {
        instance = this;
        Sprite playerSprite = PlayerPinPlaceholder();
        m_icons.Add(new SpriteData { m_name = PinType.Player, m_icon = playerSprite });

        m_smallRoot = Rect("small", transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-140f, -140f), new Vector2(256f, 256f)).gameObject;
        m_smallRoot.AddComponent<RawImage>();
        m_smallMarker = Marker(m_smallRoot.transform);

        m_largeRoot = Rect("large", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
        RectTransform map = Rect("map", m_largeRoot.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-400f, -200f));
        m_mapImageLarge = map.gameObject.AddComponent<RawImage>();
        m_largeMarker = Marker(map);

        RectTransform publicPosition = Rect("PublicPosition", m_largeRoot.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(60f, -60f), new Vector2(40f, 40f));
        m_publicPosition = publicPosition.gameObject.AddComponent<Toggle>();
        Image checkmark = Rect("Checkmark", publicPosition, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
        checkmark.sprite = playerSprite;
        m_publicPosition.graphic = checkmark;
        m_largeRoot.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetMapMode(MapMode.Small);
    }

    private void Update()
    {
        // The pins are rebuilt when asked for and a few times a second.
        if (m_pinUpdateRequired || Time.frameCount % 10 == 0)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        m_tempPlayerInfo.Clear();
        if (ZNet.instance != null)
            m_tempPlayerInfo.AddRange(ZNet.instance.GetPlayerList().Where(p => p.m_characterID.UserID != ZNet.GetUID()));

        Sprite icon = m_icons.First(i => i.m_name == PinType.Player).m_icon;
        while (m_playerPins.Count > m_tempPlayerInfo.Count)
        {
            Destroy(m_playerPins[m_playerPins.Count - 1].m_iconElement.gameObject);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        while (m_playerPins.Count < m_tempPlayerInfo.Count)
        {
            RectTransform pin = Rect("PlayerPin", m_mapImageLarge.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(40f * m_playerPins.Count, 60f), new Vector2(32f, 32f));
            Image image = pin.gameObject.AddComponent<Image>();
            image.sprite = icon;
            TMP_Text label = Rect("Name", pin, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, -12f),
                new Vector2(120f, 20f)).gameObject.AddComponent<TMP_Text>();
            m_playerPins.Add(new PinData
            {
                m_icon = icon,
                m_iconElement = image,
                m_NamePinData = new PinNameData { PinNameText = label }
            });
        }
        for (int i = 0; i < m_playerPins.Count; i++)
        {
            m_playerPins[i].m_name = m_tempPlayerInfo[i].m_name;
            m_playerPins[i].m_iconElement.gameObject.name = "PlayerPin " + m_tempPlayerInfo[i].m_name;
            m_playerPins[i].m_NamePinData.PinNameText.text = m_tempPlayerInfo[i].m_name;
        }
    }

    private static RectTransform Marker(Transform parent)
    {
        RectTransform marker = Rect("player_marker", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32f, 32f));
        marker.gameObject.AddComponent<Image>().color = Color.yellow;
        return marker;
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    /// <summary>
    /// Placeholder for the game's player pin art: a red figure with a grey sword and shield, a dark
    /// outline around them and a transparent background.
    /// </summary>
    private static Sprite PlayerPinPlaceholder()
    {
        const int size = 32;
        Color32 red = new Color32(255, 0, 0, 255);
        Color32 grey = new Color32(170, 170, 170, 255);
        Color32 outline = new Color32(25, 20, 15, 255);
        Color32[] pixels = new Color32[size * size];
        bool Figure(int x, int y) => x >= 12 && x <= 19 && y >= 5 && y <= 24;
        bool Kit(int x, int y) => (x >= 7 && x <= 8 && y >= 8 && y <= 27) || (x >= 21 && x <= 26 && y >= 10 && y <= 18);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (Figure(x, y))
                    pixels[y * size + x] = red;
                else if (Kit(x, y))
                    pixels[y * size + x] = grey;
                else if (Enumerable.Range(-1, 3).Any(dx => Enumerable.Range(-1, 3).Any(dy => Figure(x + dx, y + dy) || Kit(x + dx, y + dy))))
                    pixels[y * size + x] = outline;
            }
        }
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "mapicon_player" };
        texture.SetPixels32(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        sprite.name = "mapicon_player";
        return sprite;
    }
}
