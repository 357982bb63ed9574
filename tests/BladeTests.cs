using System.Linq;
using GallantExample;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using Xunit;

namespace GallantTests
{
    public class BladeTests : PluginTest
    {
        private const int Blade = -847390;
        private const string Guid = "local.modder.gallantknightblade";

        [Fact]
        public void AwakeBindsTheSettingLoadsTexturesAndPatchesSixMethods()
        {
            Start<GallantKnightBlade>();
            // The setting starts empty before any merchant is seeded, and Assert.Equal compares
            // arrays in order, so the patched names must come back in exactly this order.
            Assert.Equal("", Setting(Guid));
            Assert.Equal(new[] { "CustomItemVisuals.CloneAndSetVisuals", "Item.GetBuyValue",
                "Merchant.OnReceiveConfirmStartShopping", "MerchantPouch.RefreshInventory",
                "SL_MeleeWeapon.ApplyToItem", "VisualSlot.PositionVisuals" }, PatchedBy(Guid));
            // Traverse reads the plugin's private normals field, which is the texture loaded in
            // Awake; the texture must be linear.
            var normals = Traverse.Create(typeof(GallantKnightBlade)).Field<Texture2D>("normals").Value;
            Assert.Equal(("GallantKnightNormal", 1, true), (normals.name, normals.width, normals.linear));
        }

        [Fact]
        public void TheBladeCloneIsRenamedAndGetsAPrivateMaterial()
        {
            Start<GallantKnightBlade>();
            var blade = World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            Assert.Equal("-847390_GallantKnightBlade", blade.VisualPrefab.name);
            var material = Materials(blade.VisualPrefab).Single();
            Assert.Equal(("mat_itm_GallantKnightBlade", "GallantKnightAlbedo"), (material.name, MainTexture(material)));
            // The iron sword's own prefab keeps its stock material with no main texture, so the
            // template clone did not touch the donor.
            var stock = Materials(World.Items[2000010].VisualPrefab).Single();
            Assert.Equal(("mat_itm_longsword", null), (stock.name, MainTexture(stock)));
            // Cloning the iron sword itself gives only the default "(Clone)" name and the shared
            // stock material, so renaming and the private material happen for the blade's ID only.
            var other = CustomItemVisuals.CloneAndSetVisuals(World.Spawn<Item>(2000010), World.Items[2000010].VisualPrefab.gameObject);
            Assert.Equal("2000010_IronSword(Clone)", other.name);
            Assert.Same(stock, Materials(other.transform).Single());
        }

        [Fact]
        public void TheEquipCheckReappliesTheMaterialWithoutCopyingItAgain()
        {
            Start<GallantKnightBlade>();
            World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            var slot = new GameObject("Slot").AddComponent<VisualSlot>();
            var blade = World.Spawn<Item>(Blade);
            // Running the equip check twice must keep the same material instance rather than
            // copying it again.
            slot.PositionVisuals(blade);
            var applied = Materials(slot.CurrentVisual).Single();
            slot.PositionVisuals(blade);
            Assert.Same(applied, Materials(slot.CurrentVisual).Single());
            var renderer = slot.CurrentVisual.GetComponentsInChildren<Renderer>(true)[0];
            // Putting the stock longsword material back on the renderer simulates a lost material;
            // the next equip check restores the blade albedo.
            renderer.sharedMaterials = new[] { World.Material("mat_itm_longsword") };
            slot.PositionVisuals(blade);
            Assert.Equal("GallantKnightAlbedo", MainTexture(renderer.sharedMaterials[0]));
            Assert.Contains("has 1 blade material(s)", Log);
        }

