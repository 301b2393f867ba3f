// Stand-in for Valheim's game session, chat, HUD, camera, menus, input and text (assembly_valheim):
// Game, Chat, Talker, Hud, MessageHud, GameCamera, Menu, PlayerController, ZInput, Localization,
// and the panels the plug-in asks about (Console, TextInput, InventoryGui, StoreGui, Minimap).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Game spawns the local player on update as soon as it is a server. As a client it waits until the
/// server peer is ready plus WorldLoadSeconds. It respawns the player RespawnDelay seconds after a
/// death. Logout and Shutdown both close the network only once, guarded by m_shutdownDone. Chat
/// sends lines to everybody as a routed RPC and records the lines that arrive. An open Menu or
/// focused Chat frees the cursor in GameCamera and blocks PlayerController input. ZInput keeps the
/// buttons set by the host's pad command for exactly the next frame.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    internal const float RespawnDelay = 10f, WorldLoadSeconds = 0.5f;
    private bool m_shuttingDown, m_firstSpawn = true;
    private float m_loadedAt = -1f;
    internal bool m_shutdownDone;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => System.Console.WriteLine("[Game] World started (" + GameHost.s_mode + ")");

    /// <summary>Spawns the local player once the world is reachable, and respawns it a while after a death.</summary>
    private void Update()
    {
        ZNet net = ZNet.instance;
        if (m_shuttingDown || net == null || net.IsDedicated()) return;
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            // A client loads the world from the server (and gets its synced settings) before its player spawns.
            if (net.IsServer()) SpawnPlayer();
            else if (net.GetServerPeer() == null) m_loadedAt = -1f;
            else if (m_loadedAt < 0f) m_loadedAt = Time.unscaledTime + WorldLoadSeconds;
            else if (Time.unscaledTime >= m_loadedAt) SpawnPlayer();
        }
        else if (player.IsDead() && Time.time - player.m_deathTime >= RespawnDelay)
        {
            Destroy(player.gameObject);
            SpawnPlayer();
        }
    }

    private void SpawnPlayer()
    {
        var go = new GameObject("Player(Clone)");
        go.transform.position = new Vector3(0f, 0f, 0f);
        ZNetView.s_initZDO = ZDOMan.instance.CreateNewZDO(ZDOVars.Hash("Player"));
        go.AddComponent<ZNetView>();
        foreach (string part in new[] { "body", "beard" })
        {
            var visual = new GameObject(part);
            visual.transform.SetParent(go.transform);
            visual.AddComponent<Renderer>();
        }
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        go.AddComponent<Talker>();
        player.SetPlayerName(GameHost.s_playerName);
        Player.m_localPlayer = player;
        System.Console.WriteLine("[Game] " + player.GetPlayerName() + " spawned");
        ZNet.instance.OnLocalPlayerSpawned(player);
        if (!m_firstSpawn) return;
        m_firstSpawn = false;
        Chat.instance?.SendText(Talker.Type.Shout, Localization.instance.Localize("$text_player_arrived"));
    }

    public bool IsShuttingDown() => m_shuttingDown;
    /// <summary>
    /// Always false here, whereas Valheim's Game.IsPaused reports whether the game is paused.
    /// </summary>
    public static bool IsPaused() => false;

    /// <summary>Back to the main menu: the network closes and the world's objects go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        if (m_shutdownDone) return;
        m_shuttingDown = true;
        System.Console.WriteLine("[Game] Logging out");
        ZNet.instance?.Shutdown();
        m_shutdownDone = true;
        GameHost.DestroyWorld();
    }

    /// <summary>The game closes: the network shuts down cleanly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shutdownDone) return;
        m_shuttingDown = true;
        System.Console.WriteLine("[Game] Shutting down");
        ZNet.instance?.Shutdown();
        m_shutdownDone = true;
    }

    private void OnApplicationQuit() { if (!m_shutdownDone) Shutdown(); }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

/// <summary>The chat window: lines from everybody arrive as the routed RPC "ChatMessage"; Return opens or closes the input.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;
    internal bool m_focused;
    internal readonly List<string> m_lines = new List<string>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<ZPackage>("ChatMessage", RPC_ChatMessage);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return)) m_focused = !m_focused;
    }

    public bool HasFocus() => m_focused;

    /// <summary>The local player says or shouts text: everybody's chat shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(player.GetCenterPoint());
        pkg.Write((int)type);
        pkg.Write(player.GetPlayerName());
        pkg.Write(text ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", pkg);
    }

    private void RPC_ChatMessage(long sender, ZPackage pkg)
    {
        pkg.ReadVector3();
        pkg.ReadInt();
        string name = pkg.ReadString(), text = pkg.ReadString();
        m_lines.Add(name + ": " + text);
        System.Console.WriteLine("[Chat] " + name + ": " + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    [NonSerialized] public bool m_userHidden;
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        var loading = new GameObject("LoadingScreen");
        loading.transform.SetParent(transform);
        m_loadingScreen = loading.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        loading.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Ctrl+F3 hides or shows the HUD, as the player can in the game.</summary>
    private void Update()
    {
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.F3))
            m_userHidden = !m_userHidden;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    /// <summary>The HUD as the renderer shows it: a health bar at the bottom left and a message strip at the top left.</summary>
    internal void Draw(Color32[] px, int w, int h)
    {
        if (m_userHidden || !gameObject.activeInHierarchy) return;
        Player p = Player.m_localPlayer;
        float health = p != null ? Mathf.Clamp01(p.GetHealth() / p.GetMaxHealth()) : 0f;
        GameHost.FillRect(px, w, h, 20, 20, 320, 28, new Color32(30, 24, 20, 255));
        GameHost.FillRect(px, w, h, 24, 24, (int)(312 * health), 20, new Color32(200, 40, 30, 255));
        GameHost.FillRect(px, w, h, 20, h - 60, 420, 40, new Color32(40, 32, 26, 255));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false, bool log = true)
    {
        System.Console.WriteLine("[MessageHud] " + type + ": " + text + (amount > 0 ? " x" + amount : ""));
    }
}

