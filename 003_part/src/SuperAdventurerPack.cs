/*
 * Adds a custom bag with ID PackId and makes it look, cost and stock differently from the stock
 * backpack, by patching SideLoader and game methods with Harmony. Awake loads the embedded plaid
 * texture and the saved list of seeded shops, then installs every patch. The visual patches pass
 * item visuals to ApplyPlaid, which swaps in plaid material copies. The price and restock patches
 * use TargetBlacksmith to act only on three named blacksmiths. SeedExistingStock adds stock when a
 * shop is opened and records each shop it has stocked in the seededStock config entry, so a shop
 * is stocked this way only once per host character.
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
using UnityEngine.SceneManagement;

/// <summary>
/// As a hard dependency, BepInEx will not load this plugin unless SideLoader is present.
/// </summary>
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(PluginId, "Super Adventurer Pack", "1.0.1")]
public sealed class SuperAdventurerPack : BaseUnityPlugin
{
    private const string PluginId = "local.welvera.superadventurerpack";
    /// <summary>
    /// Every patch below first checks an item or visual against this ID, so other items pass
    /// through unchanged.
    /// </summary>
    private const int PackId = -847380;
    private const int ShopPrice = 5000;
    private const string BlacksmithId = "3Rx_R0XDLUmYaNWm66SVCQ";
    private const string TokugaNormalPriceId = "EYhBqM653UGhDd5kcdMFXg";
    private const string DonorMaterial = "mat_itm_backpackAdventurer";
    private const string PackMaterial = "mat_itm_SuperAdventurerPack";
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static Texture2D plaid;
    /// <summary>
    /// Comma-joined saved form of seededShops; it is rewritten from the set after each new key is
    /// added.
    /// </summary>
    private static ConfigEntry<string> seededStock;
    private static HashSet<string> seededShops;
    private static ManualLogSource log;

    private void Awake()
    {
        log = Logger;
        seededStock = Config.Bind("Blacksmiths", "SeededStock", "",
            "Internal record of saves and shops that received the initial Super Adventurer Pack stock.");
        // An empty saved value splits to no entries, which gives an empty set.
        seededShops = new HashSet<string>(
            seededStock.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);
        // This runs before any patch is installed, so if decoding throws, Awake stops and no patch
        // is installed.
        plaid = LoadPlaid();
        Harmony harmony = new Harmony(PluginId);
        harmony.Patch(AccessTools.Method(typeof(SL_Bag), nameof(SL_Bag.ApplyToItem), new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(SuperAdventurerPack), nameof(CheckCapacity)));
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("SideLoader.CustomItemVisuals"), "CloneAndSetVisuals"),
            postfix: new HarmonyMethod(typeof(SuperAdventurerPack), nameof(RecolorVisualClone)));
        // Priority.Last runs this postfix after other postfixes on PositionVisuals, so the plaid
        // check sees the final visual.
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), nameof(VisualSlot.PositionVisuals), new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(SuperAdventurerPack), nameof(CheckEquippedVisual)) { priority = Priority.Last });
        // Priority.Last lets SetBlacksmithPrice overwrite prices that other postfixes have set.
        harmony.Patch(AccessTools.Method(typeof(Item), nameof(Item.GetBuyValue),
            new[] { typeof(Character), typeof(Merchant), typeof(bool) }),
            postfix: new HarmonyMethod(typeof(SuperAdventurerPack), nameof(SetBlacksmithPrice))
            { priority = Priority.Last });
        // The prefix decides whether a refresh is due and which blacksmith it belongs to, and
        // hands that name to the postfix through __state.
        harmony.Patch(AccessTools.Method(typeof(MerchantPouch), nameof(MerchantPouch.RefreshInventory), new[] { typeof(Dropable) }),
            prefix: new HarmonyMethod(typeof(SuperAdventurerPack), nameof(BeforeRestock)),
            postfix: new HarmonyMethod(typeof(SuperAdventurerPack), nameof(AfterRestock)));
        harmony.Patch(AccessTools.Method(typeof(Merchant), "OnReceiveConfirmStartShopping", new[] { typeof(bool), typeof(Character) }),
            prefix: new HarmonyMethod(typeof(SuperAdventurerPack), nameof(SeedExistingStock)));
    }

    private static void CheckCapacity(Item __0)
    {
        Bag bag = __0 as Bag;
        if (!bag || bag.ItemID != PackId) return;
        // Cached bag values are refreshed before logging, so the log shows the capacity that
        // SideLoader just applied.
        bag.InitCachedInfos();
        log.LogInfo("Super Adventurer Pack capacity: " + bag.BagCapacity +
            "; restrict dodge: " + bag.RestrictDodge + ".");
    }

    private static Texture2D LoadPlaid()
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = "SuperAdventurerAlbedo",
            anisoLevel = 4
        };
        // The manifest resource is looked up by the texture's name, so the two must match.
        using (Stream source = typeof(SuperAdventurerPack).Assembly.GetManifestResourceStream(texture.name))
        using (MemoryStream bytes = new MemoryStream())
        {
            source.CopyTo(bytes);
            // LoadImage replaces the 2x2 placeholder with the decoded image size, and passing true
            // makes the pixels non-readable after upload.
            if (!texture.LoadImage(bytes.ToArray(), true))
                throw new InvalidDataException("Could not decode the Super Adventurer Pack plaid texture.");
        }
        return texture;
    }

    // CustomItemVisuals clones one prefab for every matching source. Only the clone made from an
    // instance of the new pack may become plaid; generic donor backpacks must keep their appearance.
    private static void RecolorVisualClone(Item __0, GameObject __1, GameObject __result)
    {
        // Skips any item that is not the pack, a missing clone, or a result that is the source
        // object itself.
        if (!__0 || __0.ItemID != PackId || !__result || __result == __1) return;
        string name = __result.name;
        // Example: "123_AdventurerBackpack(Clone)" gives the suffix "AdventurerBackpack(Clone)",
        // so the new name is "-847380_SuperAdventurerPack". A name with no underscore is kept
        // whole, because IndexOf returns -1 and the suffix starts at 0.
        string suffix = name.Substring(name.IndexOf('_') + 1);
        __result.name = PackId.ToString(CultureInfo.InvariantCulture) + "_" +
            suffix.Replace("AdventurerBackpack", "SuperAdventurerPack").Replace("(Clone)", "");
        ApplyPlaid(__result.GetComponent<ItemVisual>(), "prefab");
    }

    // A torn-down visual means its prefab may have been cached before the runtime clone existed;
    // CustomItemVisuals does not update that cache. Repair the clone when it is equipped.
    private static void CheckEquippedVisual(VisualSlot __instance, Item __0)
    {
        if (__0 && __0.ItemID == PackId && __instance.CurrentVisual)
            ApplyPlaid(__instance.CurrentVisual, "equip");
    }

    private static void ApplyPlaid(ItemVisual visual, string stage)
    {
        // RecolorVisualClone renames the clone to start with PackId before calling this, so that
        // this ID check can match.
        if (!visual || visual.GetItemIDFromName() != PackId)
        {
            log.LogWarning("Super Adventurer Pack " + stage + " check: unexpected visual pool.");
            return;
        }
        int materials = 0;
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            // Edits go into this array and reach the renderer only through the assignment after
            // the loop.
            Material[] shared = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < shared.Length; i++)
            {
                Material material = shared[i];
                if (!material || !material.HasProperty(MainTex)) continue;
                // A material that already shows the plaid is counted but not copied again, so
                // repeated equips add no new materials.
                if (material.GetTexture(MainTex) == plaid)
                {
                    materials++;
                    continue;
                }
                // Matching the pack's own material name as well lets a renamed copy that lost its
                // plaid texture be fixed again.
                if (!material.name.StartsWith(DonorMaterial, StringComparison.OrdinalIgnoreCase) &&
                    !material.name.StartsWith(PackMaterial, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A copy is made so that the donor's shared material, which other backpacks still
                // use, keeps its texture.
                Material replacement = new Material(material) { name = PackMaterial };
                replacement.SetTexture(MainTex, plaid);
                shared[i] = replacement;
                changed = true;
                materials++;
            }
            if (changed) renderer.sharedMaterials = shared;
        }
        // Zero here means no renderer had a donor, pack or plaid material.
        if (materials == 0)
        {
            log.LogWarning("Super Adventurer Pack " + stage +
                " check: no backpack material found.");
            return;
        }
        log.LogInfo("Super Adventurer Pack " + stage + " check: " + visual.name +
            " uses the private plaid material.");
    }

    private static string TargetBlacksmith(Merchant merchant)
    {
        if (!merchant) return null;
        string holderId = merchant.HolderUID;
        // A shop counts only when both the scene and the holder UID match. Levant accepts two
        // holder IDs, and both map to Tokuga.
        switch (merchant.gameObject.scene.name)
        {
            case "Berg":
                return holderId == BlacksmithId ? "Quikiza" : null;
            case "CierzoNewTerrain":
                return holderId == BlacksmithId ? "Loud-Hammer" : null;
            case "Levant":
                return holderId == BlacksmithId || holderId == TokugaNormalPriceId ? "Tokuga" : null;
        }
        return null;
    }

    private static void SetBlacksmithPrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
    {
        // The first two parameters are the buying character and the merchant, and the last flag is
        // passed as true when SeedExistingStock logs a price.
        if (__instance.ItemID != PackId || TargetBlacksmith(__1) == null) return;
        // Normal game bookkeeping remembers an item this character just sold for one day. Preserve
        // that path; every other explicit blacksmith purchase gets the fixed price.
        if (!__2 && __0 &&
            EnvironmentConditions.GameTime < __instance.RebuyLimitTime &&
            __instance.PreviousOwnerUID == __0.UID) return;
        __result = ShopPrice;
    }

    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out string __state)
    {
        // Non-master clients never restock. GameTime is compared with the refresh time read before
        // the original runs, so this catches the calls that actually refresh.
        bool refreshDue = !PhotonNetwork.isNonMasterClientInRoom && EnvironmentConditions.GameTime >= ___m_nextRefreshTime;
        __state = refreshDue ? TargetBlacksmith(__instance.Merchant) : null;
    }

    private static void AfterRestock(MerchantPouch __instance, string __state)
    {
        // EnsureStock adds nothing when a copy is already present, so repeated refreshes keep at
        // most one generated pack.
        if (__state != null && EnsureStock(__instance)) log.LogInfo(__state + " restocked Super Adventurer Pack.");
    }

    private static Item FindStock(MerchantPouch pouch)
    {
        // Items pending destruction are ignored, so a pack being removed counts as out of stock.
        return pouch.GetItemsFromID(PackId).Find((item) => item && !item.IsPendingDestroy);
    }

    private static Item EnsureStock(MerchantPouch pouch)
    {
        Item stock = FindStock(pouch);
        // When the pack prefab is not registered, this returns null and nothing is generated.
        if (stock || !ResourcesPrefabManager.Instance.GetItemPrefab(PackId)) return stock;
        // The drop is created under the pouch's transform, and the second search confirms that the
        // item arrived.
        new SL_ItemDrop { DroppedItemID = PackId, MinQty = 1, MaxQty = 1 }.GenerateDrop(pouch.transform);
        return FindStock(pouch);
    }

    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1)
    {
        // First reopening of a shop in an already-existing save may have no restock event.
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom) return;
        string target = TargetBlacksmith(__instance);
        if (target == null) return;
        MerchantPouch pouch = __instance.MerchantPouch;
        Character host = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !host) return;

        // Example key: "hostUID:Berg:holderUID". The host's UID ties the record to the current
        // save, and the scene and holder tell shops apart.
        string key = host.UID + ":" + __instance.gameObject.scene.name + ":" + __instance.HolderUID;
        if (seededShops.Contains(key)) return;
        Item stock = EnsureStock(pouch);
        if (!stock)
        {
            log.LogWarning(target + " did not receive Super Adventurer Pack.");
            return;
        }
        log.LogInfo(target + " shop confirmed Super Adventurer Pack at " +
            stock.GetBuyValue(__1, __instance, true) + " silver.");
        // The key is recorded only after stock is confirmed, so a failed attempt runs again the
        // next time the shop is opened.
        seededShops.Add(key);
        seededStock.Value = string.Join(",", seededShops);
    }
}
