// Stand-in for the game: the world's managers, the player, items, the inventory screen, the menu
// scene and the connection. Each method does the few vanilla steps whose effect the plug-in
// changes. The host loads the world with Game.LoadWorld and steps its frames; the connection is a
// TCP stream on loopback.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public enum GlobalKeys { DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped }

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public bool m_respawnAfterDeath;
    public float m_respawnWait;

    /// <summary>Stand-in only: loads the main scene's managers. ZNet.m_isServer says which end this is.</summary>
    public static GameObject LoadWorld() =>
        new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(EnvMan), typeof(Minimap), typeof(Game));
    void Awake() => instance = this;
    void OnDestroy() { if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject); }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    void Update()
    {
        // The local player spawns once a spawn point is found.
        if (Player.m_localPlayer != null || !FindSpawnPoint(out Vector3 point, out _, Time.deltaTime)) return;
        m_respawnWait = 0f; m_respawnAfterDeath = false;
        var body = new GameObject("Player");
        body.transform.position = point;
        Player.m_localPlayer = body.AddComponent<Player>();
        Player.m_localPlayer.OnSpawned();
    }
    bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = !m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint();
        point = usedLogoutPoint ? m_playerProfile.m_logoutPoint.Value
            : m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.m_customSpawnPoint.Value : ZoneSystem.instance.m_startPoint;
        // The area around the point loads before the player is placed there.
        ZNet.instance.SetReferencePosition(point);
        return ZNetScene.instance.IsAreaReady(point);
    }
}

public class PlayerProfile
{
    public Vector3? m_logoutPoint, m_customSpawnPoint, m_deathPoint;
    public void SetDeathPoint(Vector3 point) => m_deathPoint = point;
    public bool HaveDeathPoint() => m_deathPoint.HasValue;
    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
    /// <summary>The game equips or eats the item; the stand-in has neither.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>The game's arrival effects are not part of the stand-in; mods hook this.</summary>
    public void OnSpawned() { }
    void OnDeath()
    {
        ZoneSystem zones = ZoneSystem.instance;
        // The world's death keys decide what is lost. The stand-in has no equipment, so keeping
        // equipment keeps the unequipped items too.
        if (zones.GetGlobalKey(GlobalKeys.DeathDeleteItems) || zones.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped) && !zones.GetGlobalKey(GlobalKeys.DeathKeepEquip))
            m_inventory.RemoveAll();
        CreateTombStone();
        Game.instance.GetPlayerProfile().SetDeathPoint(transform.position);
        Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "", true, false);
    }
    void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        var grave = new GameObject("Player_tombstone").AddComponent<Container>();
        grave.transform.position = transform.position;
        grave.GetInventory().MoveAll(m_inventory);
    }
}

public class Container : MonoBehaviour
{
    readonly Inventory inventory = new Inventory();
    public Inventory GetInventory() => inventory;
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    public void AddItem(ItemDrop.ItemData item) => items.Add(item);
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount; items.Add(item);
        return item;
    }
    public void RemoveItem(ItemDrop.ItemData item, int amount) { item.m_stack -= amount; if (item.m_stack <= 0) items.Remove(item); }
    public void RemoveAll() => items.Clear();
    public void MoveAll(Inventory from) { items.AddRange(from.items); from.items.Clear(); }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true, m_autoDestroy = true;
    /// <summary>A placed item carries its own data, not its prefab's.</summary>
    void Awake() => m_itemData = m_itemData.Clone();
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        character.GetInventory().AddItem(m_itemData);
        Destroy(gameObject);
        return true;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Death }
    public class PinData { public Vector3 m_pos; public PinType m_type; public string m_name; }
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    void Awake() => instance = this;
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    public Vector3 m_startPoint;
    /// <summary>The terrain is flat at this height.</summary>
    public float m_groundHeight;
    readonly HashSet<(int, int)> loaded = new HashSet<(int, int)>();
    void Awake() => instance = this;
    /// <summary>The zone around the reference position loads in the frame after it is set.</summary>
    void Update() => loaded.Add(Zone(ZNet.instance.GetReferencePosition()));
    static (int, int) Zone(Vector3 point) => ((int)Math.Floor(point.x / 64f), (int)Math.Floor(point.z / 64f));
    public bool IsZoneLoaded(Vector3 point) => loaded.Contains(Zone(point));
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
    /// <summary>There is ground only where the zone has loaded.</summary>
    public bool GetGroundHeight(Vector3 point, out float height) { height = m_groundHeight; return IsZoneLoaded(point); }
}

