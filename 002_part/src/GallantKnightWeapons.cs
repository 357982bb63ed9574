/*
 * Registers six weapon designs keyed by custom item ID, then uses Harmony to hook game and
 * SideLoader methods so items with those IDs get rescaled damage, retextured visuals, fixed prices
 * and guaranteed stock at chosen blacksmiths. Item setup from SideLoader feeds ApplyDamage, while
 * cloned and equipped visuals pass through CheckVisual into ApplyFinish. Pricing, restock and
 * first-visit seeding all ask TargetBlacksmith whether a merchant counts, and the seeding records
 * are saved in a config entry. The pistol load, shot and cast hooks share one GallantPistolCycle
 * per weapon instance, so instant reloads work until six shots lock the cycle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(PluginId, "Gallant Knight Weapons", "1.0.11")]
public sealed class GallantKnightWeapons : BaseUnityPlugin
{
    private const string PluginId = "ralnelin.gallantv2.gallantknightweapons";
    /// <summary>
    /// Custom item IDs; every hook compares Item.ItemID against these keys through Designs.
    /// </summary>
    private const int AxeId = -847395;
    private const int GreatswordId = -847396;
    private const int MaceId = -847397;
    private const int SpearId = -847398;
    private const int BowId = -847399;
    private const int PistolId = -847400;
    /// <summary>
    /// ItemID of the skill whose casts InstantPistolReload intercepts when the pistol is in the
    /// left hand.
    /// </summary>
    private const int FireReloadSkillId = 8200600;
    /// <summary>
    /// Keyed weakly by weapon instance, so a cycle lives only as long as its weapon object and is
    /// created empty on first lookup.
    /// </summary>
    private static readonly ConditionalWeakTable<ProjectileWeapon, GallantPistolCycle>
        PistolCycles = new ConditionalWeakTable<ProjectileWeapon, GallantPistolCycle>();
    /// <summary>
    /// Merchant HolderUID values compared in TargetBlacksmith; BlacksmithId is shared by several
    /// scenes and told apart there by scene name.
    /// </summary>
    private const string BlacksmithId = "3Rx_R0XDLUmYaNWm66SVCQ";
    private const string TokugaNormalPriceId = "EYhBqM653UGhDd5kcdMFXg";
    private const string HowardBrockId = "Zdg-qTDRa0-qOzzNSbtvzg";
    private const string SalDumasId = "QyJwLKySB0epxpEG3EBICQ";
    /// <summary>
    /// Shader property IDs are cached once so the per-material checks in ApplyFinish avoid string
    /// lookups.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    private static readonly int NormTex = Shader.PropertyToID("_NormTex");
    /// <summary>
    /// Filled in Awake; any item whose ID is not a key here is ignored by every hook.
    /// </summary>
    private static readonly Dictionary<int, WeaponDesign> Designs =
        new Dictionary<int, WeaponDesign>();
    private static ConfigEntry<string> seededInventories;
    /// <summary>
    /// In-memory copy of the comma-joined config value; entries are written back only when
    /// SeedExistingStock adds one.
    /// </summary>
    private static HashSet<string> seededInventoryKeys;
    private static ManualLogSource log;

    /// <summary>
    /// Holds a design's target physical total, added fire, fixed shop price, base item whose stats
    /// are rescaled, and one Finish per material to replace.
    /// </summary>
    private sealed class WeaponDesign
    {
        public readonly int BaseItemId;
        public readonly string ModelName;
        public readonly float Physical;
        public readonly float Fire;
        public readonly int Price;
        public readonly Finish[] Finishes;

        public WeaponDesign(int baseItemId, string modelName, float physical, float fire, int price,
                            params Finish[] finishes)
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
    /// Loads its three textures once at construction; MaterialName becomes, for example,
    /// "mat_GallantKnightAxe" for the resource "Axe".
    /// </summary>
    private sealed class Finish
    {
        public readonly string DonorMaterial;
        public readonly string MaterialName;
        public readonly Texture2D Albedo;
        public readonly Texture2D Surface;
        public readonly Texture2D Normal;

        public Finish(string resource, string donorMaterial)
        {
            DonorMaterial = donorMaterial;
            MaterialName = "mat_GallantKnight" + resource;
            Albedo = LoadTexture(resource + "Albedo", false);
            Surface = LoadTexture(resource + "Surface", true);
            Normal = LoadTexture(resource + "Normal", true);
        }

        /// <summary>
        /// Accepts both the donor prefix and this finish's own name, so a material that was already
        /// replaced is still recognized and counted on later checks.
        /// </summary>
        public bool Matches(Material material)
        {
            return material.name.StartsWith(
                DonorMaterial, StringComparison.OrdinalIgnoreCase) ||
                material.name.StartsWith(
                    MaterialName, StringComparison.OrdinalIgnoreCase);
        }
    }

    void Awake()
    {
        log = Logger;
        // The default is empty, and Split with RemoveEmptyEntries then yields an empty set.
        seededInventories = Config.Bind("Blacksmiths", "SeededStock", "",
            "Internal record of saves where the initial Gallant Knight weapon stock has been added.");
        seededInventoryKeys = new HashSet<string>(
            seededInventories.Value.Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);

        // If this SideLoader method is missing, Awake returns before any design is registered or
        // patch applied, so the mod does nothing.
        MethodInfo cloneVisuals = AccessTools.Method(
            AccessTools.TypeByName("SideLoader.CustomItemVisuals"),
            "CloneAndSetVisuals");
        if (cloneVisuals == null)
        {
            log.LogError("Could not find SideLoader's visual cloning method.");
            return;
        }

        // Constructing a Finish decodes its textures right away; a decode failure throws out of
        // Awake before any patch is applied.
        Designs.Add(AxeId, new WeaponDesign(
            2010000, "GallantKnightAxe", 42, 10, 5000,
            new Finish("Axe", "mat_itm_hugeSword")));
        // Two finishes mean CheckVisual expects at least two matching material slots on the
        // greatsword model.
        Designs.Add(GreatswordId, new WeaponDesign(
            2100080, "GallantKnightGreatsword", 50, 12, 5000,
            new Finish("GreatswordBlade", "mat_itm_hugeSword"),
            new Finish("GreatswordHilt", "mat_env_atlasCommonObjects")));
        Designs.Add(MaceId, new WeaponDesign(
            2020010, "GallantKnightMace", 43, 9, 5000,
            new Finish("Mace", "mat_itm_hugeSword")));
        Designs.Add(SpearId, new WeaponDesign(
            2130110, "GallantKnightSpear", 44, 8, 5000,
            new Finish("Spear", "mat_env_atlasCommonObjects")));
        Designs.Add(BowId, new WeaponDesign(
            2200135, "GallantKnightBow", 49, 9, 5000,
            new Finish("Bow", "mat_itm_WeaponDamasceneLegacy")));
        Designs.Add(PistolId, new WeaponDesign(
            5110100, "GallantKnightPistol", 68, 16, 5500,
            new Finish("Pistol", "mat_itm_atlasPistolA")));

        var harmony = new Harmony(PluginId);
        // The shared prefix stores RemainingShots in __state before the original runs, so each
        // postfix can compare before and after.
        harmony.Patch(AccessTools.Method(typeof(WeaponLoadout), "ReduceShotAmount", new[] {
            typeof(bool)
        }), prefix: new HarmonyMethod(typeof(GallantKnightWeapons), "RecordRemainingShots"),
           postfix: new HarmonyMethod(typeof(GallantKnightWeapons), "CountPistolShot"));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(WeaponLoadoutItem), "Load", new[] {
            typeof(bool)
        }), prefix: new HarmonyMethod(typeof(GallantKnightWeapons), "RecordRemainingShots"),
           postfix: new HarmonyMethod(typeof(GallantKnightWeapons), "AfterPistolLoad"));
        harmony.Patch(cloneVisuals, postfix: new HarmonyMethod(
            typeof(GallantKnightWeapons), "RecolorClone"));
        // Runs last so the finish is applied after other postfixes have positioned or swapped the
        // visual.
        harmony.Patch(AccessTools.Method(
            typeof(VisualSlot), "PositionVisuals", new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(GallantKnightWeapons), "CheckEquippedVisual") {
                priority = Priority.Last
            });
        harmony.Patch(AccessTools.Method(
            typeof(SL_MeleeWeapon), "ApplyToItem", new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(GallantKnightWeapons), "ApplyDamage"));
        harmony.Patch(AccessTools.Method(
            typeof(SL_ProjectileWeapon), "ApplyToItem", new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(GallantKnightWeapons), "ApplyDamage"));
        // Runs last so this fixed price overrides any value that other postfixes set.
        harmony.Patch(AccessTools.Method(
            typeof(Item), "GetBuyValue", new[] {
                typeof(Character), typeof(Merchant), typeof(bool)
            }), postfix: new HarmonyMethod(typeof(GallantKnightWeapons), "SetBlacksmithPrice") {
                priority = Priority.Last
            });
        harmony.Patch(AccessTools.Method(
            typeof(MerchantPouch), "RefreshInventory", new[] { typeof(Dropable) }),
            prefix: new HarmonyMethod(typeof(GallantKnightWeapons), "BeforeRestock"),
            postfix: new HarmonyMethod(typeof(GallantKnightWeapons), "AfterRestock"));
        harmony.Patch(AccessTools.Method(
            typeof(Merchant), "OnReceiveConfirmStartShopping", new[] {
                typeof(bool), typeof(Character)
            }), postfix: new HarmonyMethod(typeof(GallantKnightWeapons), "SeedExistingStock"));
        harmony.Patch(AccessTools.Method(
            typeof(Character), "CastSpell", new[] {
                typeof(Character.SpellCastType), typeof(GameObject),
                typeof(Character.SpellCastModifier), typeof(int), typeof(float)
            }), prefix: new HarmonyMethod(typeof(GallantKnightWeapons), "InstantPistolReload"));
    }

    /// <summary>
    /// Returning true lets CastSpell run normally; returning false skips it and __result becomes
    /// the cast's outcome.
    /// </summary>
    private static bool InstantPistolReload(
        Character __instance, Character.SpellCastType __0, GameObject __1,
        Character.SpellCastModifier __2, int ___m_nextAttackAllowed, ref bool __result)
    {
        // Only generic-skill casts with a skill object, the pistol in the left hand and the
        // fire/reload skill are handled here; anything else falls through.
        if (__0 != Character.SpellCastType.GenericSkill || !__1)
            return true;
        var pistol = __instance.LeftHandWeapon as ProjectileWeapon;
        if (!pistol || pistol.ItemID != PistolId)
            return true;
        var reloadSkill = __1.GetComponent<PistolSkill>();
        if (!reloadSkill || reloadSkill.ItemID != FireReloadSkillId)
            return true;
        GallantPistolCycle cycle = PistolCycles.GetOrCreateValue(pistol);
        // Once six shots are counted, the original cast runs instead, which is the normal reload
        // that resets the cycle; a loaded pistol also takes the original cast, which fires it.
        if (cycle.RequiresFullReload || !pistol.NeedReload)
            return true;

        // The cast counts as allowed when not already casting and either moving freely (not
        // preparing to sleep) or immobilized with a positive next-attack value.
        bool castAllowed = !__instance.IsCasting && (
            (__instance.InLocomotion && __instance.NextIsLocomotion &&
             !__instance.PreparingToSleep) ||
            (__2 == Character.SpellCastModifier.Immobilized &&
             ___m_nextAttackAllowed > 0));
        // In these cases the cast is refused outright instead of falling through to the normal
        // reload.
        if (!castAllowed || !pistol.CanBeLoaded()) {
            __instance.LastUsedSkill = null;
            __result = false;
            return false;
        }

        // If the load hooks run during this call, Loaded sees the flag and keeps the shot count;
        // finally clears it even if loading throws.
        cycle.InstantLoading = true;
        try {
            pistol.InstantLoadWeapon();
        } finally {
            cycle.InstantLoading = false;
        }
        // Success is reported only if the pistol actually holds ammunition afterwards.
        __result = !pistol.IsEmpty;
        __instance.LastUsedSkill = null;
        if (__result)
            log.LogInfo("Gallant Knight Pistol reloaded instantly through Fire/Reload.");
        return false;
    }

    /// <summary>
    /// __state is the shot count before ReduceShotAmount, or -1 for other weapons. For example, 1
    /// before and 0 after counts one shot, while 0 before is skipped.
    /// </summary>
    private static void CountPistolShot(
        WeaponLoadout __instance, ProjectileWeapon ___m_projectileWeapon, int __state)
    {
        if (__state <= 0 || !___m_projectileWeapon ||
            ___m_projectileWeapon.ItemID != PistolId ||
            __instance.RemainingShots >= __state)
            return;
        GallantPistolCycle cycle =
            PistolCycles.GetOrCreateValue(___m_projectileWeapon);
        // Compared across ShotFired so the lock message is logged only on the shot that reaches
        // six.
        bool wasLocked = cycle.RequiresFullReload;
        cycle.ShotFired();
        if (!wasLocked && cycle.RequiresFullReload)
            log.LogInfo("Gallant pistol: six shots fired; normal reload required before next shot.");
    }

    private static void RecordRemainingShots(
        WeaponLoadout __instance, ProjectileWeapon ___m_projectileWeapon, out int __state)
    {
        // -1 marks a non-pistol call so both postfixes return early.
        __state = ___m_projectileWeapon && ___m_projectileWeapon.ItemID == PistolId
            ? __instance.RemainingShots : -1;
    }

    /// <summary>
    /// A load that raised RemainingShots, for example from 0 to 1 through a normal reload, clears
    /// the cycle; instant loads leave it unchanged because of InstantLoading.
    /// </summary>
    private static void AfterPistolLoad(
        WeaponLoadout __instance, ProjectileWeapon ___m_projectileWeapon, int __state)
    {
        if (__state < 0 || !___m_projectileWeapon ||
            ___m_projectileWeapon.ItemID != PistolId)
            return;
        GallantPistolCycle cycle =
            PistolCycles.GetOrCreateValue(___m_projectileWeapon);
        bool wasLocked = cycle.RequiresFullReload;
        cycle.Loaded(__instance.RemainingShots > __state);
        if (wasLocked && !cycle.RequiresFullReload)
            log.LogInfo("Gallant pistol: normal reload loaded ammunition; six-shot cycle reset.");
    }

    /// <summary>
    /// The 2x2 texture is only a placeholder that LoadImage resizes. Data maps pass linear as true
    /// so they are sampled without sRGB conversion, and mipmaps are enabled.
    /// </summary>
    private static Texture2D LoadTexture(string resource, bool linear)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) {
            name = "GallantKnight" + resource,
            anisoLevel = 4
        };
        using (Stream stream = typeof(GallantKnightWeapons).Assembly
            .GetManifestResourceStream(resource)) {
            using (var memory = new MemoryStream()) {
                stream.CopyTo(memory);
                // The second argument marks the texture non-readable, which frees the CPU copy
                // after upload.
                if (!texture.LoadImage(memory.ToArray(), true))
                    throw new InvalidDataException("Could not decode " + resource);
            }
        }
        return texture;
    }

    /// <summary>
    /// Skips clones that failed or returned the source object itself, so only a new visual is
    /// renamed and retextured.
    /// </summary>
    private static void RecolorClone(Item __0, GameObject __1, GameObject __result)
    {
        WeaponDesign design;
        if (!__0 || !__result || __result == __1 ||
            !Designs.TryGetValue(__0.ItemID, out design))
            return;
        // The name leads with the item ID, for example "-847395_GallantKnightAxe_v", which
        // CheckVisual compares through GetItemIDFromName.
        __result.name = __0.ItemID.ToString(CultureInfo.InvariantCulture) + "_" +
            design.ModelName + "_v";
        CheckVisual(__0.ItemID, __result.GetComponent<ItemVisual>(), design, "prefab");
    }

    /// <summary>
    /// Runs on every visual positioning; ApplyFinish skips materials that already carry these
    /// textures, so repeat calls create no new materials.
    /// </summary>
    private static void CheckEquippedVisual(VisualSlot __instance, Item __0)
    {
        WeaponDesign design;
        if (__0 && __instance.CurrentVisual &&
            Designs.TryGetValue(__0.ItemID, out design))
            CheckVisual(__0.ItemID, __instance.CurrentVisual, design, "equip");
    }

    private static void CheckVisual(int id, ItemVisual visual,
                                    WeaponDesign design, string stage)
    {
        // A visual whose name-derived ID differs is left untouched, so a pooled visual from
        // another item is never retextured.
        if (!visual || visual.GetItemIDFromName() != id) {
            log.LogWarning(design.ModelName + " " + stage +
                " check: unexpected visual pool.");
            return;
        }
        int applied = ApplyFinish(visual.gameObject, design);
        // applied counts matching slots across all renderers, including ones finished earlier, so
        // a fully finished model still passes this check.
        if (applied < design.Finishes.Length) {
            log.LogWarning(design.ModelName + " " + stage +
                " check: missing a weapon material on " + visual.name + ".");
        } else {
            log.LogInfo(design.ModelName + " " + stage + " check: " + visual.name +
                " has " + applied + " private material(s) with custom color, reflection and normal maps.");
        }
    }

    /// <summary>
    /// Replaces each matching material slot with a private copy holding this design's textures and
    /// returns how many slots matched.
    /// </summary>
    private static int ApplyFinish(GameObject model, WeaponDesign design)
    {
        int applied = 0;
        // Inactive children are included; sharedMaterials returns an array that is edited locally
        // and assigned back only if a slot changed.
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++) {
                Material original = materials[i];
                // Only materials exposing all three texture slots are candidates; others are
                // neither counted nor changed.
                if (!original || !original.HasProperty(MainTex) ||
                    !original.HasProperty(GenTex) || !original.HasProperty(NormTex))
                    continue;
                Finish finish = Array.Find(design.Finishes,
                    entry => entry.Matches(original));
                if (finish == null) continue;

                applied++;
                // Already finished slots are counted but not copied again, which keeps repeated
                // checks idempotent.
                if (original.GetTexture(MainTex) == finish.Albedo &&
                    original.GetTexture(GenTex) == finish.Surface &&
                    original.GetTexture(NormTex) == finish.Normal)
                    continue;
                // Copying the material keeps the donor material, which other items may share,
                // unchanged.
                var material = new Material(original) { name = finish.MaterialName };
                material.SetTexture(MainTex, finish.Albedo);
                material.SetTexture(GenTex, finish.Surface);
                material.SetTexture(NormTex, finish.Normal);
                // Detail layers are turned off so they do not overlay the custom albedo and normal
                // maps.
                material.DisableKeyword("_DETAIL");
                material.DisableKeyword("_DETAIL_ALBEDO");
                material.DisableKeyword("_DETAIL_TEXTURED");
                // Custom surface alpha contains smoothness. Do not route it through
                // the game's dielectric specular-color path.
                material.DisableKeyword("_SPEC_COLOR");
                // These base IDs belong to the bow and pistol designs; their copies also get a
                // black emission map and emission keywords disabled.
                if (design.BaseItemId == 2200135 || design.BaseItemId == 5110100) {
                    if (material.HasProperty("_EmissionTex")) {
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
        return applied;
    }

    /// <summary>
    /// Rescales the base item's single physical damage to the design's total and adds fire. For
    /// example, a 40 base total and 42 physical give a multiplier of 1.05, so the base becomes 42
    /// physical plus 10 fire.
    /// </summary>
    private static void ApplyDamage(Item __0)
    {
        var weapon = __0 as Weapon;
        WeaponDesign design;
        if (!weapon || !Designs.TryGetValue(weapon.ItemID, out design)) return;

        var stats = weapon.GetComponent<WeaponStats>();
        Item baseItem = ResourcesPrefabManager.Instance.GetItemPrefab(design.BaseItemId);
        WeaponStats baseStats = baseItem ? baseItem.GetComponent<WeaponStats>() : null;
        // Requires exactly one physical entry with a positive total; otherwise it warns and leaves
        // the item's stats unchanged.
        if (!stats || !baseStats || baseStats.BaseDamage == null ||
            baseStats.BaseDamage.Count != 1 ||
            baseStats.BaseDamage[0].Type !=
                DamageType.Types.Physical || baseStats.BaseDamage.TotalDamage <= 0 ||
            baseStats.Attacks == null) {
            log.LogWarning("Could not find the base weapon damage data for " +
                design.ModelName + ".");
            return;
        }

        float oldTotal = baseStats.BaseDamage.TotalDamage;
        float multiplier = design.Physical / oldTotal;
        // Cloned before scaling so the base prefab's damage list is not changed.
        DamageList baseDamage = baseStats.BaseDamage.Clone() * multiplier;
        baseDamage.Add(new DamageType(DamageType.Types.Fire, design.Fire));
        stats.BaseDamage = baseDamage;

        // The array copy is shallow, so each entry is replaced by a new AttackData instead of
        // being edited, leaving the base prefab's attacks untouched.
        WeaponStats.AttackData[] attacks =
            (WeaponStats.AttackData[])baseStats.Attacks.Clone();
        for (int i = 0; i < attacks.Length; i++) {
            WeaponStats.AttackData attack = attacks[i];
            if (attack == null || attack.Damage == null ||
                attack.Damage.Count == 0)
                continue;
            float baseValue = attack.Damage[0];
            // The fire share follows the attack's ratio to the base total. With a base of 40, an
            // attack value of 50 becomes 52.5 physical and 12.5 fire (10 × 50 / 40); negative
            // values are kept as two copies of the original.
            List<float> damage = baseValue >= 0
                ? new List<float> {
                    baseValue * multiplier,
                    design.Fire * baseValue / oldTotal
                }
                : new List<float> { baseValue, baseValue };
            attacks[i] = new WeaponStats.AttackData {
                Damage = damage,
                Knockback = attack.Knockback,
                StamCost = attack.StamCost,
                AttackSpeed = attack.AttackSpeed
            };
        }
        stats.Attacks = attacks;
        weapon.InitCachedInfos();
        log.LogInfo(weapon.Name + " base damage: " +
            weapon.GetBaseDamageOfType(DamageType.Types.Physical) +
            " physical + " +
            weapon.GetBaseDamageOfType(DamageType.Types.Fire) +
            " fire. Impact: " + stats.Impact + ". Attack speed: " +
            stats.AttackSpeed + ".");
    }

    /// <summary>
    /// Returns the shop's display name, or null for merchants that are not targeted, judged by
    /// scene name plus HolderUID.
    /// </summary>
    private static string TargetBlacksmith(Merchant merchant)
    {
        if (!merchant) return null;
        string id = merchant.HolderUID;
        string scene = merchant.gameObject.scene.name;
        switch (scene) {
            case "CierzoNewTerrain": return id == BlacksmithId ? "Loud-Hammer" : null;
            case "Berg": return id == BlacksmithId ? "Quikiza" : null;
            case "Levant":
                return id == BlacksmithId || id == TokugaNormalPriceId ? "Tokuga" : null;
            case "Monsoon": return id == BlacksmithId ? "Vyzyrinthrix" : null;
            case "Harmattan": return id == HowardBrockId ? "Howard Brock" : null;
            case "NewSirocco":
                // In this scene, any merchant under an object named BlacksmithMerchant_Dialog
                // qualifies; otherwise it falls back to the UID check.
                Transform owner = merchant.transform;
                while (owner) {
                    if (owner.name == "BlacksmithMerchant_Dialog")
                        return "Sal Dumas";
                    owner = owner.parent;
                }
                return id == SalDumasId ? "Sal Dumas" : null;
            default: return null;
        }
    }

    /// <summary>
    /// Replaces the buy value with the design's fixed price at targeted shops only.
    /// </summary>
    private static void SetBlacksmithPrice(
        Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
    {
        int id = __instance.ItemID;
        if (!Designs.ContainsKey(id) || TargetBlacksmith(__1) == null) return;
        // When the bool argument is false and the item is within its rebuy window for the
        // character who sold it, the game's own value is kept.
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime &&
            __instance.PreviousOwnerUID == __0.UID)
            return;
        __result = Designs[id].Price;
    }

    /// <summary>
    /// Only a host or offline game whose refresh is due gets a shop name; otherwise null tells
    /// AfterRestock to do nothing.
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
        // Items pending destruction are ignored, so an item that is being removed is not counted
        // as stock.
        return pouch.GetItemsFromID(id).Find(item =>
            item && !item.IsPendingDestroy);
    }

    /// <summary>
    /// Adds exactly one copy only when none is present and the prefab exists, then looks it up
    /// again to confirm the drop landed in the pouch.
    /// </summary>
    private static Item EnsureStock(MerchantPouch pouch, int id)
    {
        Item item = FindStock(pouch, id);
        if (item || !ResourcesPrefabManager.Instance.GetItemPrefab(id))
            return item;

        new SL_ItemDrop { DroppedItemID = id, MinQty = 1, MaxQty = 1 }
            .GenerateDrop(pouch.transform);
        return FindStock(pouch, id);
    }

    /// <summary>
    /// Runs after the game's refresh has rebuilt the stock, then tops up each design that is
    /// missing.
    /// </summary>
    private static void AfterRestock(MerchantPouch __instance, string __state)
    {
        if (__state == null) return;
        foreach (int id in Designs.Keys) {
            if (EnsureStock(__instance, id))
                log.LogInfo(__state + " restocked Gallant Knight weapon " + id + ".");
        }
    }

    /// <summary>
    /// On a confirmed shopping start, the host adds each design once per host character, scene and
    /// merchant.
    /// </summary>
    private static void SeedExistingStock(
        Merchant __instance, bool __0, Character __1)
    {
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom) return;
        string shop = TargetBlacksmith(__instance);
        if (shop == null) return;
        var pouch = __instance.MerchantPouch;
        Character host = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !host) return;

        // Item keys extend this one, for example "hostUID:Berg:holderUID:-847395"; they are stored
        // in the comma-joined config value.
        string shopKey = host.UID + ":" + __instance.gameObject.scene.name
            + ":" + __instance.HolderUID;
        // If the bare shop key is already recorded, the axe and greatsword are not seeded at this
        // shop.
        bool swordsAlreadySeeded = seededInventoryKeys.Contains(shopKey);
        bool changed = false;
        foreach (int id in Designs.Keys) {
            string itemKey = shopKey + ":" + id.ToString(CultureInfo.InvariantCulture);
            if (seededInventoryKeys.Contains(itemKey))
                continue;
            if (swordsAlreadySeeded && (id == AxeId || id == GreatswordId))
                continue;
            // Failures are not recorded, so the next shopping visit tries that design again.
            Item item = EnsureStock(pouch, id);
            if (!item) log.LogWarning(shop + " did not receive Gallant Knight weapon " + id + ".");
            else {
                log.LogInfo(shop + " shop confirmed " + item.Name + " (" + id + ") at "
                    + item.GetBuyValue(__1, __instance, true) + " silver.");
                seededInventoryKeys.Add(itemKey);
                changed = true;
            }
        }
        // The config is rewritten only when a new key was added.
        if (changed)
            seededInventories.Value = string.Join(",", seededInventoryKeys);
    }
}