        [Fact]
        public void TheBladeGetsScaledIronSwordDamageAndTheIronSwordStays()
        {
            Start<GallantKnightBlade>();
            // Each iron attack has one damage value, and each blade attack has two. The iron base
            // is 25, so the attack ratios are 25/25 = 1 and 37.5/25 = 1.5. Applied to the blade's
            // 30 physical and 10 fire, these give (30, 10) and (45, 15). Values are rounded to 3
            // places because the scaling is done in floats.
            var blade = (Weapon)World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            Assert.Equal(30f, blade.GetBaseDamageOfType(DamageType.Types.Physical), 3);
            Assert.Equal(10f, blade.GetBaseDamageOfType(DamageType.Types.Fire), 3);
            var attacks = blade.GetComponent<WeaponStats>().Attacks;
            Assert.Equal(new[] { 30f, 10f, 45f, 15f }, attacks.SelectMany(a => a.Damage).Select(d => (float)System.Math.Round(d, 3)));
            // Reading the iron sword after the blade is built checks that its stats were not
            // changed.
            var iron = World.Items[2000010].GetComponent<WeaponStats>();
            Assert.Equal(25f, iron.BaseDamage.TotalDamage);
            Assert.Equal(new[] { 25f, 37.5f }, iron.Attacks.SelectMany(a => a.Damage));
        }

        [Fact]
        public void TheBladeCosts10000AtATargetBlacksmithOnly()
        {
            Start<GallantKnightBlade>();
            World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            // Only a target blacksmith charges 10000. A general store charges 300 for the blade,
            // and the same blacksmith charges 300 for the iron sword, so the override depends on
            // both the merchant and the item ID.
            Assert.Equal(10000, Price(Blade, World.Merchant("CierzoNewTerrain", World.BlacksmithId)));
            Assert.Equal(300, Price(Blade, World.Merchant("CierzoNewTerrain", "general-store")));
            Assert.Equal(300, Price(2000010, World.Merchant("Berg", World.BlacksmithId)));
        }

        [Fact]
        public void ARefreshLeavesOneBladeInStock()
        {
            Start<GallantKnightBlade>();
            World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            var berg = World.Merchant("Berg", World.BlacksmithId);
            berg.MerchantPouch.RefreshInventory(null);
            Assert.Equal(1, Stock(berg, Blade));
            // A drop table that also lists the blade, run after GameTime moves past the refresh
            // time, must still leave a single copy rather than two.
            var table = new GameObject("Table").AddComponent<Dropable>();
            table.ItemIDs.Add(Blade);
            EnvironmentConditions.GameTime += 100;
            berg.MerchantPouch.RefreshInventory(table);
            Assert.Equal(1, Stock(berg, Blade));
        }

        [Fact]
        public void TheFirstVisitSeedsOnceAndTheRecordOutlivesARestart()
        {
            Start<GallantKnightBlade>();
            World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            var levant = World.Merchant("Levant", World.BlacksmithId);
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal(1, Stock(levant, Blade));
            // The record is a colon-joined key that ends in the scene and the holder ID.
            Assert.Equal("host-7Qm:Levant:" + World.BlacksmithId, Setting(Guid));
            // Once the blade has been bought, a second visit must not seed it again.
            Buy(levant, Blade);
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal(0, Stock(levant, Blade));
            // Unloading and restarting the plugin keeps the record in the setting, so the
            // restarted plugin does not seed again.
            Unload();
            Start<GallantKnightBlade>();
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal(0, Stock(levant, Blade));
        }

        /// <summary>
        /// The cases cover several patterns. Most towns match the common blacksmith holder.
        /// Harmattan matches only HowardBrockId. New Sirocco matches a BlacksmithMerchant_Dialog
        /// parent with any holder, or one specific holder, while a tavern parent gives 300. Caldera
        /// never matches.
        /// </summary>
        [Theory]
        [InlineData("CierzoNewTerrain", World.BlacksmithId, null, 10000)]
        [InlineData("Berg", World.BlacksmithId, null, 10000)]
        [InlineData("Levant", "EYhBqM653UGhDd5kcdMFXg", null, 10000)]
        [InlineData("Monsoon", World.BlacksmithId, null, 10000)]
        [InlineData("Harmattan", World.HowardBrockId, null, 10000)]
        [InlineData("Harmattan", World.BlacksmithId, null, 300)]
        [InlineData("NewSirocco", "any-holder", "BlacksmithMerchant_Dialog", 10000)]
        [InlineData("NewSirocco", "QyJwLKySB0epxpEG3EBICQ", null, 10000)]
        [InlineData("NewSirocco", World.BlacksmithId, "TavernMerchant_Dialog", 300)]
        [InlineData("Caldera", World.BlacksmithId, null, 300)]
        public void TargetBlacksmithGoesBySceneAndHolder(string scene, string holder, string parent, int price)
        {
            Start<GallantKnightBlade>();
            World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            Assert.Equal(price, Price(Blade, World.Merchant(scene, holder, parent)));
        }

