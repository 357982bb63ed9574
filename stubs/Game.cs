// Stand-in for the game's own types (items, stats, merchants, characters, visuals, the pistol
// loadout) and for PhotonNetwork, with only the members that the parts and the example call.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class PhotonNetwork
{
    /// <summary>
    /// Settable here so the host can switch it. In Photon PUN it is read-only and derived from
    /// whether the client is the master client and in a room.
    /// </summary>
    public static bool isNonMasterClientInRoom { get; set; }
}

public static class EnvironmentConditions
{
    // In-game hours since the save began.
    public static double GameTime { get; set; }
}

public class Item : MonoBehaviour
{
    public int ItemID { get; set; }
    public string Name { get; set; }
    public int Value { get; set; }
    public double RebuyLimitTime { get; set; }
    public string PreviousOwnerUID { get; set; }
    public bool IsPendingDestroy { get; set; }
    public Transform VisualPrefab { get; set; }

    public virtual void InitCachedInfos() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetBuyValue(Character _character, Merchant _merchant, bool _ignoreRebuy) => Value;
}

public class Weapon : Item
{
    private DamageList cachedBaseDamage;

    public override void InitCachedInfos()
    {
        var stats = GetComponent<WeaponStats>();
        cachedBaseDamage = stats ? stats.BaseDamage : null;
    }

    public float GetBaseDamageOfType(DamageType.Types type)
    {
        float total = 0f;
        for (int i = 0; cachedBaseDamage != null && i < cachedBaseDamage.Count; i++)
            if (cachedBaseDamage[i].Type == type) total += cachedBaseDamage[i].Damage;
        return total;
    }
}

public class ProjectileWeapon : Weapon
{
    private WeaponLoadout Loadout => GetComponent<WeaponLoadout>();

    public bool IsEmpty => !Loadout || Loadout.RemainingShots <= 0;

    public bool NeedReload => Loadout && Loadout.RemainingShots < Loadout.MaxProjectileShots;

    public bool CanBeLoaded() => Loadout is WeaponLoadoutItem;

    public void InstantLoadWeapon()
    {
        if (Loadout is WeaponLoadoutItem loadout) loadout.Load(true);
    }
}

public class Bag : Item
{
    public float BagCapacity { get; set; }
    public bool RestrictDodge { get; set; }
}

public class PistolSkill : Item { }

public class WeaponLoadout : MonoBehaviour
{
    private ProjectileWeapon m_projectileWeapon;

    public int MaxProjectileShots { get; set; } = 1;
    public int RemainingShots { get; set; }

    private void Awake() => m_projectileWeapon = GetComponent<ProjectileWeapon>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReduceShotAmount(bool _destroyAmmo)
    {
        if (RemainingShots > 0) RemainingShots--;
    }
}

public class WeaponLoadoutItem : WeaponLoadout
{
    // Fills the loadout with ammunition.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(bool _instant) => RemainingShots = MaxProjectileShots;
}

public class DamageType
{
    public enum Types { Physical, Fire }

    public Types Type;
    public float Damage;

    public DamageType(Types type, float damage)
    {
        Type = type;
        Damage = damage;
    }
}

public class DamageList
{
    private readonly List<DamageType> list = new List<DamageType>();

    public DamageList(params DamageType[] damages) { list.AddRange(damages); }

    public int Count => list.Count;

    public DamageType this[int index] => list[index];

    public float TotalDamage => list.Sum(damage => damage.Damage);

    public void Add(DamageType damage) => list.Add(damage);

    public DamageList Clone() => new DamageList(list.Select(d => new DamageType(d.Type, d.Damage)).ToArray());

    // Scales the list in place and hands it back.
    public static DamageList operator *(DamageList damages, float factor)
    {
        foreach (var damage in damages.list) damage.Damage *= factor;
        return damages;
    }
}

public class EquipmentStats : MonoBehaviour
{
    private float[] m_damageProtection = new float[1];
    internal float m_impactResistance;
    internal float m_heatProtection;
    internal float m_coldProtection;

    public float HeatProtection => m_heatProtection;
    public float ColdProtection => m_coldProtection;
}

public class WeaponStats : EquipmentStats
{
    public class AttackData
    {
        public List<float> Damage;
        public float Knockback;
        public float StamCost;
        public float AttackSpeed;
    }