public class EnvMan : MonoBehaviour
{
    public class EnvSetup { public string m_name; }
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1200;
    public bool m_skipTime;
    public double m_skipToTime, m_timeSkipSpeed = 1;
    public string m_debugEnv = "";
    public float m_dayFraction;
    void Awake() => instance = this;
    void FixedUpdate()
    {
        ZNet net = ZNet.instance;
        // A scheduled skip moves the world's time forward at its speed until it reaches its target.
        if (m_skipTime)
        {
            net.m_netTime = Math.Min(m_skipToTime, net.m_netTime + Time.deltaTime * m_timeSkipSpeed);
            m_skipTime = net.m_netTime < m_skipToTime;
        }
        m_dayFraction = RescaleDayFraction((float)(net.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec));
    }
    /// <summary>The game's own fixed rescale is left out: the plug-in replaces it whole.</summary>
    public float RescaleDayFraction(float fraction) => fraction;
    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.15;
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds(), target = GetMorningStartSec((int)(now / m_dayLengthSec) + 1);
        m_skipTime = true; m_skipToTime = target; m_timeSkipSpeed = (target - now) / 12.0;
    }
    EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public string GetEnvironmentOverride() => string.IsNullOrEmpty(m_debugEnv) ? null : m_debugEnv;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string Localize(string text, params string[] words) =>
        text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out string translated) ? translated : text;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    void Awake() => instance = this;
}

public class MenuScene : MonoBehaviour
{
    public Color m_sunFogColor, m_fogColor, m_ambientLightColor;
    public float m_fogDensity, m_windIntensity;
    public Light m_dirLight;
    void Update() { RenderSettings.fogColor = m_fogColor; RenderSettings.fogDensity = m_fogDensity; RenderSettings.ambientLight = m_ambientLightColor; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    static readonly Transform assets = Hidden();
    static readonly GameObject[] items = { Item("Stone"), Item("Resin") };
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();
    void Awake() { instance = this; foreach (GameObject prefab in items) m_namedPrefabs[prefab.name] = prefab; }
    static Transform Hidden() { var root = new GameObject("Assets"); root.SetActive(false); return root.transform; }
    static GameObject Item(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.parent = assets;
        prefab.AddComponent<ZNetView>(); prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
        return prefab;
    }
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance.IsZoneLoaded(point);
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent, m_distant;
    bool valid;
    /// <summary>An object gets its network record when it is placed in the world; a prefab never does.</summary>
    void Awake() => valid = true;
    void OnDestroy() => valid = false;
    public bool IsValid() => valid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Stand-in only: which end the next world is, and the server's loopback port (0 takes a free one).</summary>
    public static bool m_isServer = true;
    public static int m_serverPort;
    public double m_netTime;
    Vector3 referencePosition;
    TcpListener listener;
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    readonly ConcurrentQueue<Stream> connecting = new ConcurrentQueue<Stream>();

    void Awake()
    {
        instance = this;
        if (!m_isServer)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, m_serverPort);
            connecting.Enqueue(client.GetStream());
            return;
        }
        listener = new TcpListener(IPAddress.Loopback, m_serverPort);
        listener.Start();
        m_serverPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            try { while (true) connecting.Enqueue(listener.AcceptTcpClient().GetStream()); }
            catch (Exception) { } // the listener stopped
        }) { IsBackground = true }.Start();
    }
    void Update()
    {
        m_netTime += Time.deltaTime;
        while (connecting.TryDequeue(out Stream stream))
        {
            var peer = new ZNetPeer(new ZRpc(stream));
            peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (ZNetPeer peer in peers.ToList()) { peer.m_rpc.Update(); if (!peer.m_rpc.IsConnected()) Disconnect(peer); }
    }
    void OnDestroy() { listener?.Stop(); foreach (ZNetPeer peer in peers.ToList()) Disconnect(peer); }
    /// <summary>The game registers its own calls on the peer here; the stand-in has none.</summary>
    public void OnNewConnection(ZNetPeer peer) { }
    public void Disconnect(ZNetPeer peer) { peers.Remove(peer); peer.m_rpc.Dispose(); }
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
    public void SetReferencePosition(Vector3 position) => referencePosition = position;
    public Vector3 GetReferencePosition() => referencePosition;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
}

/// <summary>
/// Calls by name with one text argument. A thread reads the stream; the calls are handled on the
/// main thread in Update.
/// </summary>
public class ZRpc : IDisposable
{
    readonly Stream stream;
    readonly BinaryWriter writer;
    readonly ConcurrentQueue<(string, string)> inbox = new ConcurrentQueue<(string, string)>();
    readonly Dictionary<string, Action<ZRpc, string>> handlers = new Dictionary<string, Action<ZRpc, string>>();
    volatile bool connected = true;
    public ZRpc(Stream stream)
    {
        this.stream = stream; writer = new BinaryWriter(stream);
        new Thread(Read) { IsBackground = true }.Start();
    }
    void Read()
    {
        var reader = new BinaryReader(stream);
        try { while (true) inbox.Enqueue((reader.ReadString(), reader.ReadString())); }
        catch (Exception) { connected = false; } // the stream ended or was closed
    }
    public void Register<T>(string name, Action<ZRpc, T> handler) => handlers[name] = (rpc, text) => handler(rpc, (T)(object)text);
    public void Invoke(string method, params object[] parameters) { writer.Write(method); writer.Write((string)parameters[0]); writer.Flush(); }
    public void Update() { while (inbox.TryDequeue(out var call)) if (handlers.TryGetValue(call.Item1, out var handler)) handler(this, call.Item2); }
    public bool IsConnected() => connected || !inbox.IsEmpty;
    public void Dispose() => stream.Dispose();
}
