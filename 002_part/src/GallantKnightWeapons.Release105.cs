/*
 * Gives six custom weapons a recolored look, fixed damage, fixed blacksmith prices and guaranteed
 * blacksmith stock, using Harmony patches on the game and on SideLoader that all look up the
 * static Designs table by item id. Awake fills that table and installs the patches. The visual
 * patches copy matching materials onto the weapon models and swap in embedded textures. The damage
 * patch rescales the base weapon's stats. The shop patches price, restock and seed the chosen
 * blacksmiths, recording seeded shops in a config entry so that each save's shop gets its initial
 * stock once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

[BepInPlugin(PluginId, "Gallant Knight Weapons", "1.0.5")]
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class GallantKnightWeapons : BaseUnityPlugin
{
    private const string PluginId = "local.welvera.gallantknightweapons";
    /// <summary>
    /// Negative custom item ids for the six weapons. They are the keys of Designs and are compared
    /// against Item.ItemID in every patch.
    /// </summary>
    private const int AxeId = -847395;
    private const int GreatswordId = -847396;
    private const int MaceId = -847397;
    private const int SpearId = -847398;
    private const int BowId = -847399;
    private const int PistolId = -847400;
    private const int FireReloadSkillId = 8200600;
    /// <summary>
    /// Merchant HolderUID values compared in TargetBlacksmith; one id is reused across several
    /// towns and is told apart by scene name.
    /// </summary>
    private const string BlacksmithId = "3Rx_R0XDLUmYaNWm66SVCQ";
    private const string TokugaNormalPriceId = "EYhBqM653UGhDd5kcdMFXg";
    private const string HowardBrockId = "Zdg-qTDRa0-qOzzNSbtvzg";
    private const string SalDumasId = "QyJwLKySB0epxpEG3EBICQ";
    /// <summary>
    /// Cached shader property ids for the albedo, surface and normal slots that ApplyFinish
    /// requires and replaces.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    private static readonly int NormTex = Shader.PropertyToID("_NormTex");
    private static readonly Dictionary<int, WeaponDesign> Designs = new Dictionary<int, WeaponDesign>();
    private static BepInEx.Configuration.ConfigEntry<string> seededInventories;
    /// <summary>
    /// In-memory copy of the comma-separated SeededStock config value. Keys have the form
    /// hostUID:scene:holderUID:itemId and are written back whenever SeedExistingStock adds one.
    /// </summary>
    private static HashSet<string> seededInventoryKeys;
    private static ManualLogSource log;

    /// <summary>
    /// Per-weapon recipe: the base item whose prefab supplies damage data, the model name used to
    /// rename clones, target physical and fire damage, the shop price and one finish per material
    /// to recolor.
    /// </summary>
    private sealed class WeaponDesign
    {
        public readonly int BaseItemId;
        public readonly string ModelName;
        public readonly float Physical;
        public readonly float Fire;
        public readonly int Price;
        public readonly Finish[] Finishes;

        public WeaponDesign(int baseItemId, string modelName, float physical, float fire, int price, params Finish[] finishes)
        {
            BaseItemId = baseItemId;
            ModelName = modelName;
            Physical = physical;
            Fire = fire;
            Price = price;
            Finishes = finishes;
        }
    }

    /// <summary>
    /// One material replacement: donor material name prefix, new material name and three textures
    /// loaded from embedded resources when the Finish is constructed.
    /// </summary>
    private sealed class Finish
    {
        public readonly string DonorMaterial, MaterialName;
        public readonly Texture2D Albedo, Surface, Normal;

        public Finish(string resource, string donorMaterial)
        {
            DonorMaterial = donorMaterial;
            MaterialName = "mat_GallantKnight" + resource;
            Albedo = LoadTexture(resource + "Albedo", false);
            Surface = LoadTexture(resource + "Surface", true);
            Normal = LoadTexture(resource + "Normal", true);
        }

        /// <summary>
        /// Accepts the donor material and also an already replaced copy, because the copy is
        /// renamed to MaterialName; without the second test a re-checked model would be counted as
        /// missing its material.
        /// </summary>
        public bool Matches(Material material)
        {
            return material.name.StartsWith(DonorMaterial, StringComparison.OrdinalIgnoreCase) ||
                material.name.StartsWith(MaterialName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The config is read before the SideLoader lookup, but if CloneAndSetVisuals is missing Awake
    /// returns before filling Designs or patching anything, so the mod stays inert.
    /// </summary>
    private void Awake()
    {
        log = Logger;
        seededInventories = Config.Bind("Blacksmiths", "SeededStock", "",
            "Internal record of saves where the initial Gallant Knight weapon stock has been added.");
        // Splits the stored value on commas, dropping empty pieces, so the default empty string
        // gives an empty set.
        seededInventoryKeys = new HashSet<string>(seededInventories.Value.Split(new[] { ',' },
            StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        MethodInfo clone = AccessTools.Method(AccessTools.TypeByName("SideLoader.CustomItemVisuals"),
            "CloneAndSetVisuals");
        if (clone == null) { log.LogError("Could not find SideLoader's visual cloning method."); return; }

        Designs.Add(AxeId, new WeaponDesign(2010000, "GallantKnightAxe", 34f, 10f, 12000,
            new Finish("Axe", "mat_itm_hugeSword")));
        Designs.Add(GreatswordId, new WeaponDesign(2100080, "GallantKnightGreatsword", 42f, 12f, 15000,
            new Finish("GreatswordBlade", "mat_itm_hugeSword"),
            new Finish("GreatswordHilt", "mat_env_atlasCommonObjects")));
        Designs.Add(MaceId, new WeaponDesign(2020010, "GallantKnightMace", 35f, 9f, 11000,
            new Finish("Mace", "mat_itm_hugeSword")));
        Designs.Add(SpearId, new WeaponDesign(2130110, "GallantKnightSpear", 36f, 8f, 11500,
            new Finish("Spear", "mat_env_atlasCommonObjects")));
        Designs.Add(BowId, new WeaponDesign(2200135, "GallantKnightBow", 41f, 9f, 15000,
            new Finish("Bow", "mat_itm_WeaponDamasceneLegacy")));
        Designs.Add(PistolId, new WeaponDesign(5110100, "GallantKnightPistol", 60f, 16f, 14500,
            new Finish("Pistol", "mat_itm_atlasPistolA")));

        Harmony harmony = new Harmony(PluginId);
        harmony.Patch(clone, postfix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(RecolorClone)));
        // Runs last among postfixes so the equipped visual is checked after other mods have
        // finished positioning it.
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), nameof(VisualSlot.PositionVisuals), new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(CheckEquippedVisual)) { priority = Priority.Last });
        // The same ApplyDamage postfix serves melee and projectile weapons; it filters by item id
        // itself.
        harmony.Patch(AccessTools.Method(typeof(SideLoader.SL_MeleeWeapon), nameof(SideLoader.SL_MeleeWeapon.ApplyToItem),
            new[] { typeof(Item) }), postfix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(ApplyDamage)));
        harmony.Patch(AccessTools.Method(typeof(SideLoader.SL_ProjectileWeapon), nameof(SideLoader.SL_ProjectileWeapon.ApplyToItem),
            new[] { typeof(Item) }), postfix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(ApplyDamage)));
        // Priority.Last lets this price override win over any earlier postfix changing the buy
        // value.
        harmony.Patch(AccessTools.Method(typeof(Item), nameof(Item.GetBuyValue),
            new[] { typeof(Character), typeof(Merchant), typeof(bool) }),
            postfix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(SetBlacksmithPrice)) { priority = Priority.Last });
        // The prefix decides whether a real restock is due and passes the blacksmith name to the
        // postfix through __state.
        harmony.Patch(AccessTools.Method(typeof(MerchantPouch), "RefreshInventory",
            new[] { typeof(Dropable) }),
            prefix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(BeforeRestock)),
            postfix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(AfterRestock)));
        harmony.Patch(AccessTools.Method(typeof(Merchant), "OnReceiveConfirmStartShopping",
            new[] { typeof(bool), typeof(Character) }),
            prefix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(SeedExistingStock)));
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.CastSpell), new[] {
            typeof(Character.SpellCastType), typeof(GameObject), typeof(Character.SpellCastModifier), typeof(int), typeof(float)
        }), prefix: new HarmonyMethod(typeof(GallantKnightWeapons), nameof(InstantPistolReload)));
    }

    /// <summary>
    /// Harmony fills __0 to __2 with the first three CastSpell arguments and ___m_nextAttackAllowed
    /// with the private field of that name. Returning false skips the original cast and makes
    /// __result the call's result.
    /// </summary>
    private static bool InstantPistolReload(
        Character __instance, Character.SpellCastType __0, GameObject __1, Character.SpellCastModifier __2,
        int ___m_nextAttackAllowed, ref bool __result)
    {
        // Returning true lets the game handle every cast that isn't this pistol's Fire/Reload
        // skill, and that skill's cast while the pistol is loaded, which fires it.
        if (__0 != Character.SpellCastType.BowReload || __1 == null) return true;
        ProjectileWeapon pistol = __instance.LeftHandWeapon as ProjectileWeapon;
        if (pistol == null || pistol.ItemID != PistolId) return true;
        PistolSkill skill = __1.GetComponent<PistolSkill>();
        if (skill == null || skill.ItemID != FireReloadSkillId || !pistol.NeedReload) return true;
        // Repeats the conditions under which a cast would be allowed: not already casting, and
        // either free locomotion while not preparing to sleep, or an aimed cast while the
        // attack-allowed counter is positive.
        bool canUseSkill = !__instance.IsCasting &&
            ((__instance.InLocomotion && __instance.NextIsLocomotion && !__instance.PreparingToSleep) ||
            (__2 == Character.SpellCastModifier.Aim && ___m_nextAttackAllowed > 0));
        if (!canUseSkill || !pistol.CanBeLoaded())
        {
            // A refused reload still suppresses the original cast and clears LastUsedSkill, so the
            // game does not attempt its own slower reload.
            __instance.LastUsedSkill = null;
            __result = false;
            return false;
        }
        pistol.InstantLoadWeapon();
        // Success is reported only if loading actually left ammunition in the pistol.
        __result = !pistol.IsEmpty;
        __instance.LastUsedSkill = null;
        if (__result) log.LogInfo("Gallant Knight Pistol reloaded instantly through Fire/Reload.");
        return false;
    }

    /// <summary>
    /// The 2x2 texture is a placeholder that LoadImage resizes. linear is true for surface and
    /// normal maps, which hold data, and false for albedo, which is sRGB color. The resource name
    /// must match the embedded resource exactly.
    /// </summary>
    private static Texture2D LoadTexture(string resource, bool linear)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        texture.name = "GallantKnight" + resource;
        texture.anisoLevel = 4;
        using (Stream stream = typeof(GallantKnightWeapons).Assembly.GetManifestResourceStream(resource))
        using (MemoryStream data = new MemoryStream())
        {
            stream.CopyTo(data);
            // The third argument marks the texture non-readable after upload, freeing its CPU-side
            // copy.
            if (!ImageConversion.LoadImage(texture, data.ToArray(), true))
                throw new InvalidDataException("Could not decode " + resource);
        }
        return texture;
    }

    /// <summary>
    /// Postfix on SideLoader's CloneAndSetVisuals. __result equal to __1 means no new clone was
    /// made, and recoloring it would alter the shared source model.
    /// </summary>
    private static void RecolorClone(Item __0, GameObject __1, GameObject __result)
    {
        WeaponDesign design;
        if (__0 == null || __result == null || __result == __1 || !Designs.TryGetValue(__0.ItemID, out design)) return;
        // For the axe this gives "-847395_GallantKnightAxe_v", so the name starts with the item id
        // that CheckVisual then reads back.
        __result.name = __0.ItemID.ToString(CultureInfo.InvariantCulture) + "_" + design.ModelName + "_v";
        CheckVisual(__0.ItemID, __result.GetComponent<ItemVisual>(), design, "prefab");
    }

    private static void CheckEquippedVisual(VisualSlot __instance, Item __0)
    {
        WeaponDesign design;
        if (__0 != null && __instance.CurrentVisual && Designs.TryGetValue(__0.ItemID, out design))
            CheckVisual(__0.ItemID, __instance.CurrentVisual, design, "equip");
    }

    /// <summary>
    /// stage labels the log line: "prefab" for the cloned model and "equip" for the visual in a
    /// slot. A warning is logged if the visual's name id does not match or if fewer materials
    /// matched than the design has finishes.
    /// </summary>
    private static void CheckVisual(int id, ItemVisual visual, WeaponDesign design, string stage)
    {
        if (visual == null || visual.GetItemIDFromName() != id)
        {
            log.LogWarning(design.ModelName + " " + stage + " check: unexpected visual pool.");
            return;
        }
        int count = ApplyFinish(visual.gameObject, design);
        if (count < design.Finishes.Length)
        {
            log.LogWarning(design.ModelName + " " + stage + " check: missing a weapon material on " + visual.name + ".");
            return;
        }
        log.LogInfo(design.ModelName + " " + stage + " check: " + visual.name + " has " + count +
            " private material(s) with custom color, reflection and normal maps.");
    }

    /// <summary>
    /// Returns how many material slots matched a finish, including those already carrying the
    /// finish textures. Because of this, repeated calls are harmless and still count toward
    /// CheckVisual's total.
    /// </summary>
    private static int ApplyFinish(GameObject model, WeaponDesign design)
    {
        int count = 0;
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials is read as an array copy, so edits take effect only when the array
            // is assigned back.
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material original = materials[i];
                if (original == null || !original.HasProperty(MainTex) ||
                    !original.HasProperty(GenTex) || !original.HasProperty(NormTex)) continue;
                // The first finish whose name prefix matches wins, so finish order matters when
                // two finishes could match one material.
                Finish finish = Array.Find(design.Finishes, entry => entry.Matches(original));
                if (finish == null) continue;
                count++;
                // Skipping slots that already hold all three textures stops a new Material being
                // created every time the visual is checked.
                if (original.GetTexture(MainTex) == finish.Albedo && original.GetTexture(GenTex) == finish.Surface &&
                    original.GetTexture(NormTex) == finish.Normal) continue;
                // Copies the original material so the donor material, shared by other game items,
                // is left unchanged.
                Material material = new Material(original);
                material.name = finish.MaterialName;
                material.SetTexture(MainTex, finish.Albedo);
                material.SetTexture(GenTex, finish.Surface);
                material.SetTexture(NormTex, finish.Normal);
                material.DisableKeyword("_DETAIL");
                material.DisableKeyword("_DETAIL_ALBEDO");
                material.DisableKeyword("_DETAIL_TEXTURED");
                material.DisableKeyword("_SPEC_COLOR");
                // Only the bow and pistol designs have their emission texture blacked out and its
                // keywords turned off.
                if (design.BaseItemId == 2200135 || design.BaseItemId == 5110100)
                {
                    if (material.HasProperty("_EmissionTex"))
                    {
                        material.SetTexture("_EmissionTex", Texture2D.blackTexture);
                        material.DisableKeyword("_EMISSION");
                        material.DisableKeyword("_EMISSION_TEXTURED");
                    }
                }
                material.EnableKeyword("_NORMALMAP");
                material.EnableKeyword("_SPECGLOSSMAP");
                material.SetFloat("_SpecBoost", 0.015f);
                material.SetFloat("_GlossMin", 0.035f);
                material.SetFloat("_SmoothMin", 0.035f);
                materials[i] = material;
                changed = true;
            }
            if (changed) renderer.sharedMaterials = materials;
        }
        return count;
    }

    /// <summary>
    /// Postfix on SideLoader's ApplyToItem. It replaces the weapon's damage with the base weapon's
    /// stats scaled to the design's physical value, plus a fire component. The base weapon must
    /// have exactly one damage entry, which must be positive physical damage.
    /// </summary>
    private static void ApplyDamage(Item __0)
    {
        Weapon weapon = __0 as Weapon;
        WeaponDesign design;
        if (weapon == null || !Designs.TryGetValue(weapon.ItemID, out design)) return;
        WeaponStats clone = weapon.GetComponent<WeaponStats>();
        Item model = ResourcesPrefabManager.Instance.GetItemPrefab(design.BaseItemId);
        WeaponStats source = model != null ? model.GetComponent<WeaponStats>() : null;
        if (clone == null || source == null || source.BaseDamage == null || source.BaseDamage.Count != 1 ||
            source.BaseDamage[0].Type != DamageType.Types.Physical || source.BaseDamage.TotalDamage <= 0f ||
            source.Attacks == null)
        {
            log.LogWarning("Could not find the base weapon damage data for " + design.ModelName + ".");
            return;
        }
        float sourceTotal = source.BaseDamage.TotalDamage;
        // Example: base total 40 and design physical 34 give scale 0.85, so base damage becomes 34
        // physical plus 10 fire for the axe.
        float physicalScale = design.Physical / sourceTotal;
        DamageList damage = source.BaseDamage.Clone() * physicalScale;
        damage.Add(new DamageType(DamageType.Types.Fire, design.Fire));
        clone.BaseDamage = damage;
        // Clones the base attack array so the base prefab's own array is not modified when entries
        // are replaced.
        WeaponStats.AttackData[] attacks = (WeaponStats.AttackData[])source.Attacks.Clone();
        for (int i = 0; i < attacks.Length; i++)
        {
            WeaponStats.AttackData attack = attacks[i];
            if (attack != null && attack.Damage != null && attack.Damage.Count > 0)
            {
                float baseValue = attack.Damage[0];
                List<float> range;
                // With base 40, an attack value of 50 becomes the pair 42.5 and 10*50/40 = 12.5. A
                // negative first value is kept as the pair (value, value).
                if (!(baseValue < 0f))
                    range = new List<float> { baseValue * physicalScale, design.Fire * baseValue / sourceTotal };
                else
                    range = new List<float> { baseValue, baseValue };
                attacks[i] = new WeaponStats.AttackData
                {
                    Damage = range,
                    Knockback = attack.Knockback, StamCost = attack.StamCost, AttackSpeed = attack.AttackSpeed
                };
            }
        }
        clone.Attacks = attacks;
        // Rebuilds the weapon's cached values so the new BaseDamage and Attacks are used.
        weapon.InitCachedInfos();
        log.LogInfo(weapon.Name + " base damage: " + weapon.GetBaseDamageOfType(DamageType.Types.Physical) +
            " physical + " + weapon.GetBaseDamageOfType(DamageType.Types.Fire) + " fire. Impact: " +
            clone.Impact + ". Attack speed: " + clone.AttackSpeed + ".");
    }

    /// <summary>
    /// Returns a blacksmith display name used in logs, or null when the merchant is not one of the
    /// targeted shops. Callers treat null as "leave this merchant alone".
    /// </summary>
    private static string TargetBlacksmith(Merchant merchant)
    {
        if (merchant == null) return null;
        string uid = merchant.HolderUID;
        switch (merchant.gameObject.scene.name)
        {
            case "CierzoNewTerrain": return uid == BlacksmithId ? "Loud-Hammer" : null;
            case "Berg": return uid == BlacksmithId ? "Quikiza" : null;
            case "Levant":
                return uid == BlacksmithId || uid == TokugaNormalPriceId
                    ? "Tokuga"
                    : null;
            case "Monsoon": return uid == BlacksmithId ? "Vyzyrinthrix" : null;
            case "Harmattan": return uid == HowardBrockId ? "Howard Brock" : null;
            case "NewSirocco":
                // In this scene, any ancestor named BlacksmithMerchant_Dialog marks the shop
                // before the UID check is tried.
                Transform item = merchant.transform;
                while (item != null)
                {
                    if (item.name == "BlacksmithMerchant_Dialog")
                        return "Sal Dumas";
                    item = item.parent;
                }
                return uid == SalDumasId ? "Sal Dumas" : null;
            default: return null;
        }
    }

    /// <summary>
    /// __2 is the GetBuyValue boolean argument; the early return below keeps the game's value only
    /// when it is false.
    /// </summary>
    private static void SetBlacksmithPrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
    {
        int id = __instance.ItemID;
        if (!Designs.ContainsKey(id) || TargetBlacksmith(__1) == null) return;
        // Preserve the game's sell-back price while a purchase is refundable.
        // All other listings use the forge's announced price.
        if (!__2 && __0 != null && EnvironmentConditions.GameTime < __instance.RebuyLimitTime &&
            __instance.PreviousOwnerUID == __0.UID) return;
        __result = Designs[id].Price;
    }

    /// <summary>
    /// Only the host or a single-player game restocks, and only when game time has reached the
    /// pouch's next refresh time, which the original method is about to act on.
    /// </summary>
    private static void BeforeRestock(
        MerchantPouch __instance, double ___m_nextRefreshTime, out string __state)
    {
        __state = !PhotonNetwork.isNonMasterClientInRoom &&
            EnvironmentConditions.GameTime >= ___m_nextRefreshTime
            ? TargetBlacksmith(__instance.Merchant) : null;
    }

    private static Item FindStock(MerchantPouch pouch, int id)
    {
        // Ignores items already queued for destruction, such as ones just sold or cleared.
        return pouch.GetItemsFromID(id).Find(item => item && !item.IsPendingDestroy);
    }

    private static Item EnsureStock(MerchantPouch pouch, int id)
    {
        Item stock = FindStock(pouch, id);
        // Nothing is generated if stock already exists or the prefab is not registered, which
        // avoids duplicates and drops of unknown ids.
        if (stock || !ResourcesPrefabManager.Instance.GetItemPrefab(id)) return stock;
        new SideLoader.SL_ItemDrop { DroppedItemID = id, MinQty = 1, MaxQty = 1 }.GenerateDrop(pouch.transform);
        return FindStock(pouch, id);
    }

    /// <summary>
    /// Runs after the original refresh so items it removed are put back. Each design id is ensured
    /// once.
    /// </summary>
    private static void AfterRestock(MerchantPouch __instance, string __state)
    {
        if (__state == null) return;
        foreach (int id in Designs.Keys)
        {
            if (EnsureStock(__instance, id))
                log.LogInfo(__state + " restocked Gallant Knight weapon " + id + ".");
        }
    }

    /// <summary>
    /// Prefix on the shopping confirmation. On the host, when shopping is accepted, it adds each
    /// design missing from a targeted shop once per save, then persists the keys so later visits do
    /// not add more.
    /// </summary>
    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1)
    {
        if (!__0 || __1 == null || PhotonNetwork.isNonMasterClientInRoom) return;
        string holder = TargetBlacksmith(__instance);
        if (holder == null) return;
        MerchantPouch pouch = __instance.MerchantPouch;
        Character host = CharacterManager.Instance.GetWorldHostCharacter();
        if (pouch == null || host == null) return;
        // The host character's UID separates saves, and scene plus HolderUID separates shops, so
        // one blacksmith can be seeded in several saves.
        string saveShop = host.UID + ":" + __instance.gameObject.scene.name + ":" + __instance.HolderUID;
        bool completeSaveAlreadyReceived = seededInventoryKeys.Contains(saveShop);
        bool changed = false;
        foreach (int id in Designs.Keys)
        {
            string key = saveShop + ":" + id.ToString(CultureInfo.InvariantCulture);
            if (seededInventoryKeys.Contains(key)) continue;
            // If the per-shop key without an item id is in the set, the axe and greatsword are
            // treated as already given.
            if (completeSaveAlreadyReceived && (id == AxeId || id == GreatswordId)) continue;
            Item stock = EnsureStock(pouch, id);
            if (!stock)
            {
                log.LogWarning(holder + " did not receive Gallant Knight weapon " + id + ".");
                continue;
            }
            log.LogInfo(holder + " shop confirmed " + stock.Name + " (" + id + ") at " +
                stock.GetBuyValue(__1, __instance, true) + " silver.");
            // The key is recorded only when stock was found or created, so a failed drop is
            // retried on the next visit.
            seededInventoryKeys.Add(key);
            changed = true;
        }
        if (changed) seededInventories.Value = string.Join(",", seededInventoryKeys);
    }
}
