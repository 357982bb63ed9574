/*
 * Adds a custom blade item built on the Iron Sword, using Harmony patches on game and SideLoader
 * methods. Its cloned model gets private materials with embedded textures. Its melee stats are
 * rescaled from the Iron Sword's damage, with fire damage added. Selected blacksmith merchants
 * stock it at a fixed price. Visual cloning and equip positioning both go through
 * ApplyBladeMaterial, while restocking and shop opening go through TargetBlacksmith and
 * EnsureStock. A HashSet records which shops have had their first copy, and it is mirrored into a
 * comma-joined config string so each one is seeded only once.
 */
using BepInEx;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

[BepInPlugin("local.modder.gallantknightblade", "Gallant Knight Blade", "1.0.6")]
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class GallantKnightBlade : BaseUnityPlugin
{
    private const string PluginId = "local.modder.gallantknightblade";
    /// <summary>
    /// Custom item ID. Every patch compares against it, so all other items pass through unchanged.
    /// </summary>
    private const int BladeId = -847390;
    private const int IronSwordId = 2000010;
    private const int ShopPrice = 10000;
    /// <summary>
    /// ApplyBladeDamage scales the Iron Sword's physical total to BladeDamage and then adds
    /// FireDamage as a separate fire component.
    /// </summary>
    private const float BladeDamage = 30f;
    private const float FireDamage = 10f;
    private const string BlacksmithId = "3Rx_R0XDLUmYaNWm66SVCQ";
    private const string TokugaNormalPriceId = "EYhBqM653UGhDd5kcdMFXg";
    private const string HowardBrockId = "Zdg-qTDRa0-qOzzNSbtvzg";
    private const string SalDumasId = "QyJwLKySB0epxpEG3EBICQ";
    private const string MaterialName = "mat_itm_longsword";
    private const string GallantMaterialName = "mat_itm_GallantKnightBlade";
    /// <summary>
    /// Shader property IDs are cached once. ApplyBladeMaterial only touches materials that expose
    /// all three.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    private static readonly int NormTex = Shader.PropertyToID("_NormTex");
    private static BepInEx.Configuration.ConfigEntry<string> seededInventories;
    /// <summary>
    /// This is the in-memory copy of the seededInventories value. Keys have the form
    /// hostUID:scene:holderUID.
    /// </summary>
    private static HashSet<string> seededInventoryKeys;
    private static Texture2D albedo;
    private static Texture2D surface;
    private static Texture2D normals;
    private static BepInEx.Logging.ManualLogSource log;

    private void Awake()
    {
        log = Logger;
        seededInventories = Config.Bind(
            "Blacksmiths",
            "SeededStock",
            "",
            "Internal record of saves where the initial Gallant Knight Blade stock has been added.");
        // RemoveEmptyEntries makes the empty default produce an empty set. Ordinal comparison
        // matches keys exactly.
        seededInventoryKeys = new HashSet<string>(
            seededInventories.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);

        // If SideLoader's cloning method is not found, Awake returns before loading textures or
        // installing any patch, so the plugin does nothing.
        var cloner = AccessTools.TypeByName("SideLoader.CustomItemVisuals");
        var clone = AccessTools.Method(cloner, "CloneAndSetVisuals");
        if (clone == null)
        {
            Logger.LogError("Could not find SideLoader's visual cloning method.");
            return;
        }

        albedo = LoadTexture("GallantKnightAlbedo", false);
        // Surface and normal maps are loaded as linear data. The albedo is loaded as sRGB color.
        surface = LoadTexture("GallantKnightSurface", true);
        normals = LoadTexture("GallantKnightNormal", true);
        var harmony = new Harmony(PluginId);
        harmony.Patch(clone, postfix: new HarmonyMethod(typeof(GallantKnightBlade), nameof(RecolorClone)));
        // Priority.Last runs this postfix after other postfixes on PositionVisuals, so it sees the
        // final equipped visual.
        harmony.Patch(
            AccessTools.Method(typeof(VisualSlot), nameof(VisualSlot.PositionVisuals), new[] { typeof(Item) }),
            postfix: new HarmonyMethod(
                typeof(GallantKnightBlade),
                nameof(CheckEquippedVisual))
            {
                priority = Priority.Last
            });
        harmony.Patch(
            AccessTools.Method(typeof(SL_MeleeWeapon), nameof(SL_MeleeWeapon.ApplyToItem), new[] { typeof(Item) }),
            postfix: new HarmonyMethod(
                typeof(GallantKnightBlade),
                nameof(ApplyBladeDamage)));
        // Priority.Last lets this price override run after other postfixes, so its __result
        // assignment wins.
        harmony.Patch(
            AccessTools.Method(typeof(Item), nameof(Item.GetBuyValue), new[] { typeof(Character), typeof(Merchant), typeof(bool) }),
            postfix: new HarmonyMethod(
                typeof(GallantKnightBlade),
                nameof(SetBlacksmithPrice))
            {
                priority = Priority.Last
            });
        // The prefix decides whether a due restock targets a blacksmith and passes that decision
        // to the postfix through __state.
        harmony.Patch(
            AccessTools.Method(typeof(MerchantPouch), nameof(MerchantPouch.RefreshInventory), new[] { typeof(Dropable) }),
            prefix: new HarmonyMethod(typeof(GallantKnightBlade), nameof(BeforeRestock)),
            postfix: new HarmonyMethod(typeof(GallantKnightBlade), nameof(AfterRestock)));
        harmony.Patch(
            AccessTools.Method(typeof(Merchant), nameof(Merchant.OnReceiveConfirmStartShopping), new[] { typeof(bool), typeof(Character) }),
            prefix: new HarmonyMethod(typeof(GallantKnightBlade), nameof(SeedExistingStock)));
    }

    private static Texture2D LoadTexture(string resource, bool linear)
    {
        // A 2x2 placeholder with mipmaps is created, and LoadImage resizes it to the embedded
        // image. A decode failure throws, which aborts Awake.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = resource,
            anisoLevel = 4
        };
        using (var stream = typeof(GallantKnightBlade).Assembly.GetManifestResourceStream(resource))
        using (var bytes = new MemoryStream())
        {
            stream.CopyTo(bytes);
            if (!texture.LoadImage(bytes.ToArray()))
                throw new InvalidDataException("Could not decode " + resource);
        }
        return texture;
    }

    /// <summary>
    /// Postfix on SideLoader's cloning, where __0 is the item, __1 the source model and __result
    /// the clone. It returns early when no separate clone was produced.
    /// </summary>
    private static void RecolorClone(Item __0, GameObject __1, GameObject __result)
    {
        if (!__0 || !__result || __result == __1) return;
        var id = __0.ItemID;
        if (id != BladeId) return;

        var cloneName = __result.name;
        // Everything after the first underscore is kept. For example, "A_IronSword(Clone)" becomes
        // "-847390_GallantKnightBlade". With no underscore, IndexOf gives -1, so the whole name is
        // kept.
        var suffix = cloneName.Substring(cloneName.IndexOf('_') + 1);
        __result.name = id.ToString(CultureInfo.InvariantCulture) + "_" + suffix
            .Replace("IronSword", "GallantKnightBlade")
            .Replace("(Clone)", "");

        // The rename must come first, because GetItemIDFromName reads the ID from the name. A
        // mismatch means the clone would not be pooled under the blade's ID.
        var visual = __result.GetComponent<ItemVisual>();
        if (!visual || visual.GetItemIDFromName() != id)
        {
            log.LogError("Could not assign the Gallant Knight Blade model to its own visual pool.");
            return;
        }

        var applied = ApplyBladeMaterial(__result);
        if (applied == 0)
            log.LogWarning("No Iron Sword material found on " + __result.name);
        else log.LogInfo("Assigned " + applied + " private Gallant Knight Blade material(s) to item " + id + " on " + __result.name + " (visual pool " + visual.GetItemIDFromName() + ")");
    }

    /// <summary>
    /// Clones each longsword material on every renderer, including inactive ones, and gives the
    /// clone the blade textures. It returns how many slots now carry them.
    /// </summary>
    private static int ApplyBladeMaterial(GameObject model)
    {
        int applied = 0;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (!material) continue;
                if (!material.HasProperty(MainTex) || !material.HasProperty(GenTex) ||
                    !material.HasProperty(NormTex)) continue;
                // A material that already has all three blade textures is counted and not cloned
                // again, so repeated equip checks do not keep creating materials.
                if (material.GetTexture(MainTex) == albedo &&
                    material.GetTexture(GenTex) == surface &&
                    material.GetTexture(NormTex) == normals) { applied++; continue; }
                // StartsWith also matches runtime suffixes such as " (Instance)". Materials with
                // other names are left alone.
                if (!material.name.StartsWith(MaterialName, StringComparison.OrdinalIgnoreCase) &&
                    !material.name.StartsWith(GallantMaterialName, StringComparison.OrdinalIgnoreCase)) continue;

                var bladeMaterial = new Material(material)
                {
                    name = GallantMaterialName
                };
                bladeMaterial.SetTexture(MainTex, albedo);
                bladeMaterial.SetTexture(GenTex, surface);
                bladeMaterial.SetTexture(NormTex, normals);
                materials[i] = bladeMaterial;
                changed = true;
                applied++;
            }
            // Unity returns sharedMaterials as a copy, so the array has to be assigned back for
            // the change to take effect.
            if (changed) renderer.sharedMaterials = materials;
        }
        return applied;
    }

    /// <summary>
    /// Reapplies the materials to the visual actually equipped. It stops with a warning if that
    /// visual came from another item's pool.
    /// </summary>
    private static void CheckEquippedVisual(VisualSlot __instance, Item __0)
    {
        if (!__0 || __0.ItemID != BladeId) return;
        var visual = __instance.CurrentVisual;
        if (!visual) return;
        if (visual.GetItemIDFromName() != BladeId)
        {
            log.LogWarning("Gallant Knight Blade was equipped with a different visual pool: " + visual.name);
            return;
        }
        var applied = ApplyBladeMaterial(visual.gameObject);
        log.LogInfo("Gallant Knight Blade equip check: " + visual.name + " has " + applied + " blade material(s) with its custom color, reflection and normal maps.");
    }

    /// <summary>
    /// Runs after SideLoader applies melee stats. It rebuilds from the Iron Sword prefab instead of
    /// the blade's current values, so repeated application does not compound.
    /// </summary>
    private static void ApplyBladeDamage(Item __0)
    {
        var blade = __0 as Weapon;
        if (!blade || blade.ItemID != BladeId) return;

        var stats = blade.GetComponent<WeaponStats>();
        var ironSword = ResourcesPrefabManager.Instance.GetItemPrefab(IronSwordId);
        var ironStats = ironSword ? ironSword.GetComponent<WeaponStats>() : null;
        if (!stats || !ironStats || ironStats.BaseDamage == null || ironStats.BaseDamage.TotalDamage <= 0f || ironStats.Attacks == null)
        {
            log.LogWarning("Could not find the Iron Sword damage data for Gallant Knight Blade.");
            return;
        }

        var physical = ironStats.BaseDamage.TotalDamage;
        // For example, if the Iron Sword's total is 20, the scale is 30 / 20 = 1.5 and the base
        // damage becomes 30 physical plus 10 fire.
        float physicalScale = BladeDamage / physical;
        var baseDamage = ironStats.BaseDamage.Clone() * physicalScale;
        baseDamage.Add(new DamageType(DamageType.Types.Fire, FireDamage));
        stats.BaseDamage = baseDamage;

        // The array clone is shallow. Each entry is replaced with a new AttackData holding a new
        // list, so the Iron Sword's attack data is not modified.
        var attacks = (WeaponStats.AttackData[])ironStats.Attacks.Clone();
        for (int i = 0; i < attacks.Length; i++)
        {
            var attack = attacks[i];
            if (attack == null || attack.Damage == null || attack.Damage.Count == 0) continue;

            var damage = new List<float>(attack.Damage);
            for (int j = 0; j < damage.Count; j++)
                if (damage[j] >= 0f) damage[j] *= physicalScale;
            var hit = attack.Damage[0];
            // Fire per attack follows the first entry. With a physical total of 20 and a first
            // entry of 20, the list [20] becomes [30, 10]. A negative first entry is appended as
            // is.
            damage.Add(hit < 0f ? hit : FireDamage * hit / physical);
            attacks[i] = new WeaponStats.AttackData
            {
                Damage = damage,
                Knockback = attack.Knockback,
                StamCost = attack.StamCost,
                AttackSpeed = attack.AttackSpeed
            };
        }
        stats.Attacks = attacks;
        // Called after both BaseDamage and Attacks are replaced, so anything it derives sees the
        // new values.
        blade.InitCachedInfos();
        log.LogInfo("Gallant Knight Blade base damage: " + blade.GetBaseDamageOfType(DamageType.Types.Physical) + " physical + " + blade.GetBaseDamageOfType(DamageType.Types.Fire) + " fire. Impact: " + stats.Impact + ". Attack speed: " + stats.AttackSpeed + ".");
    }

    /// <summary>
    /// Returns a display name for a recognised blacksmith, or null. It matches the scene name plus
    /// the merchant's HolderUID.
    /// </summary>
    private static string TargetBlacksmith(Merchant merchant)
    {
        if (!merchant) return null;
        var id = merchant.HolderUID;
        switch (merchant.gameObject.scene.name)
        {
        case "CierzoNewTerrain": return id == BlacksmithId ? "Loud-Hammer" : null;
        case "Berg": return id == BlacksmithId ? "Quikiza" : null;
        case "Levant": return id == BlacksmithId || id == TokugaNormalPriceId ? "Tokuga" : null;
        case "Monsoon": return id == BlacksmithId ? "Vyzyrinthrix" : null;
        case "Harmattan": return id == HowardBrockId ? "Howard Brock" : null;
        case "NewSirocco":
            // In this scene, any ancestor named BlacksmithMerchant_Dialog is enough, whatever the
            // UID.
            for (var parent = merchant.transform; parent; parent = parent.parent)
                if (parent.name == "BlacksmithMerchant_Dialog") return "Sal Dumas";
            return id == SalDumasId ? "Sal Dumas" : null;
        default: return null;
        }
    }

    private static void SetBlacksmithPrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
    {
        // Only the blade sold by a recognised blacksmith is repriced.
        if (__instance.ItemID != BladeId || TargetBlacksmith(__1) == null) return;
        // When the third argument is false and the character resells before its rebuy limit
        // expires, the original price is kept.
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime &&
            __instance.PreviousOwnerUID == __0.UID) return;
        __result = ShopPrice;
    }

    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out string __state)
    {
        // Only the master client or an offline game, with a refresh actually due, passes a name to
        // AfterRestock. Otherwise the postfix sees null and does nothing.
        __state = !PhotonNetwork.isNonMasterClientInRoom && EnvironmentConditions.GameTime >= ___m_nextRefreshTime
            ? TargetBlacksmith(__instance.Merchant) : null;
    }
    private static Item FindStock(MerchantPouch pouch)
    {
        // Ignores items that are null or pending destruction, so a copy being removed does not
        // count as stock.
        return pouch.GetItemsFromID(BladeId).Find(item => item && !item.IsPendingDestroy);
    }

    private static Item EnsureStock(MerchantPouch pouch)
    {
        var item = FindStock(pouch);
        // Returns existing stock, or null if the blade prefab is not registered, so nothing is
        // generated.
        if (item || !ResourcesPrefabManager.Instance.GetItemPrefab(BladeId)) return item;
        // Drops exactly one copy into the pouch, then searches again to return the actual
        // instance.
        new SL_ItemDrop { DroppedItemID = BladeId, MinQty = 1, MaxQty = 1 }.GenerateDrop(pouch.transform);
        return FindStock(pouch);
    }

    private static void AfterRestock(MerchantPouch __instance, string __state)
    {
        if (__state != null && EnsureStock(__instance))
            log.LogInfo(__state + " restocked Gallant Knight Blade.");
    }

    /// <summary>
    /// Seeds the first copy when shopping starts, which covers saves whose shop will not refresh
    /// soon. The key is per host character, scene and merchant.
    /// </summary>
    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1)
    {
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom) return;
        var name = TargetBlacksmith(__instance);
        if (name == null) return;
        var pouch = __instance.MerchantPouch;
        var host = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !host) return;
        var key = host.UID + ":" + __instance.gameObject.scene.name + ":" + __instance.HolderUID;
        // A shop is recorded only after a copy is confirmed, so a failed attempt is retried on the
        // next visit.
        if (seededInventoryKeys.Contains(key)) return;
        var item = EnsureStock(pouch);
        if (!item) { log.LogWarning(name + " did not receive Gallant Knight Blade."); return; }
        log.LogInfo(name + " shop confirmed " + item.Name + " (" + BladeId + ") at " + item.GetBuyValue(__1, __instance, true) + " silver.");
        seededInventoryKeys.Add(key);
        // Writes the whole set back to the config entry as comma-joined keys, which Awake splits
        // again on the next load.
        seededInventories.Value = string.Join(",", seededInventoryKeys);
    }
}
