/*
 * Checks the weapons plug-in, with game items added before every test: the six registered designs
 * and their textures, recolouring, rescaled damage, merchant prices and seeding, and the pistol's
 * reload skill. Pistol puts a pistol in the host's left hand and builds a reload skill. Cast
 * clears LastUsedSkill before each cast, so tests can tell whether the host recorded the skill.
 * The shop tests read or write the plug-in's static seededInventoryKeys and its SeededStock
 * setting.
 */
using System.Collections;
using System.Linq;
using GallantExample;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GallantTests
{
    public class WeaponsTests : PluginTest
    {
        private const string Guid = "ralnelin.gallantv2.gallantknightweapons";
        private const int Axe = -847395, Greatsword = -847396, PistolId = -847400;
        /// <summary>
        /// Design order is the axe first, the greatsword second and the pistol last; the expected
        /// arrays below follow it.
        /// </summary>
        private static readonly int[] Designs = { -847395, -847396, -847397, -847398, -847399, -847400 };

        public WeaponsTests()
        {
            Start<GallantKnightWeapons>();
            World.AddGameItems();
        }

        [Fact]
        public void AwakeRegistersSixDesignsWith21TexturesAndAllPatches()
        {
            var designs = (IDictionary)AccessTools.Field(typeof(GallantKnightWeapons), "Designs").GetValue(null);
            Assert.Equal(Designs.OrderBy(id => id), designs.Keys.Cast<int>().OrderBy(id => id));
            // Each design's Finishes supply Albedo, Surface and Normal textures. Distinct folds
            // shared ones together before the textures one pixel wide are counted.
            var textures = designs.Values.Cast<object>().SelectMany(d => Traverse.Create(d).Field<object[]>("Finishes").Value)
                .SelectMany(f => new[] { "Albedo", "Surface", "Normal" }.Select(t => Traverse.Create(f).Field<Texture2D>(t).Value));
            Assert.Equal(21, textures.Distinct().Count(t => t.width == 1));
            Assert.Equal(10, PatchedBy(Guid).Length);
        }

        [Fact]
        public void EachDesignIsRecolouredAndPassesItsEquipCheck()
        {
            foreach (var id in Designs)
            {
                var slot = new GameObject("Slot").AddComponent<VisualSlot>();
                var item = World.Spawn<Item>(id);
                // Positioning the same item twice checks that a repeated call still leaves the
                // recoloured materials.
                slot.PositionVisuals(item);
                slot.PositionVisuals(item);
                var materials = Materials(slot.CurrentVisual);
                // Material and texture names must pair up, such as
                // mat_GallantKnightGreatswordBlade with a GallantKnightGreatswordBlade albedo.
                Assert.All(materials, m => Assert.Equal(m.name.Replace("mat_", ""), MainTexture(m).Replace("Albedo", "")));
                Assert.Equal(id == Greatsword ? 2 : 1, materials.Length);
            }
            Assert.Equal(new[] { "mat_GallantKnightGreatswordBlade", "mat_GallantKnightGreatswordHilt" },
                Materials(World.Items[Greatsword].VisualPrefab).Select(m => m.name));
            // The base item 2010000 keeps its single original material.
            Assert.Equal("mat_itm_hugeSword", Materials(World.Items[2010000].VisualPrefab).Single().name);
            Assert.DoesNotContain("Warning", Log);
        }

        [Fact]
        public void EachDesignIsRescaledFromItsBaseItem()
        {
            // Expected physical and fire base damage per design, in Designs order; the last
            // argument to Assert.Equal is the decimal precision.
            var expected = new[] { (42f, 10f), (50f, 12f), (43f, 9f), (44f, 8f), (49f, 9f), (68f, 16f) };
            for (int i = 0; i < Designs.Length; i++)
            {
                var weapon = (Weapon)World.Items[Designs[i]];
                Assert.Equal(expected[i].Item1, weapon.GetBaseDamageOfType(DamageType.Types.Physical), 3);
                Assert.Equal(expected[i].Item2, weapon.GetBaseDamageOfType(DamageType.Types.Fire), 3);
            }
            // Greatsword base 45: the second attack of 60 becomes 60 × 50 / 45 physical and 12 × 60 / 45 fire.
            Assert.Equal(new[] { 66.667f, 16f }, World.Items[Greatsword].GetComponent<WeaponStats>().Attacks[1].Damage
                .Select(d => (float)System.Math.Round(d, 3)));
            // The base item 2100080 still totals 45, so the rescale is applied to the design's own
            // stats.
            Assert.Equal(45f, World.Items[2100080].GetComponent<WeaponStats>().BaseDamage.TotalDamage);
        }

        [Fact]
        public void PricesRestockAndSeedingCoverAllSixDesigns()
        {
            var berg = World.Merchant("Berg", World.BlacksmithId);
            // Five designs cost 5000 at the blacksmith and the pistol costs 5500. The axe is 300
            // at Berg's general store, so the price depends on the merchant.
            Assert.Equal(new[] { 5000, 5000, 5000, 5000, 5000, 5500 }, Designs.Select(id => Price(id, berg)));
            Assert.Equal(300, Price(Axe, World.Merchant("Berg", "general-store")));
            berg.MerchantPouch.RefreshInventory(null);
            Assert.All(Designs, id => Assert.Equal(1, Stock(berg, id)));
            var levant = World.Merchant("Levant", World.BlacksmithId);
            // The first confirm stocks all six designs; buying the axe and confirming again does
            // not restock it.
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.All(Designs, id => Assert.Equal(1, Stock(levant, id)));
            Buy(levant, Axe);
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal(0, Stock(levant, Axe));
            // SeededStock holds one comma-separated entry per design: the shop key with the item
            // id appended.
            Assert.Equal(Designs.Select(id => "host-7Qm:Levant:" + World.BlacksmithId + ":" + id), Setting(Guid).Split(','));
        }

        private (ProjectileWeapon, WeaponLoadoutItem, PistolSkill) Pistol()
        {
            var pistol = World.Spawn<ProjectileWeapon>(PistolId);
            World.Host.LeftHandWeapon = pistol;
            var skill = new GameObject("FireReload").AddComponent<PistolSkill>();
            skill.ItemID = World.PistolSkillId;
            return (pistol, pistol.GetComponent<WeaponLoadoutItem>(), skill);
        }

        private bool Cast(PistolSkill skill, Character.SpellCastModifier modifier = Character.SpellCastModifier.None)
        {
            // Clearing LastUsedSkill means a null afterwards shows that the cast did not record
            // the skill.
            World.Host.LastUsedSkill = null;
            return World.Host.CastSpell(Character.SpellCastType.GenericSkill, skill.gameObject, modifier, 0, 1f);
        }

        [Fact]
        public void ThePistolReloadsInstantlyUntilSixShotsThenNeedsANormalLoad()
        {
            // Starting empty, the first cast loads one shot and records the skill. The next five
            // fire-and-cast rounds reload to 1 with nothing recorded. The sixth round leaves the
            // pistol empty with the skill recorded, and a manual Load brings the instant reload
            // back.
            var (pistol, loadout, skill) = Pistol();
            Assert.True(Cast(skill));
            Assert.Equal((1, (Item)skill), (loadout.RemainingShots, World.Host.LastUsedSkill));
            for (int shot = 0; shot < 5; shot++)
            {
                loadout.ReduceShotAmount(false);
                Assert.True(Cast(skill));
                Assert.Equal((1, null), (loadout.RemainingShots, World.Host.LastUsedSkill));
            }
            loadout.ReduceShotAmount(false);
            Assert.True(Cast(skill));
            Assert.Equal((0, (Item)skill), (loadout.RemainingShots, World.Host.LastUsedSkill));
            loadout.Load(false);
            loadout.ReduceShotAmount(false);
            Assert.True(Cast(skill));
            Assert.Equal((1, null), (loadout.RemainingShots, World.Host.LastUsedSkill));
        }

        [Fact]
        public void OnlyRealShotsCountTowardTheLock()
        {
            var (pistol, loadout, skill) = Pistol();
            // Seven shot reductions on a pistol that starts empty still leave the next cast as an
            // instant reload.
            loadout.ReduceShotAmount(false);
            for (int shot = 0; shot < 6; shot++) loadout.ReduceShotAmount(false);
            Assert.True(Cast(skill));
            Assert.Null(World.Host.LastUsedSkill);
            // Five more fire-and-cast rounds then leave it empty, and the following cast records
            // the skill without loading.
            for (int shot = 0; shot < 5; shot++) { loadout.ReduceShotAmount(false); Cast(skill); }
            Assert.Equal(0, loadout.RemainingShots);
            Cast(skill);
            Assert.Equal((0, (Item)skill), (loadout.RemainingShots, World.Host.LastUsedSkill));
        }

        [Fact]
        public void ACastThatIsNotAllowedIsRefusedAndOtherCastsFallThrough()
        {
            var (pistol, loadout, skill) = Pistol();
            loadout.ReduceShotAmount(false);
            // With InLocomotion false, the cast returns false and records nothing.
            World.Host.InLocomotion = false;
            Assert.False(Cast(skill));
            Assert.Null(World.Host.LastUsedSkill);
            // With m_nextAttackAllowed set to 1 and the Immobilized modifier, the cast goes
            // through and one shot is loaded.
            Traverse.Create(World.Host).Field("m_nextAttackAllowed").SetValue(1);
            Assert.True(Cast(skill, Character.SpellCastModifier.Immobilized));
            Assert.Equal(1, loadout.RemainingShots);
            // With the axe design held instead, the cast records the skill the normal way rather
            // than taking the instant path.
            World.Host.LeftHandWeapon = World.Spawn<Weapon>(-847395);
            Assert.True(Cast(skill));
            Assert.Equal(skill, World.Host.LastUsedSkill);
        }

        [Fact]
        public void ABareShopRecordSkipsTheAxeAndGreatswordOnly()
        {
            var levant = World.Merchant("Levant", World.BlacksmithId);
            // A key without the ":id" suffix makes seeding skip the axe and greatsword, while the
            // other four designs are still stocked.
            Traverse.Create(typeof(GallantKnightWeapons)).Field<System.Collections.Generic.HashSet<string>>("seededInventoryKeys")
                .Value.Add("host-7Qm:Levant:" + World.BlacksmithId);
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal(new[] { 0, 0, 1, 1, 1, 1 }, Designs.Select(id => Stock(levant, id)));
        }

        [Fact]
        public void ANegativeFirstAttackEntryBecomesTwoCopies()
        {
            // The axe's second attack lists two damage entries of -1.
            Assert.Equal(new[] { -1f, -1f }, World.Items[Axe].GetComponent<WeaponStats>().Attacks[1].Damage);
        }
    }
}
