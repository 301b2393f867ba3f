// Stand-in for what Valheim's executable does around the plug-ins: it builds the world's objects
// in the game's order, carries out the host's game commands (chat, gamepad, creatures, hits,
// deaths, logout) and shuts the game down. Also draws the world and the HUD for the renderer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// StartWorld copies its launch settings into static fields that ZNet and Game read when they wake.
/// It then builds the network object before the game object, and builds the GUI and camera objects
/// only outside "server" mode. Each object goes through Track so DestroyWorld can remove them all
/// at logout. RunCommand sends a command word to chat, held gamepad buttons, spawning, a hit or a
/// forced death, and reports through the caller's print callback. Draw is attached to the render
/// event at most once, and it paints boxes for characters and then the HUD into a pixel buffer
/// whose rows start at the bottom.
/// </summary>
public static class GameHost
{
    internal static string s_mode = "host", s_playerName = "Player", s_platformId = "", s_connect = "", s_root = ".";
    internal static int s_port;
    private static readonly List<GameObject> s_world = new List<GameObject>();
    private static bool s_drawing;

    /// <summary>Starts a world after the plug-ins loaded: mode "server" (dedicated, batch mode), "host" or "client".</summary>
    public static void StartWorld(string mode, string playerName, string platformId, int port, string connect, string root)
    {
        s_mode = mode; s_playerName = playerName ?? "Player"; s_platformId = platformId ?? ""; s_port = port;
        s_connect = connect ?? ""; s_root = root ?? ".";
        EngineHost.BatchMode = mode == "server";
        // The game's fonts are loaded assets that the plug-in can look up.
        if (Resources.FindObjectsOfTypeAll<Font>().All(f => f.name != "Norse"))
            foreach (string font in new[] { "Norse", "Norsebold", "AveriaSerifLibre-Regular", "AveriaSerifLibre-Bold" }) new Font(font);

        var net = Track(new GameObject("_NetScene"));
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
        net.AddComponent<ObjectDB>();
        Track(new GameObject("_GameMain")).AddComponent<Game>();
        if (mode == "server") return;
        var gui = Track(new GameObject("_GameMain/GUI"));
        gui.AddComponent<Chat>();
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Menu>();
        var camera = Track(new GameObject("_GameMain/Main Camera"));
        camera.AddComponent<GameCamera>();
        camera.AddComponent<Camera>();
        if (!s_drawing) { s_drawing = true; EngineHost.Render += Draw; }
    }

    private static GameObject Track(GameObject go) { s_world.Add(go); return go; }

    /// <summary>The world is left (logout): its objects go at the end of the frame.</summary>
    internal static void DestroyWorld()
    {
        foreach (Character c in Character.s_characters.ToArray()) UnityEngine.Object.Destroy(c.gameObject);
        foreach (GameObject go in s_world) UnityEngine.Object.Destroy(go);
        s_world.Clear();
    }

    /// <summary>The game closes: Game.Shutdown (the network goes down cleanly).</summary>
    public static void Shutdown()
    {
        if (Game.instance != null) { if (!Game.instance.m_shutdownDone) Game.instance.Shutdown(); }
        else if (ZNet.instance != null && !ZNet.instance.IsShutDown()) ZNet.instance.Shutdown();
    }

    /// <summary>The game's own commands; false when the command is none of them.</summary>
    public static bool RunCommand(string[] args, Action<string> print)
    {
        if (args == null || args.Length == 0) return false;
        string rest = string.Join(" ", args.Skip(1));
        Player me = Player.m_localPlayer;
        switch (args[0])
        {
            case "say":
            case "shout":
                if (Chat.instance == null || me == null) print("no local player to chat");
                else Chat.instance.SendText(args[0] == "say" ? Talker.Type.Normal : Talker.Type.Shout, rest);
                return true;
            case "pad":
                ZInput.HoldButtons(rest.Split('+'));
                return true;
            case "spawn":
                Character spawned = Spawn(args.Length > 1 ? args[1] : "");
                print(spawned != null ? "spawned " + spawned.name + " (health " + spawned.GetHealth() + ")" : "unknown creature: " + rest);
                return true;
            case "hit":
                Hit(args, print);
                return true;
            case "die":
                Die(args, print);
                return true;
            case "logout":
                if (Game.instance == null) print("not in a world");
                else Game.instance.Logout();
                return true;
        }
        return false;
    }

