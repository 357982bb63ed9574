/*
 * Tests of the pack plugin. Before every test the plugin is started and the game items are added,
 * so the pack (ID -847380) is already registered. The tests check its patches and logged capacity,
 * the plaid material on its clone, its price, restocking, and seeding at its target blacksmiths,
 * as well as the conditions that seeding needs.
 */
using System.Linq;
using GallantExample;
using UnityEngine;
using Xunit;

namespace GallantTests
{
    public class PackTests : PluginTest
    {
        private const int Pack = -847380;
        private const string Guid = "local.welvera.superadventurerpack";

        /// <summary>
        /// xUnit creates a new instance for each test, so this setup runs before every test.
        /// </summary>
        public PackTests()
        {
            Start<SuperAdventurerPack>();
            World.AddGameItems();
        }

        [Fact]
        public void AwakePatchesAndTheBagTemplateLogsItsCapacity()
        {
            Assert.Equal(6, PatchedBy(Guid).Length);
            Assert.Contains("Super Adventurer Pack capacity: 95; restrict dodge: False.", Log);
        }

        [Fact]
        public void TheClonedBagIsPlaidAndTheDonorBagStays()
        {
            var material = Materials(World.Items[Pack].VisualPrefab).Single();
            Assert.Equal(("mat_itm_SuperAdventurerPack", "SuperAdventurerAlbedo"), (material.name, MainTexture(material)));
            Assert.Equal("-847380_SuperAdventurerPack", World.Items[Pack].VisualPrefab.name);
            // The donor bag's prefab keeps a material with no main texture, so only the clone is
            // plaid.
            Assert.Null(MainTexture(Materials(World.Items[World.BagDonorId].VisualPrefab).Single()));
            var slot = new GameObject("Slot").AddComponent<VisualSlot>();
            slot.PositionVisuals(World.Spawn<Item>(Pack));
            Assert.Same(material, Materials(slot.CurrentVisual).Single());
            Assert.Contains("equip check: -847380_SuperAdventurerPack(Clone) uses the private plaid material.", Log);
        }

        [Fact]
        public void PriceRestockAndSeedingAtItsThreeBlacksmiths()
        {
            var cierzo = World.Merchant("CierzoNewTerrain", World.BlacksmithId);
            Assert.Equal(5000, Price(Pack, cierzo));
            // Harmattan's Howard Brock is not one of this plugin's targets, so the price there
            // stays at the game's 300.
            Assert.Equal(300, Price(Pack, World.Merchant("Harmattan", World.HowardBrockId)));
            cierzo.MerchantPouch.RefreshInventory(null);
            Assert.Equal(1, Stock(cierzo, Pack));
            var levant = World.Merchant("Levant", "EYhBqM653UGhDd5kcdMFXg");
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Buy(levant, Pack);
            levant.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal(0, Stock(levant, Pack));
            Assert.Equal("host-7Qm:Levant:EYhBqM653UGhDd5kcdMFXg", Setting(Guid));
        }

        [Fact]
        public void SeedingNeedsAConfirmedHostAndAnOfflineOrMasterGame()
        {
            var berg = World.Merchant("Berg", World.BlacksmithId);
            // Three conditions are tried in turn: an unconfirmed visit, a client that is not the
            // master, and no world host. None of them may seed the pack or record the merchant.
            berg.OnReceiveConfirmStartShopping(false, World.Host);
            PhotonNetwork.isNonMasterClientInRoom = true;
            berg.OnReceiveConfirmStartShopping(true, World.Host);
            PhotonNetwork.isNonMasterClientInRoom = false;
            CharacterManager.Instance.WorldHostCharacter = null;
            berg.OnReceiveConfirmStartShopping(true, World.Host);
            Assert.Equal((0, ""), (Stock(berg, Pack), Setting(Guid)));
        }
    }
}
