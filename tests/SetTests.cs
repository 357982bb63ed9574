/*
 * Checks the knight-set plug-in once it has started: its loaded finishes and patch count, the
 * recoloured visuals of the four pieces, the strapless armor mesh and its signature check, the
 * copied stats, prices, and how merchants are seeded. Most tests call World.AddGameItems first so
 * the pieces exist; the last adds them in two steps to see a partial seed.
 */
using System.Linq;
using GallantExample;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GallantTests
{
    public class SetTests : PluginTest
    {
        /// <summary>
        /// The four piece ids, in the order that Set and the price and stock assertions use.
        /// </summary>
        private const int Armor = -847391, Helmet = -847392, Boots = -847393, Shield = -847394;
        private static readonly int[] Set = { Armor, Helmet, Boots, Shield };
        private const string Guid = "local.welvera.gallantknightset";

        public SetTests() => Start<GallantKnightSet>();

        private static Mesh ArmorMesh(Item item) =>
            item.VisualPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh;

        [Fact]
        public void AwakeLoadsThreeFinishesWithTheHelmetSharingTheArmorNormalMap()
        {
            var finish = Traverse.Create(typeof(GallantKnightSet));
            var armor = finish.Field("armorFinish");
            Assert.Same(armor.Field("Normal").GetValue(), finish.Field("helmetFinish").Field("Normal").GetValue());
            Assert.Equal("GallantKnightShieldNormal", finish.Field("shieldFinish").Field<Texture2D>("Normal").Value.name);
            Assert.Equal(7, PatchedBy(Guid).Length);
        }

        [Fact]
        public void EachPieceIsRecolouredAndTheShieldOnlyOnItsSpikedOvalMesh()
        {
            World.AddGameItems();
            // MainTexture gives null for a material without _MainTex, and string.Join writes that
            // as an empty entry. The shield's trailing comma means its second material was left
            // alone, and 2300070 shows two untextured materials.
            string Textures(int id) => string.Join(",", Materials(World.Items[id].VisualPrefab).Select(MainTexture));
            Assert.Equal("GallantKnightArmorAlbedo,GallantKnightArmorAlbedo", Textures(Armor));
            Assert.Equal("GallantKnightHelmetAlbedo", Textures(Helmet));
            Assert.Equal("GallantKnightArmorAlbedo", Textures(Boots));
            Assert.Equal("GallantKnightShieldAlbedo,", Textures(Shield));
            Assert.Equal(",", Textures(2300070));
            var slot = new GameObject("Slot").AddComponent<VisualSlot>();
            slot.PositionVisuals(World.Spawn<Item>(Armor));
            Assert.Equal(Materials(World.Items[Armor].VisualPrefab), Materials(slot.CurrentVisual));
        }

        [Fact]
        public void TheArmorGetsAStraplessCopyOfTheDonorMeshBuiltOnce()
        {
            World.AddGameItems();
            var mesh = ArmorMesh(World.Items[Armor]);
            Assert.Equal("mdl_GallantKnightArmor_Strapless", mesh.name);
            // Entries 12 to 17 of the triangle list, where i / 3 is 4 or 5, are the fifth and
            // sixth triangles; the strapless copy drops exactly those.
            var kept = World.DonorArmorTriangles.Where((_, i) => i / 3 != 4 && i / 3 != 5);
            Assert.Equal(kept, mesh.GetTriangles(0));
            // The donor 3100080 keeps its full triangle list, so the edit went to a copy and not
            // to the shared mesh.
            Assert.Equal(World.DonorArmorTriangles, ArmorMesh(World.Items[3100080]).GetTriangles(0));
            // Cloning the visuals a second time hands back the same Mesh object, so the copy is
            // made once and reused.
            var again = SideLoader.CustomItemVisuals.CloneAndSetVisuals(World.Spawn<Item>(Armor), World.Items[3100080].VisualPrefab.gameObject);
            Assert.Same(mesh, again.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh);
        }

        [Theory]
        [InlineData(9, false)]
        [InlineData(8, true)]
        public void TheStrapMaskRejectsAWrongVertexCountOrChecksum(int vertices, bool reversed)
        {
            var donor = World.Items[3100080];
            var skin = donor.VisualPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            skin.sharedMesh = new Mesh { name = World.DonorArmorMesh, vertices = new Vector3[vertices] };
            var triangles = reversed ? World.DonorArmorTriangles.Reverse() : World.DonorArmorTriangles;
            skin.sharedMesh.SetTriangles(triangles.ToList(), 0, false);
            // Items are added after the donor mesh is replaced, so the plug-in sees the altered
            // mesh.
            World.AddGameItems();
            Assert.Same(skin.sharedMesh, ArmorMesh(World.Items[Armor]));
            Assert.Contains("Gallant Knight Armor strap mesh signature did not match.", Log);
        }

        [Fact]
        public void ProtectionComesFromTheDonorsAndTheShieldGetsImpactResistance()
        {
            World.AddGameItems();
            float Protection(int id) => Traverse.Create(World.Items[id].GetComponent<EquipmentStats>())
                .Field<float[]>("m_damageProtection").Value[0];
            // Element 0 of m_damageProtection is read for each item; the last id is the donor
            // 3100080.
            Assert.Equal(new[] { 12f, 8f, 7f, 10f }, new[] { Armor, Helmet, Boots, 3100080 }.Select(Protection));
            var stats = World.Items[Boots].GetComponent<EquipmentStats>();
            Assert.Equal((100f, 100f), (stats.HeatProtection, stats.ColdProtection));
            Assert.Equal(25f, Traverse.Create(World.Items[Shield].GetComponent<EquipmentStats>()).Field<float>("m_impactResistance").Value);
            // The shield reads 25 while 2300070 stays at 15, so the value is set on the new item
            // only.
            Assert.Equal(15f, Traverse.Create(World.Items[2300070].GetComponent<EquipmentStats>()).Field<float>("m_impactResistance").Value);
        }

        [Fact]
        public void PricesRestockAndSeedingForTheFourPieces()
        {
            World.AddGameItems();
            var sirocco = World.Merchant("NewSirocco", "QyJwLKySB0epxpEG3EBICQ");
            // Prices follow Set order: armor 3500, helmet 2500, boots 2500, shield 5000.
            Assert.Equal(new[] { 3500, 2500, 2500, 5000 }, Set.Select(id => Price(id, sirocco)));
            sirocco.MerchantPouch.RefreshInventory(null);
            Assert.All(Set, id => Assert.Equal(1, Stock(sirocco, id)));
            var monsoon = World.Merchant("Monsoon", World.BlacksmithId);
            // The first confirm seeds the shop. After the helmet is bought, a second confirm does
            // not restock it, which leaves 1, 0, 1, 1.
            monsoon.OnReceiveConfirmStartShopping(true, World.Host);
            Buy(monsoon, Helmet);
            monsoon.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal(new[] { 1, 0, 1, 1 }, Set.Select(id => Stock(monsoon, id)));
        }

        [Fact]
        public void APartialSeedIsNotRecordedAndIsRetried()
        {
            // Only three pieces exist, each based on 3100080 plus its Set index, so the helmet
            // uses 3100081.
            foreach (var id in new[] { Armor, Helmet, Boots }) World.AddItem(id, 3100080 + System.Array.IndexOf(Set, id), "piece", new SideLoader.SL_Armor());
            var berg = World.Merchant("Berg", World.BlacksmithId);
            berg.OnReceiveConfirmStartShopping(true, World.Host);
            // With the shield missing, the armor is stocked but SeededStock stays empty, so the
            // shop still counts as unseeded.
            Assert.Equal(("", 1), (Setting(Guid), Stock(berg, Armor)));
            World.AddItem(Shield, 2300070, "shield", new SideLoader.SL_MeleeWeapon());
            berg.OnReceiveConfirmStartShopping(true, World.Host);
            // Once the shield exists, the retry records the shop key and adds the shield without
            // stocking a second armor.
            Assert.Equal(("host-7Qm:Berg:" + World.BlacksmithId, 1, 1), (Setting(Guid), Stock(berg, Armor), Stock(berg, Shield)));
        }
    }
}
