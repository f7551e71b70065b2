// Stand-in for the game's world classes (Character, Humanoid, Player, PlayerController, Inventory,
// ItemDrop, ObjectDB, StatusEffect, SEMan, Localization, Game, Utils, Vector2i): characters with
// health, stamina, eitr and status effects, an 8x4 bag that stacks items to their max stack size,
// and item and effect prefabs from the host's small tables.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public class PlayerProfile
{
    internal string m_playerName = "";
    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    internal PlayerProfile m_profile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => m_profile;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    internal ZDOID m_zdoid;
    private SEMan m_seman;

    public ZDOID GetZDOID() => m_zdoid;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;
    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan());

    internal void Hurt(float amount) { m_health = Mathf.Clamp(m_health - amount, 0f, m_maxHealth); }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    internal readonly Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    // Shields go in the left hand, everything else that can be held in the right.
    public bool Equip(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item) || item.m_shared.m_kind == ItemDrop.ItemData.Kind.Material) return false;
        if (item.m_shared.m_kind == ItemDrop.ItemData.Kind.Shield) { Unequip(m_leftItem); m_leftItem = item; }
        else { Unequip(m_rightItem); m_rightItem = item; }
        item.m_equipped = true;
        return true;
    }

    public void Unequip(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new List<Player>();
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_maxEitr;
    internal Character m_hovering;

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    public string GetPlayerName() => m_name;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public Character GetHoverCreature() => m_hovering;

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.Show(type, msg, amount, icon);
    }

    // The character under the crosshair: the nearest one within 4 degrees of the camera's aim.
    internal void UpdateHover(Transform cam)
    {
        m_hovering = null;
        float best = 50f;
        foreach (Player p in GetAllPlayers())
        {
            if (p == this) continue;
            Vector3 to = p.transform.position + Vector3.up - cam.position;
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (Vector3.Angle(cam.forward, to) < 4f && d < best) { best = d; m_hovering = p; }
        }
    }

    internal override void OnDestroyed()
    {
        s_players.Remove(this);
        base.OnDestroyed();
    }
}

public class PlayerController : MonoBehaviour
{
    // Movement input moves the character only while no window wants the keys.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()) return false;
        return Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large;
    }
}

public class Inventory
{
    public int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> Items() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData At(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_slot.x == x && it.m_slot.y == y) return it;
        return null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        item.m_equipped = false;
        return true;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStack > 1;

    private int EmptySlots() => m_width * m_height - m_inventory.Count;

    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        int room = EmptySlots() * item.m_shared.m_maxStack;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (Stacks(it, item)) room += it.m_shared.m_maxStack - it.m_stack;
        return room >= stack;
    }

    // Tops up matching stacks first, then fills empty slots in reading order.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (left == 0 || !Stacks(it, item)) continue;
            int n = Mathf.Min(left, it.m_shared.m_maxStack - it.m_stack);
            it.m_stack += n;
            left -= n;
        }
        ItemDrop.ItemData next = item;
        while (left > 0)
        {
            ItemDrop.ItemData put = next ?? item.Clone();
            next = null;
            put.m_stack = Mathf.Min(left, item.m_shared.m_maxStack);
            left -= put.m_stack;
            put.m_slot = FreeSlot();
            m_inventory.Add(put);
        }
        return true;
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (At(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class ItemDrop : MonoBehaviour
{
    internal static readonly List<ItemDrop> s_dropped = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum Kind { Material, Weapon, Shield }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStack = 1;
            public Kind m_kind = Kind.Material;
            public Sprite m_icon;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_slot;

        // The shared data stays shared, as between items of one prefab.
        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public Sprite GetIcon() => m_shared.m_icon;
    }

    // The item lies in the world.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // Only a new, empty GameObject carrying the drop prefab's name is made here, whereas the
        // game instantiates the drop prefab itself at the position and rotation.
        GameObject go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : "Item");
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop d = go.AddComponent<ItemDrop>();
        d.m_itemData = item.Clone();
        d.m_itemData.m_stack = amount;
        d.m_itemData.m_equipped = false;
        s_dropped.Add(d);
        return d;
    }
}

public class StatusEffect : ScriptableObject
{
    public Sprite m_icon;
    public float m_ttl;
    internal float m_time;

    public int NameHash() => Hash(name);
    public float GetRemaningTime() => m_ttl - m_time;
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    // Stable across runs and processes, unlike string.GetHashCode.
    internal static int Hash(string s)
    {
        // This hash gives different numbers from the game's GetStableHashCode, which the game's
        // StatusEffect.NameHash uses, so hashes taken from the game do not find these effects.
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // A fresh copy of the ObjectDB effect; adding one that is running restarts it.
    public StatusEffect Add(int nameHash, float ttl)
    {
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prefab == null) return null;
        // An effect that is already running is replaced by a new copy here, whereas the game's
        // SEMan.AddStatusEffect keeps the running one and resets its time only when asked.
        m_statusEffects.RemoveAll(s => s.NameHash() == nameHash);
        StatusEffect se = Object.Instantiate(prefab);
        se.m_ttl = ttl;
        se.m_time = 0f;
        m_statusEffects.Add(se);
        return se;
    }

    internal void Update(float dt)
    {
        foreach (StatusEffect s in m_statusEffects) s.m_time += dt;
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_effects = new List<StatusEffect>();

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items)
            if (go.name == name) return go;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect s in m_effects)
            if (s.NameHash() == nameHash) return s;
        return null;
    }
}

public class Localization
{
    public static Localization instance;
    internal readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    // Each $token known to the game becomes its words; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", m =>
        {
            string w;
            return m_words.TryGetValue(m.Value.Substring(1), out w) ? w : m.Value;
        });
    }
}