    private static Character Spawn(string prefab)
    {
        if (ZNetScene.instance == null) return null;
        Player me = Player.m_localPlayer;
        Vector3 at = me != null ? me.transform.position + me.transform.forward * 6f : new Vector3(0f, 0f, 6f);
        at += new Vector3((Character.s_characters.Count % 5 - 2) * 1.5f, 0f, 0f);
        return ZNetScene.instance.SpawnCreature(prefab, at);
    }

    /// <summary>The nearest live creature of that prefab that this game owns.</summary>
    private static Character Find(string prefab)
    {
        string wanted = ZNetScene.CanonicalPrefab(prefab);
        Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        return Character.s_characters
            .Where(c => c != null && !(c is Player) && !c.IsDead() && c.IsOwner() && c.name.Replace("(Clone)", "") == wanted)
            .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
    }

    // hit PREFAB DAMAGE [WEAPON] [by PLAYER]
    private static void Hit(string[] args, Action<string> print)
    {
        if (args.Length < 3 || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float damage))
        {
            print("usage: hit PREFAB DAMAGE [WEAPON] [by PLAYER]");
            return;
        }
        Character target = Find(args[1]);
        if (target == null) { print("no " + args[1] + " here (spawn it first)"); return; }
        int by = Array.IndexOf(args, "by", 3);
        string weaponName = args.Length > 3 && by != 3 ? args[3] : null;
        string attacker = by > 0 ? string.Join(" ", args.Skip(by + 1)) : null;
        GameObject weapon = null;
        if (weaponName != null && (weapon = ObjectDB.instance?.GetItemPrefab(weaponName)) == null) { print("unknown weapon: " + weaponName); return; }
        ItemDrop.ItemData item = weapon != null ? weapon.GetComponent<ItemDrop>().m_itemData : null;

