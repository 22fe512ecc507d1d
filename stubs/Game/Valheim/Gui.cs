// Stands in for Valheim's screen: the inventory window with its crafting panel, the HUD and its hotkey
// bar, the message HUD, the Escape menu, the map's pins, chat, the camera, the start menu and its
// favourite servers, the popup stack, localization and the windows only asked whether they are open.
// No drawing: each window keeps its state and its objects, the host prints what is shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    /// <summary>Shown while the window is open.</summary>
    public RectTransform m_inventoryRoot;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 32f;
    public Scrollbar m_recipeListScroll;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;

    private bool _upgrading;
    private Container _container;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_inventoryRoot.gameObject.activeSelf;
    }

    /// <summary>A chest's own grid is not drawn here, so the container only opens the window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        _container = container;
        m_inventoryRoot.gameObject.SetActive(true);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        _container = null;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    /// <summary>Host hook: the chest the window was opened for, or null.</summary>
    public Container ShownContainer() => _container;

    private void Update()
    {
        if (IsVisible()) UpdateCraftingPanel();
    }

    /// <summary>The chosen tab is the one that cannot be pressed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel()
    {
        m_tabCraft.interactable = _upgrading;
        m_tabUpgrade.interactable = !_upgrading;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed()
    {
        _upgrading = false;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed()
    {
        _upgrading = true;
        UpdateCraftingPanel();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;

    private void Awake()
    {
        instance = this;
    }

    // The crosshair's words: what the player looks at says of itself.
    private void Update()
    {
        GameObject hover = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
        Hoverable thing = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        if (m_hoverName != null) m_hoverName.text = thing != null ? thing.GetHoverText() : "";
    }

    public bool IsVisible()
    {
        return gameObject.activeInHierarchy;
    }
}

/// <summary>The row of item slots; its children are the slots.</summary>
public class HotkeyBar : MonoBehaviour
{
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    // Seconds a message stays up.
    private const float Holds = 4f;

    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;

    private float _topLeftUntil, _centerUntil;
    private readonly List<string> _news = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The newest message replaces the one in its place; no icon is drawn.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (amount > 1) text += " x" + amount;
        _news.Add(type + ": " + text);
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = text;
            _centerUntil = Time.time + Holds;
        }
        else
        {
            m_messageText.text = text;
            _topLeftUntil = Time.time + Holds;
        }
    }

    private void Update()
    {
        if (Time.time > _centerUntil) m_messageCenterText.text = "";
        if (Time.time > _topLeftUntil) m_messageText.text = "";
    }

    /// <summary>For the host: the messages shown since it last asked.</summary>
    public List<string> TakeNews()
    {
        var news = new List<string>(_news);
        _news.Clear();
        return news;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    /// <summary>The menu's panel, shown while the menu is open.</summary>
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_root.activeSelf;
    }

    /// <summary>Escape closes the inventory first, otherwise opens or closes the menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape, false)) return;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        else m_root.SetActive(!m_root.activeSelf);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;

    private List<PinData> m_pins = new List<PinData>();
    private bool _open;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (ZInput.GetButtonDown("Map")) _open = !_open;
    }

    public static bool IsOpen()
    {
        return instance != null && instance._open;
    }

    /// <summary>The pins live as long as the map: no player profile keeps them, so save, checked and the owner go unused.</summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    /// <summary>The line the player types into, when the chat has one.</summary>
    public TMP_InputField m_input;

    private readonly List<string> _news = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_input != null && m_input.isFocused;
    }

    public void AddString(string text)
    {
        _news.Add(text);
    }

    /// <summary>For the host: the lines added since it last asked.</summary>
    public List<string> TakeNews()
    {
        var news = new List<string>(_news);
        _news.Clear();
        return news;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Behind and above the local player, looking the way it faces.</summary>
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Transform body = player.transform;
        transform.rotation = body.rotation;
        transform.position = body.position + Vector3.up * 2f - body.forward * 4f;
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The main menu is up only outside a world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_mainMenu != null) m_mainMenu.SetActive(ZNet.instance == null);
    }
}

/// <summary>The join window; it keeps the favourite servers of its file.</summary>
public class ServerListGui : MonoBehaviour
{
    private LocalServerList m_favoriteServersList;

    private void Awake()
    {
        m_favoriteServersList = new LocalServerList("favorite", GetServerListLocations("favorite"));
    }

    public static FileLocation[] GetServerListLocations(string name)
    {
        string folder = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
        return new[] { new FileLocation(Path.Combine(folder, name + "_servers.txt")) };
    }
}

/// <summary>Where a saved list lives.</summary>
public class FileLocation
{
    public readonly string m_path;

    public FileLocation(string path)
    {
        m_path = path;
    }
}

public enum SaveStatusCode
{
    Succeess,
    Failed,
}