        [Fact]
        public void TheRebuyWindowKeepsTheGamesPriceForTheSellerOnly()
        {
            Start<GallantKnightBlade>();
            World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            var smith = World.Merchant("Berg", World.BlacksmithId);
            var sold = World.Spawn<Item>(Blade);
            sold.PreviousOwnerUID = World.Host.UID;
            sold.RebuyLimitTime = EnvironmentConditions.GameTime + 24;
            // With the third argument false, the previous owner still inside the rebuy window gets
            // the game's 300. Passing true, changing the previous owner, or reaching the limit
            // time each bring back the 10000 price.
            Assert.Equal(300, sold.GetBuyValue(World.Host, smith, false));
            Assert.Equal(10000, sold.GetBuyValue(World.Host, smith, true));
            sold.PreviousOwnerUID = "someone-else";
            Assert.Equal(10000, sold.GetBuyValue(World.Host, smith, false));
            sold.PreviousOwnerUID = World.Host.UID;
            // Adding 24 makes GameTime equal to RebuyLimitTime, which already counts as outside
            // the window.
            EnvironmentConditions.GameTime += 24;
            Assert.Equal(10000, sold.GetBuyValue(World.Host, smith, false));
        }

        [Fact]
        public void RestockIsSkippedBeforeTheRefreshTimeAndForANonMasterClient()
        {
            Start<GallantKnightBlade>();
            World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            var berg = World.Merchant("Berg", World.BlacksmithId);
            berg.MerchantPouch.RefreshInventory(null);
            Buy(berg, Blade);
            // A refresh right after the purchase comes before the refresh time, so no new blade is
            // stocked.
            berg.MerchantPouch.RefreshInventory(null);
            Assert.Equal(0, Stock(berg, Blade));
            EnvironmentConditions.GameTime += 100;
            // Even after GameTime passes the refresh time, a client that is not the master must
            // not restock.
            PhotonNetwork.isNonMasterClientInRoom = true;
            berg.MerchantPouch.RefreshInventory(null);
            Assert.Equal(0, Stock(berg, Blade));
        }

        [Fact]
        public void SeedingIsRetriedAfterAFailedDrop()
        {
            Start<GallantKnightBlade>();
            var levant = World.Merchant("Levant", World.BlacksmithId);
            // At this point the blade template is not registered, so the drop fails. The failure
            // is logged and nothing is recorded, which allows the next visit to try again.
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Contains("Tokuga did not receive Gallant Knight Blade.", Log);
            Assert.Equal("", Setting(Guid));
            World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal(1, Stock(levant, Blade));
            Assert.NotEqual("", Setting(Guid));
        }

        [Fact]
        public void ANegativeFirstAttackEntryIsKeptAsItIs()
        {
            Start<GallantKnightBlade>();
            // The iron sword's second attack is changed before the blade is built, so the template
            // reads -1. The blade keeps -1 for both of its damage entries instead of scaling it.
            World.Items[2000010].GetComponent<WeaponStats>().Attacks[1].Damage = new System.Collections.Generic.List<float> { -1f };
            var blade = World.AddItem(Blade, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon());
            Assert.Equal(new[] { -1f, -1f }, blade.GetComponent<WeaponStats>().Attacks[1].Damage);
        }

        [Fact]
        public void ACloneEqualToItsSourceIsLeftUntouched()
        {
            Start<GallantKnightBlade>();
            // This source carries no ItemVisual component, so the stub hands it back without
            // cloning. The test checks that the patch neither renames it nor swaps its material.
            var source = new GameObject("2000010_IronSword");
            source.AddComponent<Renderer>().sharedMaterials = new[] { World.Material("mat_itm_longsword") };
            var blade = World.Spawn<Item>(2000010);
            blade.ItemID = Blade;
            Assert.Same(source, CustomItemVisuals.CloneAndSetVisuals(blade, source));
            Assert.Equal(("2000010_IronSword", "mat_itm_longsword"), (source.name, Materials(source.transform).Single().name));
        }
    }
}