    public DamageList BaseDamage;
    public AttackData[] Attacks;
    public float Impact;
    public float AttackSpeed = 1f;
}

public class ItemVisual : MonoBehaviour
{
    // The number before the first '_' of the name, or -1.
    public int GetItemIDFromName()
    {
        var text = name;
        int end = text.IndexOf('_');
        return int.TryParse(end < 0 ? text : text.Substring(0, end), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int id) ? id : -1;
    }
}

public class VisualSlot : MonoBehaviour
{
    public ItemVisual CurrentVisual { get; private set; }

    // Shows the item's visual in this slot, reusing the one already there for the same item ID.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionVisuals(Item _item)
    {
        if (!_item || !_item.VisualPrefab) return;
        if (CurrentVisual && CurrentVisual.GetItemIDFromName() == _item.ItemID) return;
        if (CurrentVisual) Destroy(CurrentVisual.gameObject);
        var visual = Instantiate(_item.VisualPrefab.gameObject);
        visual.transform.SetParent(transform);
        CurrentVisual = visual.GetComponent<ItemVisual>();
    }
}

public class Dropable : MonoBehaviour
{
    public List<int> ItemIDs = new List<int>();
}

public class Merchant : MonoBehaviour
{
    public string HolderUID { get; set; }
    public MerchantPouch MerchantPouch { get; set; }
    public Character Customer { get; private set; }

    // Opens the shop for the character once the game has confirmed it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveConfirmStartShopping(bool _confirmed, Character _character)
    {
        if (_confirmed) Customer = _character;
    }
}

public class MerchantPouch : MonoBehaviour
{
    private double m_nextRefreshTime;

    public Merchant Merchant { get; set; }
    public double RefreshHours { get; set; } = 72;

    // Once the refresh time has passed, replaces the stock with the table's items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshInventory(Dropable _dropable)
    {
        if (EnvironmentConditions.GameTime < m_nextRefreshTime) return;
        foreach (var item in transform.GetComponentsInChildren<Item>(true)) Destroy(item.gameObject);
        if (_dropable)
            foreach (int id in _dropable.ItemIDs) ResourcesPrefabManager.Instance.GenerateItem(id, transform);
        m_nextRefreshTime = EnvironmentConditions.GameTime + RefreshHours;
    }

    public List<Item> GetItemsFromID(int id) =>
        transform.GetComponentsInChildren<Item>(true).Where(item => item.ItemID == id).ToList();
}

public class Character : MonoBehaviour
{
    public enum SpellCastType { GenericSkill }

    public enum SpellCastModifier { None, Immobilized }

#pragma warning disable CS0169 // set by the game's attack timing, which is not here
    private int m_nextAttackAllowed;
#pragma warning restore CS0169

    public string UID { get; set; }
    public Weapon LeftHandWeapon { get; set; }
    public bool IsCasting { get; set; }
    public bool InLocomotion { get; set; } = true;
    public bool NextIsLocomotion { get; set; } = true;
    public bool PreparingToSleep { get; set; }
    public Item LastUsedSkill { get; set; }

    // Starts the skill's cast; the game finishes it later (for a reload, by loading the weapon).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CastSpell(SpellCastType _type, GameObject _skillObject, SpellCastModifier _modifier,
                          int _sheatheRequired, float _mobileCastMovementMult)
    {
        if (IsCasting || !_skillObject) return false;
        LastUsedSkill = _skillObject.GetComponent<Item>();
        return true;
    }
}

public class CharacterManager
{
    public static CharacterManager Instance { get; set; } = new CharacterManager();

    public Character WorldHostCharacter { get; set; }

    public Character GetWorldHostCharacter() => WorldHostCharacter;
}

public class ResourcesPrefabManager
{
    private readonly Dictionary<int, Item> prefabs = new Dictionary<int, Item>();

    public static ResourcesPrefabManager Instance { get; set; } = new ResourcesPrefabManager();

    public void AddItemPrefab(Item prefab) => prefabs[prefab.ItemID] = prefab;

    public Item GetItemPrefab(int id) => prefabs.TryGetValue(id, out var item) && item ? item : null;

    internal Item GenerateItem(int id, Transform container)
    {
        var prefab = GetItemPrefab(id);
        if (!prefab) return null;
        var item = Object.Instantiate(prefab.gameObject).GetComponent<Item>();
        item.transform.SetParent(container);
        return item;
    }
}