/// <summary>A list of servers kept in a file, one "host:port" a line; it is saved to the first location.</summary>
public class LocalServerList : IDisposable
{
    private readonly FileLocation[] _locations;
    private readonly List<ServerJoinData> _servers = new List<ServerJoinData>();

    public LocalServerList(string displayName, FileLocation[] locations)
    {
        _locations = locations;
        foreach (FileLocation at in locations)
        {
            if (!File.Exists(at.m_path)) continue;
            foreach (string line in File.ReadAllLines(at.m_path))
            {
                int colon = line.LastIndexOf(':');
                ushort port;
                if (colon > 0 && ushort.TryParse(line.Substring(colon + 1), out port))
                    _servers.Add(new ServerJoinData(new ServerJoinDataDedicated(line.Substring(0, colon), port)));
            }
            return;
        }
    }

    public int Count
    {
        get { return _servers.Count; }
    }

    public ServerJoinData this[int index]
    {
        get { return _servers[index]; }
    }

    public void Add(ServerJoinData server)
    {
        _servers.Add(server);
    }

    public SaveStatusCode Save()
    {
        var lines = new List<string>();
        foreach (ServerJoinData server in _servers)
            if (server.m_type == ServerJoinDataType.Dedicated) lines.Add(server.Dedicated.m_host + ":" + server.Dedicated.m_port);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_locations[0].m_path));
            File.WriteAllLines(_locations[0].m_path, lines);
            return SaveStatusCode.Succeess;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return SaveStatusCode.Failed;
        }
    }

    /// <summary>The list keeps no file open.</summary>
    public void Dispose()
    {
    }
}

public delegate void PopupButtonCallback();

/// <summary>A message box on the popup stack; the stand-in keeps only its words.</summary>
public abstract class PopupBase
{
    internal string Words { get; set; }
}

/// <summary>A header and a text with an OK button; no button is drawn, so the callback is not kept.</summary>
public class WarningPopup : PopupBase
{
    public WarningPopup(string header, string text, PopupButtonCallback okButtonPressedCallback, bool localizeText = true)
    {
        Words = localizeText
            ? Localization.instance.Localize(header) + ": " + Localization.instance.Localize(text)
            : header + ": " + text;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup _instance;
    private readonly Stack<PopupBase> _popups = new Stack<PopupBase>();
    private string _news;

    private void Awake()
    {
        _instance = this;
    }

    public static bool IsAvailable()
    {
        return _instance != null;
    }

    public static bool IsVisible()
    {
        return _instance != null && _instance._popups.Count > 0;
    }

    public static void Push(PopupBase popup)
    {
        _instance._popups.Push(popup);
        _instance._news = popup.Words;
    }

    public static void Pop()
    {
        if (IsVisible()) _instance._popups.Pop();
    }

    /// <summary>For the host: the words of a popup pushed since it last asked, or null.</summary>
    public static string TakeNews()
    {
        if (_instance == null) return null;
        string news = _instance._news;
        _instance._news = null;
        return news;
    }
}

/// <summary>The Russian words of the few keys the pages show (the biomes); any other "$key" reads as the key itself.</summary>
public class Localization
{
    private static readonly Regex Token = new Regex(@"\$(\w+)");
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "biome_meadows", "Луга" }, { "biome_blackforest", "Чёрный лес" }, { "biome_mountain", "Горы" }, { "biome_plains", "Равнины" },
        { "biome_ashlands", "Пепельные земли" }, { "biome_deepnorth", "Глубокий север" }, { "biome_ocean", "Океан" },
    };
    private static Localization _instance;

    public static Localization instance
    {
        get { return _instance ?? (_instance = new Localization()); }
    }

    public string Localize(string text)
    {
        return string.IsNullOrEmpty(text) ? text : Token.Replace(text, m => Words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Groups[1].Value);
    }
}

/// <summary>The game's list of word tables (CSV text assets), loaded from Resources.</summary>
public class LocalizationSettings : UnityEngine.Object
{
    public List<TextAsset> Localizations = new List<TextAsset>();
}

/// <summary>The trader's window: open while its object is shown.</summary>
public class StoreGui : MonoBehaviour
{
    private static StoreGui _instance;

    private void Awake()
    {
        _instance = this;
    }

    public static bool IsVisible()
    {
        return _instance != null && _instance.gameObject.activeInHierarchy;
    }
}

/// <summary>The box that asks for a line of text (sign, tag): open while its object is shown.</summary>
public class TextInput : MonoBehaviour
{
    private static TextInput _instance;

    private void Awake()
    {
        _instance = this;
    }

    public static bool IsVisible()
    {
        return _instance != null && _instance.gameObject.activeInHierarchy;
    }
}

/// <summary>The game's F5 console: open while its object is shown.</summary>
public class Console : MonoBehaviour
{
    private static Console _instance;

    private void Awake()
    {
        _instance = this;
    }

    public static bool IsVisible()
    {
        return _instance != null && _instance.gameObject.activeInHierarchy;
    }
}
