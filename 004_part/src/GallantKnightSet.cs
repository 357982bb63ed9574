/*
 * Gives four custom item IDs their own look, stats, price and shop stock by patching SideLoader
 * and game methods with Harmony. Awake loads embedded textures into three Finish records and only
 * then installs the patches. Cloned and equipped visuals both pass through CheckVisual, which can
 * swap the armor mesh and replace donor materials with textured copies. Stat postfixes copy donor
 * values and add bonuses, and the price postfix overrides the buy value at matched blacksmiths.
 * Restocks pass the merchant name from prefix to postfix, and shop opening seeds missing stock
 * once per host, scene and merchant key kept in the config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

// Adds Helmet, Boots, Shield, and a strapless copy of the Gallant Knight Armor
// to selected blacksmiths. Armor and Helmet recolour the Blue Sand donor
// material, and the Armor uses a private strapless mesh. Shield recolours the
// Spiked Oval shield mesh and gets extra Impact Resistance over its donor.
[BepInPlugin("local.welvera.gallantknightset", "Gallant Knight Set", "1.0.28")]
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class GallantKnightSet : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance ID.
    /// </summary>
    private const string PluginId = "local.welvera.gallantknightset";
    private const int ArmorId = -847391;
    private const int HelmetId = -847392;
    private const int BootsId = -847393;
    private const int ShieldId = -847394;
    private const int ArmorPrice = 3500;
    private const int HelmetAndBootsPrice = 2500;
    private const int ShieldDonorId = 2300070;
    private const float ShieldImpactResistanceBonus = 10f;
    private const int ShieldPrice = 5000;
    private const int WeatherDefense = 100;
    /// <summary>
    /// Order matters: ApplyArmorStats accepts only positions 0 to 2 (Armor, Helmet, Boots) and
    /// derives each donor ID from the position, so the Shield must stay last.
    /// </summary>
    private static readonly int[] ShopItems = { ArmorId, HelmetId, BootsId, ShieldId };
    private const string BlacksmithId = "3Rx_R0XDLUmYaNWm66SVCQ";
    private const string TokugaNormalPriceId = "EYhBqM653UGhDd5kcdMFXg";
    private const string HowardBrockId = "Zdg-qTDRa0-qOzzNSbtvzg";
    private const string SalDumasId = "QyJwLKySB0epxpEG3EBICQ";
    /// <summary>
    /// The config entry stores the keys as one comma-joined string; the HashSet is the working
    /// copy, written back whenever a key is added.
    /// </summary>
    private static ConfigEntry<string> seededInventories;
    private static HashSet<string> seededInventoryKeys;
    private static ManualLogSource log;
    /// <summary>
    /// Built once in Awake; ApplyFinish compares these by reference to tell the shield finish from
    /// the others.
    /// </summary>
    private static Finish armorFinish;
    private static Finish helmetFinish;
    private static Finish shieldFinish;
    /// <summary>
    /// One-entry cache: the last source armor mesh and the stripped copy made from it, so stripping
    /// is not repeated for every clone or equip.
    /// </summary>
    private static Mesh sourceArmorMesh;
    private static Mesh straplessArmorMesh;
    /// <summary>
    /// Shader property IDs resolved once and reused by ApplyFinish.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    private static readonly int NormTex = Shader.PropertyToID("_NormTex");
    private static readonly int EmissionTex = Shader.PropertyToID("_EmissionTex");
    /// <summary>
    /// Reflection handles for private EquipmentStats fields that hold the base values the stat
    /// postfixes read and write.
    /// </summary>
    private static readonly FieldInfo BaseProtection =
        AccessTools.Field(typeof(EquipmentStats), "m_damageProtection");
    private static readonly FieldInfo BaseImpactResistance =
        AccessTools.Field(typeof(EquipmentStats), "m_impactResistance");

    /// <summary>
    /// One texture set plus the donor material prefix to match and the name given to the cloned
    /// material.
    /// </summary>
    private sealed class Finish
    {
        public readonly string DonorMaterial;
        public readonly string MaterialName;
        public readonly Texture2D Albedo;
        public readonly Texture2D Surface;
        public readonly Texture2D Normal;

        /// <summary>
        /// Resources are named by part plus suffix, e.g. "Armor" loads "ArmorAlbedo",
        /// "ArmorSurface" and "ArmorNormal"; albedo loads as sRGB and the others as linear data,
        /// and a shared normal skips loading its own.
        /// </summary>
        public Finish(string part, string donorMaterial, Texture2D sharedNormal = null)
        {
            DonorMaterial = donorMaterial;
            MaterialName = "mat_GallantKnight" + part;
            Albedo = LoadTexture(part + "Albedo", false);
            Surface = LoadTexture(part + "Surface", true);
            Normal = sharedNormal ?? LoadTexture(part + "Normal", true);
        }
    }

    private void Awake()
    {
        log = Logger;
        // Remember saves that already spawned stock, so manual selling is
        // respected after a later restart.
        seededInventories = Config.Bind("Blacksmiths", "SeededStock", "",
            "Internal record of saves where the initial Gallant Knight set stock has been added.");
        // RemoveEmptyEntries makes the initial empty setting an empty set rather than a set
        // holding one blank key.
        seededInventoryKeys = new HashSet<string>(
            seededInventories.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);
        var cloneVisuals = AccessTools.Method("SideLoader.CustomItemVisuals:CloneAndSetVisuals");
        // Returning here leaves every patch uninstalled, so none of the set's visuals, stats,
        // prices or stock changes apply.
        if (cloneVisuals == null)
        {
            log.LogError("Could not find SideLoader's visual cloning method.");
            return;
        }
        // Finishes are built before any patch is installed, so the patched callbacks never see
        // them unset; Helmet reuses the Armor donor prefix and the same normal map object.
        armorFinish = new Finish("Armor", "mat_cha_blueSandArmor");
        helmetFinish = new Finish("Helmet", armorFinish.DonorMaterial, armorFinish.Normal);
        shieldFinish = new Finish("Shield", "mat_itm_boneWeapons");
        var harmony = new Harmony(PluginId);
        harmony.Patch(cloneVisuals, postfix: new HarmonyMethod(typeof(GallantKnightSet), "RecolorClone"));
        // Priority.Last runs this check after other postfixes on the same method have finished
        // with the visual.
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals", new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(GallantKnightSet), "CheckEquippedVisual") { priority = Priority.Last });
        harmony.Patch(AccessTools.Method(typeof(SL_Armor), "ApplyToItem", new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(GallantKnightSet), "ApplyArmorStats"));
        harmony.Patch(AccessTools.Method(typeof(SL_MeleeWeapon), "ApplyToItem", new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(GallantKnightSet), "ApplyShieldStats"));
        // Priority.Last lets the fixed price overwrite whatever earlier postfixes computed,
        // including vendor multipliers.
        harmony.Patch(AccessTools.Method(typeof(Item), "GetBuyValue", new[] { typeof(Character), typeof(Merchant), typeof(bool) }),
            postfix: new HarmonyMethod(typeof(GallantKnightSet), "SetBlacksmithPrice") { priority = Priority.Last });
        // The prefix hands the merchant name to the postfix through Harmony's __state, so the
        // postfix acts only when the prefix decided a restock is due.
        harmony.Patch(AccessTools.Method(typeof(MerchantPouch), "RefreshInventory", new[] { typeof(Dropable) }),
            prefix: new HarmonyMethod(typeof(GallantKnightSet), "BeforeRestock"),
            postfix: new HarmonyMethod(typeof(GallantKnightSet), "AfterRestock"));
        harmony.Patch(AccessTools.Method(typeof(Merchant), "OnReceiveConfirmStartShopping", new[] { typeof(bool), typeof(Character) }),
            prefix: new HarmonyMethod(typeof(GallantKnightSet), "SeedExistingStock"));
    }

    private static Texture2D LoadTexture(string resource, bool linear)
    {
        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded image
        // and builds mipmaps.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = "GallantKnight" + resource,
            anisoLevel = 4
        };
        // Passing true to LoadImage marks the texture non-readable after upload; a decode failure
        // throws, which stops Awake before any patch is installed.
        using (var input = typeof(GallantKnightSet).Assembly.GetManifestResourceStream(resource))
        using (var bytes = new MemoryStream()) { input.CopyTo(bytes); if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true)) throw new InvalidDataException("Could not decode " + resource); }
        return texture;
    }

    // SideLoader returns the source unchanged when it cannot clone an item.
    // Never recolour those.
    private static void RecolorClone(Item __0, GameObject __1, GameObject __result)
    {
        // Skips when either object is missing, when SideLoader returned the source itself, or when
        // the item is not one of the four set IDs.
        if (!__0 || !__result || __result == __1 || Array.IndexOf(ShopItems, __0.ItemID) < 0) return;
        int id = __0.ItemID;
        var name = __result.name;
        // Keeps the text after the first underscore and puts the item ID in front, e.g.
        // "x_BlueSandArmor(Clone)" for the Armor becomes "-847391_GallantKnightArmor"; CheckVisual
        // then requires the ID read back from the name to match.
        __result.name = id.ToString(CultureInfo.InvariantCulture) + "_" + name.Substring(name.IndexOf('_') + 1)
            .Replace("BlueSandArmor", "GallantKnightArmor")
            .Replace("ShieldLegion", "GallantKnightShield")
            .Replace("(Clone)", "");
        CheckVisual(id, __result.GetComponent<ItemVisual>(), "prefab");
    }

    // Runs after VisualSlot positions the visual of an equipped item.
    private static void CheckEquippedVisual(VisualSlot __instance, Item __0)
    {
        // Skips items outside the set and slots that hold no visual yet.
        if (!__0 || Array.IndexOf(ShopItems, __0.ItemID) < 0 || !__instance.CurrentVisual) return;
        CheckVisual(__0.ItemID, __instance.CurrentVisual, "equip");
    }

    private static void CheckVisual(int id, ItemVisual visual, string stage)
    {
        // A visual whose name yields another ID belongs to a different item's pool, so it is left
        // untouched.
        if (!visual || visual.GetItemIDFromName() != id)
        {
            log.LogWarning("Gallant Knight " + stage + " check: unexpected visual pool for item " + id + ".");
            return;
        }
        // Boots fall through to the armor finish along with the Armor itself.
        var finish = id == ShieldId ? shieldFinish : id == HelmetId ? helmetFinish : armorFinish;
        // Only the Armor swaps meshes; Helmet and Boots keep the donor meshes.
        if (id == ArmorId) ApplyStraplessMesh(visual);
        int count = ApplyFinish(visual.gameObject, finish);
        if (count == 0) log.LogWarning("Gallant Knight " + stage + " check: no donor material on " + visual.name + ".");
        else log.LogInfo("Gallant Knight " + stage + " check: " + visual.name + " has " + count
            + " private material(s) with custom color, reflection and normal maps.");
    }

    // Build and validate the mesh first: only then replace the renderer's
    // reference. This leaves Helmet/Boots on their shared mesh.
    private static void ApplyStraplessMesh(ItemVisual visual)
    {
        // Passing true includes renderers on inactive children.
        foreach (var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var original = renderer.sharedMesh;
            // Skips empty renderers, renderers already on the stripped mesh, and meshes that are
            // not from the donor armor.
            if (!original || original == straplessArmorMesh || !original.name.StartsWith("mdl_cha_blueSandArmor", StringComparison.Ordinal))
                continue;
            // A new source mesh triggers one strip and replaces the cache; a repeated source
            // reuses the cached stripped mesh.
            if (original != sourceArmorMesh)
            {
                var stripped = RemoveChestStrap(original);
                // On a signature mismatch this renderer keeps its original mesh and the cache is
                // left as it was.
                if (!stripped) { log.LogWarning("Gallant Knight Armor strap mesh signature did not match."); continue; }
                sourceArmorMesh = original;
                straplessArmorMesh = stripped;
            }
            renderer.sharedMesh = straplessArmorMesh;
            log.LogInfo("Gallant Knight Armor uses its private strapless chest mesh.");
        }
    }

    // The embedded mask holds the donor's vertex count, index count and an
    // FNV-1a checksum of its triangles, followed by the triangles to remove.
    private static Mesh RemoveChestStrap(Mesh source)
    {
        using (var stream = typeof(GallantKnightSet).Assembly.GetManifestResourceStream("ArmorStrapMask"))
        using (var reader = new BinaryReader(stream))
        {
            // Header order: vertex count, index count, checksum, then the removal count and that
            // many triangle numbers.
            int vertices = reader.ReadInt32();
            int indices = reader.ReadInt32();
            uint checksum = reader.ReadUInt32();
            // Needs CPU-readable data and exactly one submesh; returning null tells the caller not
            // to change the mesh.
            if (!source.isReadable || source.vertexCount != vertices || source.subMeshCount != 1
                || source.GetIndexCount(0) != indices) return null;
            var triangles = source.GetTriangles(0);
            // FNV-1a offset basis and prime; each index is XORed in and then multiplied, wrapping
            // in uint, so any change in index order also changes the sum.
            uint sum = 2166136261;
            foreach (int index in triangles) sum = (sum ^ (uint)index) * 16777619;
            if (sum != checksum) return null;

            // Entries are triangle numbers, not index positions: triangle 5 covers triangles[15],
            // [16] and [17].
            int count = reader.ReadInt32();
            var remove = new HashSet<int>();
            for (int i = 0; i < count; i++) remove.Add(reader.ReadInt32());
            // The capacity assumes distinct entries; a repeated entry only leaves spare capacity.
            var kept = new List<int>(triangles.Length - count * 3);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                if (!remove.Contains(i / 3))
                {
                    kept.Add(triangles[i]);
                    kept.Add(triangles[i + 1]);
                    kept.Add(triangles[i + 2]);
                }
            }
            // Instantiate makes a separate mesh, so the donor mesh shared by other items keeps its
            // strap.
            var mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = "mdl_GallantKnightArmor_Strapless";
            // False keeps the copied bounds instead of recalculating them from the reduced
            // triangles.
            mesh.SetTriangles(kept, 0, false);
            return mesh;
        }
    }

    private static int ApplyFinish(GameObject model, Finish finish)
    {
        int count = 0;
        // Includes inactive children so hidden parts of the model are covered as well.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            // The shield finish only applies to the Spiked Oval shield mesh.
            if (finish == shieldFinish)
            {
                var filter = renderer.GetComponent<MeshFilter>();
                var skin = renderer as SkinnedMeshRenderer;
                // Skinned renderers are checked through their own mesh, others through a
                // MeshFilter on the same object.
                var mesh = skin ? skin.sharedMesh : filter ? filter.sharedMesh : null;
                if (!mesh || !mesh.name.StartsWith("mdl_itm_shieldSpikedOval", StringComparison.OrdinalIgnoreCase)) continue;
            }
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var source = materials[i];
                // A material lacking any of the three texture slots cannot take the finish, so it
                // is skipped; a warning is logged only for the shield.
                if (!source || !source.HasProperty(MainTex) || !source.HasProperty(GenTex) || !source.HasProperty(NormTex))
                {
                    if (finish == shieldFinish) log.LogWarning("Gallant Knight shield material lacks the expected texture slots: "
                        + (source ? source.name + " / " + source.shader.name : "<empty>"));
                    continue;
                }
                // A material already carrying all three textures is counted without a new clone,
                // so repeated prefab and equip checks do not stack copies.
                if (source.GetTexture(MainTex) == finish.Albedo && source.GetTexture(GenTex) == finish.Surface
                    && source.GetTexture(NormTex) == finish.Normal) { count++; continue; }
                // Armor and helmet finishes touch only donor-named or already-renamed materials;
                // the shield finish takes every suitable material on the matching mesh.
                if (finish != shieldFinish && !source.name.StartsWith(finish.DonorMaterial, StringComparison.OrdinalIgnoreCase)
                    && !source.name.StartsWith(finish.MaterialName, StringComparison.OrdinalIgnoreCase)) continue;
                // Copying the material leaves the donor's shared material, used by the original
                // item, unchanged.
                var material = new Material(source) { name = finish.MaterialName };
                material.SetTexture(MainTex, finish.Albedo);
                material.SetTexture(GenTex, finish.Surface);
                material.SetTexture(NormTex, finish.Normal);
                // A black emission texture keeps the donor's emissive detail from showing through
                // the new albedo.
                if (material.HasProperty(EmissionTex)) material.SetTexture(EmissionTex, Texture2D.blackTexture);
                material.DisableKeyword("_DETAIL");
                material.DisableKeyword("_DETAIL_ALBEDO");
                material.DisableKeyword("_DETAIL_TEXTURED");
                material.EnableKeyword("_NORMALMAP");
                material.EnableKeyword("_SPECGLOSSMAP");
                material.SetFloat("_SpecBoost", 0.015f);
                material.SetFloat("_GlossMin", 0.035f);
                material.SetFloat("_SmoothMin", 0.035f);
                if (finish == shieldFinish)
                {
                    material.DisableKeyword("_EMISSION");
                    material.DisableKeyword("_EMISSION_TEXTURED");
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                }
                materials[i] = material;
                changed = true;
                count++;
            }
            // sharedMaterials hands back a copy of the array, so edits take effect only after
            // assigning it back.
            if (changed) renderer.sharedMaterials = materials;
        }
        return count;
    }

    private static void ApplyArmorStats(Item __0)
    {
        if (!__0) return;
        int stockIndex = Array.IndexOf(ShopItems, __0.ItemID);
        // Only the first three set IDs are armor pieces; the Shield and other items leave here.
        if (stockIndex < 0 || stockIndex >= 3) return;
        // Donor ID from position, e.g. Helmet at position 1 uses 3100081 and Boots 3100082.
        int donorId = 3100080 + stockIndex;
        var donor = ResourcesPrefabManager.Instance.GetItemPrefab(donorId);
        var donorStats = donor ? donor.GetComponent<EquipmentStats>() : null;
        var stats = __0.GetComponent<EquipmentStats>();
        // Element 0 of the protection array is treated as physical protection.
        const int physicalProtectionType = 0;
        var donorProtection = donorStats ? (float[])BaseProtection.GetValue(donorStats) : null;
        var itemProtection = stats ? (float[])BaseProtection.GetValue(stats) : null;
        if (donorProtection == null || donorProtection.Length <= physicalProtectionType
            || itemProtection == null || itemProtection.Length <= physicalProtectionType)
        {
            log.LogWarning("Could not set Gallant Knight Protection for item " + __0.ItemID + ".");
            return;
        }
        float before = donorProtection[physicalProtectionType];
        // Works on a copy of the item's array: only element 0 changes, e.g. a donor value of 10
        // gives 12, and the other entries keep the item's values.
        var protection = (float[])itemProtection.Clone();
        protection[physicalProtectionType] = before + 2f;
        BaseProtection.SetValue(stats, protection);
        // Sets Hot and Cold Weather Defense to 100 through SideLoader's stat template.
        new SL_EquipmentStats
        {
            Heat_Protection = WeatherDefense,
            Cold_Protection = WeatherDefense
        }.ApplyToItem(stats);
        // Refreshes the item's cached data after its stats change.
        __0.InitCachedInfos();
        log.LogInfo("Gallant Knight item " + __0.ItemID + " physical Protection " + before + " -> "
            + protection[physicalProtectionType] + ", Hot Weather Defense " + stats.HeatProtection
            + ", Cold Weather Defense " + stats.ColdProtection + ".");
    }

    private static void ApplyShieldStats(Item __0)
    {
        // The patch runs for every SideLoader melee weapon, so everything but the set's shield
        // leaves here.
        if (!__0 || __0.ItemID != ShieldId) return;
        var stats = __0.GetComponent<EquipmentStats>();
        var donor = ResourcesPrefabManager.Instance.GetItemPrefab(ShieldDonorId);
        var donorStats = donor ? donor.GetComponent<EquipmentStats>() : null;
        if (!stats || !donorStats || BaseImpactResistance == null)
        {
            log.LogWarning("Could not find the Gallant Knight Shield's base impact resistance.");
            return;
        }
        // Reads the donor's base value each time, e.g. a base of 20 gives the shield 30.
        float baseResistance = (float)BaseImpactResistance.GetValue(donorStats);
        new SL_EquipmentStats { Impact_Resistance = baseResistance + ShieldImpactResistanceBonus }.ApplyToItem(stats);
    }

    private static string TargetBlacksmith(Merchant merchant)
    {
        if (!merchant) return null;
        string uid = merchant.HolderUID;
        // The same HolderUID appears in several towns, so the scene name decides which blacksmith
        // it is.
        switch (merchant.gameObject.scene.name)
        {
            case "CierzoNewTerrain": return uid == BlacksmithId ? "Loud-Hammer" : null;
            case "Berg": return uid == BlacksmithId ? "Quikiza" : null;
            case "Levant": return uid == BlacksmithId || uid == TokugaNormalPriceId ? "Tokuga" : null;
            case "Monsoon": return uid == BlacksmithId ? "Vyzyrinthrix" : null;
            case "Harmattan": return uid == HowardBrockId ? "Howard Brock" : null;
            case "NewSirocco":
                // Any merchant under the blacksmith dialog object counts.
                for (var transform = merchant.transform; transform; transform = transform.parent)
                    if (transform.name == "BlacksmithMerchant_Dialog") return "Sal Dumas";
                return uid == SalDumasId ? "Sal Dumas" : null;
        }
        return null;
    }

    // Set the Armor's 3500 and Boots/Helmet's 2500 after vendor multipliers
    // too; the Shield gets 5000.
    private static void SetBlacksmithPrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
    {
        int id = __instance.ItemID;
        // Only the four set items at a matched blacksmith get a fixed price.
        if (Array.IndexOf(ShopItems, id) < 0 || TargetBlacksmith(__1) == null) return;
        // Keep the game's price for buying back an item the character recently sold.
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime
            && __instance.PreviousOwnerUID == __0.UID) return;
        __result = id == ShieldId ? ShieldPrice : id == ArmorId ? ArmorPrice : HelmetAndBootsPrice;
    }

    // Only the server owns restocks, so only it spawns missing set items.
    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out string __state)
    {
        // Null skips the postfix: non-master clients and calls made before the next refresh time
        // add nothing.
        __state = PhotonNetwork.isNonMasterClientInRoom || EnvironmentConditions.GameTime < ___m_nextRefreshTime
            ? null : TargetBlacksmith(__instance.Merchant);
    }

    private static Item FindStock(MerchantPouch pouch, int id)
    {
        // Items already pending destruction do not count as stock.
        return pouch.GetItemsFromID(id).Find(item => item && !item.IsPendingDestroy);
    }

    private static Item EnsureStock(MerchantPouch pouch, int id)
    {
        var existing = FindStock(pouch, id);
        // An existing item is returned as is; if the ID has no registered prefab, nothing is
        // spawned and null comes back.
        if (existing || !ResourcesPrefabManager.Instance.GetItemPrefab(id)) return existing;
        // Spawns one copy into the pouch, then searches again so the caller gets the live item or
        // null.
        new SL_ItemDrop { DroppedItemID = id, MinQty = 1, MaxQty = 1 }.GenerateDrop(pouch.transform);
        return FindStock(pouch, id);
    }

    private static void AfterRestock(MerchantPouch __instance, string __state)
    {
        if (__state == null) return;
        // An item is logged only when it is present after the call, whether found or newly
        // spawned.
        foreach (int id in ShopItems)
            if (EnsureStock(__instance, id)) log.LogInfo(__state + " restocked Gallant Knight item " + id + ".");
    }

    // Shop opening creates only missing stock. Do not reset an item to a
    // fresh quantity or overwrite a player's saved choice.
    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1)
    {
        // Acts only when the shop is confirmed for a given character, and not on non-master
        // clients.
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom) return;
        string merchantName = TargetBlacksmith(__instance);
        if (merchantName == null) return;
        var pouch = __instance.MerchantPouch;
        var host = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !host) return;
        // Key by host character, scene and merchant.
        string key = host.UID + ":" + __instance.gameObject.scene.name + ":" + __instance.HolderUID;
        // A key already recorded means the first stock was given once; items sold since then stay
        // gone until a restock adds them back.
        if (seededInventoryKeys.Contains(key)) return;
        bool complete = true;
        foreach (int id in ShopItems)
        {
            var stock = EnsureStock(pouch, id);
            if (!stock)
            {
                complete = false;
                log.LogWarning(merchantName + " did not receive Gallant Knight item " + id + ".");
                continue;
            }
            log.LogInfo(merchantName + " shop confirmed " + stock.Name + " (" + id + ") at " + stock.GetBuyValue(__1, __instance, true) + " silver.");
        }
        // The key is recorded only when all four items are present, so a failed spawn is retried
        // the next time the shop opens.
        if (complete)
        {
            seededInventoryKeys.Add(key);
            // Rewrites the whole comma-joined list into the bound config entry.
            seededInventories.Value = string.Join(",", seededInventoryKeys);
        }
    }
}