        var hit = new HitData { m_hitType = HitData.HitType.PlayerHit, m_point = target.GetCenterPoint() };
        Player me = Player.m_localPlayer;
        if (attacker == null || (me != null && string.Equals(attacker, me.GetPlayerName(), StringComparison.OrdinalIgnoreCase)))
        {
            if (me == null || me.IsDead()) { print("no living local player to hit with"); return; }
            if (weapon != null) me.EquipRight(item);
            hit.SetAttacker(me);
            item = me.GetCurrentWeapon();
        }
        else
        {
            ZNet.PlayerInfo? info = ZNet.instance?.GetPlayerList().Cast<ZNet.PlayerInfo?>()
                .FirstOrDefault(p => string.Equals(p.Value.m_name, attacker, StringComparison.OrdinalIgnoreCase));
            if (info == null || info.Value.m_characterID.IsNone()) { print("no player " + attacker + " in this world"); return; }
            hit.m_attacker = info.Value.m_characterID;
            ZDO zdo = ZDOMan.instance.GetOrAdd(hit.m_attacker, hit.m_attacker.UserID, ZDOVars.Hash("Player"));
            zdo.Set(ZDOVars.s_playerName, info.Value.m_name);
            if (weapon != null) zdo.Set(ZDOVars.s_rightItem, ZDOVars.Hash(weapon.name));
        }
        HitData.DamageTypes kind = item != null ? item.m_shared.m_damages : default(HitData.DamageTypes);
        if (kind.GetTotalDamage() <= 0f) kind.m_blunt = 1f;
        hit.m_damage = new HitData.DamageTypes { m_blunt = kind.m_blunt * damage, m_slash = kind.m_slash * damage, m_pierce = kind.m_pierce * damage };
        target.Damage(hit);
        print(target.IsDead() ? target.name + " died" : target.name + " health " + target.GetHealth() + "/" + target.GetMaxHealth());
    }

    // die CAUSE | die by PREFAB
    private static void Die(string[] args, Action<string> print)
    {
        Player me = Player.m_localPlayer;
        if (me == null || me.IsDead()) { print("no living local player"); return; }
        var hit = new HitData { m_point = me.GetCenterPoint() };
        float lethal = me.GetHealth() + 10f;
        if (args.Length > 2 && args[1] == "by")
        {
            Character killer = Find(args[2]) ?? Spawn(args[2]);
            if (killer == null) { print("unknown creature: " + args[2]); return; }
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.SetAttacker(killer);
            hit.m_damage.m_blunt = lethal;
        }
        else
        {
            string cause = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (!Enum.TryParse(Alias(cause), true, out HitData.HitType type)) { print("unknown cause: " + cause); return; }
            hit.m_hitType = type;
            if (type == HitData.HitType.Burning || type == HitData.HitType.AshlandsLava || type == HitData.HitType.CinderFire) hit.m_damage.m_fire = lethal;
            else if (type == HitData.HitType.Freezing) hit.m_damage.m_frost = lethal;
            else if (type == HitData.HitType.Poisoned) hit.m_damage.m_poison = lethal;
            else hit.m_damage.m_damage = lethal;
        }
        me.Damage(hit);
        print(me.GetPlayerName() + (me.IsDead() ? " died (" + hit.m_hitType + ")" : " survived"));
    }

    private static string Alias(string cause)
    {
        switch (cause)
        {
            case "edge": return "EdgeOfWorld";
            case "drown": return "Drowning";
            case "burn": case "fire": return "Burning";
            case "freeze": return "Freezing";
            case "poison": return "Poisoned";
            case "lava": return "AshlandsLava";
            case "ocean": return "AshlandsOcean";
            case "stalactite": return "Stalagtite";
            default: return cause;
        }
    }

    /// <summary>The world and the HUD on top of the engine's sky and ground: creatures, the local player while
    /// its renderers are on, a dead player's body, then the HUD unless hidden.</summary>
    private static void Draw(Color32[] px, int w, int h)
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        foreach (Character c in Character.s_characters)
        {
            if (c == null || c.IsDead() || c is Player) continue;
            Renderer r = c.GetComponent<Renderer>();
            if (r != null && r.enabled) DrawBox(px, w, h, cam, c.transform.position, 1f, c.IsBoss() ? 3f : 1.5f, new Color32(150, 40, 40, 255));
        }
        Player p = Player.m_localPlayer;
        if (p != null && !p.IsDead() && p.GetComponentsInChildren<Renderer>().Any(r => r.enabled))
            DrawBox(px, w, h, cam, p.transform.position, 0.7f, 1.8f, new Color32(40, 60, 170, 255));
        if (p != null && p.GetRagdoll() != null)
            DrawBox(px, w, h, cam, p.GetRagdoll().transform.position, 1.8f, 0.4f, new Color32(70, 50, 40, 255));
        if (Hud.instance != null) Hud.instance.Draw(px, w, h);
    }

    private static void DrawBox(Color32[] px, int w, int h, Camera cam, Vector3 foot, float width, float height, Color32 color)
    {
        Vector3 a = cam.WorldToScreenPoint(foot), b = cam.WorldToScreenPoint(foot + Vector3.up * height);
        if (a.z < 0.3f || b.z < 0.3f) return;
        float ph = b.y - a.y, pw = ph * width / height;
        if (ph < 1f) { ph = Mathf.Max(1f, Mathf.Abs(ph)); pw = Mathf.Max(pw, ph); }
        FillRect(px, w, h, (int)(a.x - pw / 2f), (int)Mathf.Min(a.y, b.y), (int)pw, (int)ph, color);
    }

    /// <summary>A filled rectangle, clipped to the screen (y from the bottom).</summary>
    internal static void FillRect(Color32[] px, int w, int h, int x, int y, int rw, int rh, Color32 color)
    {
        int x0 = Math.Max(0, x), y0 = Math.Max(0, y), x1 = Math.Min(w, x + rw), y1 = Math.Min(h, y + rh);
        for (int yy = y0; yy < y1; yy++)
            for (int xx = x0; xx < x1; xx++) px[yy * w + xx] = color;
    }
}