/// <summary>Follows the local player (its body after death) from behind and above.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public LayerMask m_blockCameraMask = 1;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Always false here, whereas Valheim reports true while the free-fly camera is in use.
    /// </summary>
    public static bool InFreeFly() => false;

    private void Update() => UpdateMouseCapture();

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Ragdoll body = player.GetRagdoll();
        Vector3 target = (body != null ? body.transform.position : player.transform.position) + Vector3.up * 1.5f;
        Quaternion facing = player.transform.rotation;
        transform.position = target + facing * new Vector3(0f, 1f, -4f);
        transform.rotation = Quaternion.LookRotation(target - transform.position, Vector3.up);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

/// <summary>Escape opens and closes the game menu (or closes the chat input first).</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (Chat.instance != null && Chat.instance.m_focused) { Chat.instance.m_focused = false; return; }
        m_visible = !m_visible;
        System.Console.WriteLine("[Game] Menu " + (m_visible ? "opened" : "closed"));
    }
}

public class PlayerController : MonoBehaviour
{
    private void Update() => TakeInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());
}

/// <summary>Gamepad buttons by the game's names (JoyLTrigger, JoyDPadUp, ...), held by the host for one frame.</summary>
public class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static int s_frame = -1;

    internal static void HoldButtons(IEnumerable<string> buttons)
    {
        if (s_frame != Time.frameCount + 1) s_held.Clear();
        s_frame = Time.frameCount + 1;
        foreach (string b in buttons) s_held.Add(b.Trim());
    }

    public static bool GetButton(string name) => Time.frameCount == s_frame && s_held.Contains(name);
    public static bool GetButtonDown(string name) => GetButton(name);
    public static bool GetButtonUp(string name) => Time.frameCount == s_frame + 1 && s_held.Contains(name);

    /// <summary>
    /// Always 0 here, whereas Valheim's ZInput returns the scroll wheel's actual movement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => 0f;
}

/// <summary>The game's English for the tokens this stand-in shows.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        { "text_player_arrived", "I have arrived!" },
        { "enemy_greydwarf", "Greydwarf" }, { "enemy_greyling", "Greyling" }, { "enemy_troll", "Troll" },
        { "enemy_boar", "Boar" }, { "enemy_deer", "Deer" }, { "enemy_neck", "Neck" }, { "enemy_skeleton", "Skeleton" },
        { "enemy_draugr", "Draugr" }, { "enemy_wolf", "Wolf" }, { "enemy_lox", "Lox" }, { "enemy_goblin", "Fuling" },
        { "enemy_serpent", "Serpent" }, { "enemy_eikthyr", "Eikthyr" }, { "enemy_gdking", "The Elder" },
        { "enemy_bonemass", "Bonemass" }, { "enemy_dragon", "Moder" }, { "enemy_goblinking", "Yagluth" },
        { "enemy_seekerqueen", "The Queen" }, { "enemy_fader", "Fader" },
        { "item_sword_iron", "Iron sword" }, { "item_sword_bronze", "Bronze sword" }, { "item_axe_bronze", "Bronze axe" },
        { "item_axe_flint", "Flint axe" }, { "item_club", "Club" }, { "item_mace_iron", "Iron mace" },
        { "item_knife_flint", "Flint knife" }, { "item_spear_bronze", "Bronze spear" }, { "item_bow", "Crude bow" },
        { "item_bow_finewood", "Finewood bow" }, { "item_atgeir_iron", "Iron atgeir" }, { "item_torch", "Torch" }, { "item_unarmed", "Unarmed" },
    };

    /// <summary>Replaces each $token with its English; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        text == null ? "" : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => English.TryGetValue(m.Groups[1].Value, out string s) ? s : m.Value);

    /// <summary>
    /// Fixed to "English" here, whereas Valheim returns the language the player selected.
    /// </summary>
    public string GetSelectedLanguage() => "English";
}

/// <summary>
/// These always report closed here, whereas Valheim's versions report whether the console, text
/// input, inventory, trader or large map is actually open.
/// </summary>
public class Console : MonoBehaviour { public static bool IsVisible() => false; }
public class TextInput : MonoBehaviour { public static bool IsVisible() => false; }
public class InventoryGui : MonoBehaviour { public static bool IsVisible() => false; }
public class StoreGui : MonoBehaviour { public static bool IsVisible() => false; }
public class Minimap : MonoBehaviour { public static bool IsOpen() => false; }
