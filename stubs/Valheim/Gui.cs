// Stand-in for the game's screens: the map with its pins, the message HUD, chat and pings, the
// crosshair hover text, the inventory's achievements panel and the menus and text boxes that
// hide the world's overlays. The game can't be had here; each keeps the state the plug-in reads,
// takes its input from the engine stand-in, and the message HUD prints what it shows.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    private readonly List<PinData> m_pins = new List<PinData>();
    private float m_lastClickTime = -1f;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_largeRoot;
    /// <summary>The world point under the screen's centre on the large map, and metres per pixel.</summary>
    public Vector3 m_mapCenter;
    public float m_pixelSize = 4f;

    private void Awake()
    {
        instance = this;
        m_largeRoot = new GameObject("large");
        m_largeRoot.SetActive(false);
    }

    public static bool IsOpen() => instance != null && instance.m_largeRoot.activeSelf;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        return new Vector3(m_mapCenter.x + (mousePos.x - Screen.width / 2f) * m_pixelSize, 0f,
            m_mapCenter.z + (mousePos.y - Screen.height / 2f) * m_pixelSize);
    }

    /// <summary>On the large map: two left clicks within 0.3 s are a double-click, the middle button pings.</summary>
    private void Update()
    {
        if (!IsOpen()) return;
        if (Input.GetMouseButtonDown(0))
        {
            if (Time.time - m_lastClickTime <= 0.3f) OnMapDblClick();
            m_lastClickTime = Time.time;
        }
        if (Input.GetMouseButtonDown(2)) OnMapMiddleClick();
    }

    // The game opens its pin dialog here; that dialog is not part of this stand-in.
    private void OnMapDblClick() { }

    private void OnMapMiddleClick()
    {
        if (Chat.instance != null) Chat.instance.SendPing(ScreenToWorldPoint(Input.mousePosition));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Stand-in only: every message shown, in order.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(text);
        System.Console.WriteLine($"[HUD {type}] {text}");
    }
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class UserInfo
{
    public string Name;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_dialogVisible;
    public bool m_focused;

    private void Awake() { instance = this; }

    public bool IsChatDialogWindowVisible() => m_dialogVisible;
    public bool HasFocus() => m_focused;

    /// <summary>A ping goes to every player, the sender included.</summary>
    public void SendPing(Vector3 position)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        OnNewChatMessage(p.gameObject, p.GetPlayerID(), position, Talker.Type.Ping, new UserInfo { Name = p.name }, "");
    }

    // The game shows the message in its chat window or the ping on the map; neither is part of this stand-in.
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text) { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName = new TMP_Text();
    public bool m_userHidden;

    private void Awake() { instance = this; }
    private void Update() { UpdateCrosshair(Player.m_localPlayer, 0f); }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    /// <summary>Shows the name of what the player hovers.</summary>
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        m_hoverName.text = hover != null ? hover.name : "";
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private readonly TMP_Text m_achievementsCheatedText = new TMP_Text();
    public GameObject m_achievementsPanel;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
        m_achievementsPanel = new GameObject("achievements");
        m_achievementsPanel.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Writes the cheated notice under the achievements when the profile or the world used cheats.</summary>
    public void UpdateAchievementsList()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        bool cheated = (profile != null && profile.m_usedCheats) || (Game.instance != null && Game.instance.m_worldCheated);
        m_achievementsCheatedText.text = cheated ? "$menu_cheatsused" : "";
    }
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextViewer
{
    public static TextViewer instance;
    public bool m_visible;

    public bool IsVisible() => m_visible;
}
