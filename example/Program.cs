// The example host: plays the plug-in host and the game over the stand-ins. It starts the four
// plug-ins, sets up the world, calls the game methods that their patches hook, and prints the results.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GallantExample
{
    public static class Program
    {
        private static World world;

        public static void Main()
        {
            var config = Path.Combine(AppContext.BaseDirectory, "config");
            // Removes config files from an earlier run. ConfigFile loads any existing file when it
            // is built and Bind takes the saved value over the default, so leftover values would
            // change what the plug-ins start with.
            if (Directory.Exists(config)) Directory.Delete(config, true);
            // World must exist before the plug-ins start. Its constructor replaces the
            // ResourcesPrefabManager and CharacterManager singletons, sets GameTime to 100, clears
            // the Photon flag and registers the donor items.
            world = new World();

            Heading("Load: each plug-in's Awake");
            // World.Start sets Paths.ConfigPath before adding the component, because
            // BaseUnityPlugin's constructor reads it to place GUID + ".cfg". Each plug-in
            // therefore writes its own file into this folder.
            World.Start<GallantKnightBlade>(config);
            World.Start<GallantKnightWeapons>(config);
            World.Start<SuperAdventurerPack>(config);
            World.Start<GallantKnightSet>(config);
            // Sorting by type name plus method name keeps the listing in a fixed order from run to
            // run, whatever order Harmony reports.
            foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name + m.Name))
            {
                var info = Harmony.GetPatchInfo(method);
                Console.WriteLine(method.DeclaringType.Name + "." + method.Name + ": " + info.Prefixes.Count +
                    " prefix(es), " + info.Postfixes.Count + " postfix(es) by " + string.Join(", ", info.Owners));
            }
            foreach (var field in new[] { "albedo", "surface", "normals" })
            {
                // Reads the plug-in's static fields by name through Traverse. A field left null
                // here would throw on texture.name.
                var texture = Traverse.Create(typeof(GallantKnightBlade)).Field<Texture2D>(field).Value;
                Console.WriteLine("Blade " + field + ": " + texture.name + " " + texture.width + "x" + texture.height + (texture.linear ? " linear" : " sRGB"));
            }
            var set = Traverse.Create(typeof(GallantKnightSet));
            Console.WriteLine("Set finishes: " + string.Join(", ", new[] { "armorFinish", "helmetFinish", "shieldFinish" }.Select(f =>
                set.Field(f).Field<string>("MaterialName").Value + " normal " + set.Field(f).Field<Texture2D>("Normal").Value.name)));
            // Reads Count as a property by reflection, so it works for any collection type the
            // Designs field holds.
            Console.WriteLine("Weapon designs: " + Traverse.Create(typeof(GallantKnightWeapons)).Field("Designs").Property("Count").GetValue());
            foreach (var file in Directory.GetFiles(config).OrderBy(f => f))
                Console.WriteLine(Path.GetFileName(file) + ": " + Setting(file));

            Heading("Recolour, damage and stats: the item framework loads the items");
            // Runs after every plug-in has started, so any hook on item loading is already in
            // place for all twelve items.
            world.AddGameItems();
            // The twelve IDs are the items AddGameItems creates: seven weapons, the bag, three
            // armor pieces and the shield.
            foreach (var id in new[] { -847390, -847395, -847396, -847397, -847398, -847399, -847400, -847380, -847391, -847392, -847393, -847394 })
                Console.WriteLine(id + " visual " + world.Items[id].VisualPrefab.name + ": " + Materials(world.Items[id].VisualPrefab.gameObject));
            // 2000010 is the Iron Sword donor. Its prefab must keep its own material after the
            // blade was cloned from it.
            Console.WriteLine("Iron Sword prefab stays: " + Materials(world.Items[2000010].VisualPrefab.gameObject));
            // Runs the visual clone for an ordinary Iron Sword rather than one of the new items.
            // The printed materials show whether it was left alone.
            var other = SideLoader.CustomItemVisuals.CloneAndSetVisuals(World.Spawn<Item>(2000010), world.Items[2000010].VisualPrefab.gameObject);
            Console.WriteLine("Rejected: another item's clone stays " + other.name + ": " + Materials(other));

            Heading("Equip check: VisualSlot.PositionVisuals, twice");
            foreach (var id in new[] { -847390, -847396, -847380, -847391, -847394 })
            {
                // A fresh slot per item means the first PositionVisuals has no current visual and
                // always instantiates one.
                var slot = new GameObject("Slot").AddComponent<VisualSlot>();
                var item = World.Spawn<Item>(id);
                slot.PositionVisuals(item);
                var first = slot.CurrentVisual.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0];
                // In the stub, the second call returns early when the number before the first '_'
                // of the current visual's name equals the item ID. Comparing sharedMaterials[0] by
                // reference then shows whether the material survived the repeat.
                slot.PositionVisuals(item);
                Console.WriteLine(id + " equipped " + slot.CurrentVisual.name + ": " + Materials(slot.CurrentVisual.gameObject) +
                    "; same material after the second check: " + (first == slot.CurrentVisual.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0]));
            }

            Heading("Strapless armor");
            var armorSkin = world.Items[-847391].VisualPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            var donorSkin = world.Items[3100080].VisualPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            // GetIndexCount(0) / 3 gives the triangle count. The donor mesh has 36 indices, so it
            // prints 12.
            Console.WriteLine("Armor mesh " + armorSkin.sharedMesh.name + ": " + armorSkin.sharedMesh.GetIndexCount(0) / 3 +
                " triangles; donor " + donorSkin.sharedMesh.name + " keeps " + donorSkin.sharedMesh.GetIndexCount(0) / 3);
            var worn = world.Donor<Item>(3100090, "BlueSandArmorWorn", "mat_cha_blueSandArmor");
            // Builds a second donor whose mesh has the same 36 indices in reverse order and
            // another name. It has the same triangle count but not the layout the first donor has.
            var wornSkin = World.AddMesh(worn, "mdl_cha_blueSandArmor_worn", World.DonorArmorTriangles.Reverse().ToArray());
            var rejected = SideLoader.CustomItemVisuals.CloneAndSetVisuals(World.Spawn<Item>(-847391), worn.VisualPrefab.gameObject);
            Console.WriteLine("Rejected: a donor that does not match keeps " +
                rejected.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh.name + ", " + wornSkin.sharedMesh.GetIndexCount(0) / 3 + " triangles");

            Heading("Damage and stats");
            foreach (var id in new[] { -847390, -847395, -847396, -847397, -847398, -847399, -847400, 2000010 })
            {
                // World.Weapon gives each donor one Physical base damage and one attack per extra
                // number. The Iron Sword 2000010 is listed unchanged, as base 25 with attacks 25
                // and 37.5, for comparison.
                var stats = world.Items[id].GetComponent<WeaponStats>();
                Console.WriteLine(id + " base " + Damage(stats.BaseDamage) + "; attacks " +
                    string.Join(" | ", stats.Attacks.Select(a => string.Join("/", a.Damage))));
            }
            foreach (var id in new[] { -847391, -847392, -847393, 3100080 })
            {
                var stats = world.Items[id].GetComponent<EquipmentStats>();
                // m_damageProtection is private, hence Traverse. World.Armor stores a one-element
                // array, so index 0 is the whole value; the donor 3100080 shows 10.
                Console.WriteLine(id + " protection " + Traverse.Create(stats).Field<float[]>("m_damageProtection").Value[0] +
                    ", heat " + stats.HeatProtection + ", cold " + stats.ColdProtection);
            }
            // World set the shield donor's m_impactResistance to 15, which is printed beside the
            // new shield's value.
            Console.WriteLine("-847394 impact resistance " + Traverse.Create(world.Items[-847394].GetComponent<EquipmentStats>()).Field("m_impactResistance").GetValue() +
                " (donor 2300070: " + Traverse.Create(world.Items[2300070].GetComponent<EquipmentStats>()).Field("m_impactResistance").GetValue() + ")");
            // The cast holds because -847380 is cloned from the Bag donor; its template asks for
            // capacity 95.
            Console.WriteLine("-847380 capacity " + ((Bag)world.Items[-847380]).BagCapacity);

            Heading("Price: Item.GetBuyValue");
            var cierzo = world.Merchant("CierzoNewTerrain", World.BlacksmithId);
            // Passing a parent name puts the Merchant under a "BlacksmithMerchant_Dialog" object
            // instead of at the scene root.
            var sirocco = world.Merchant("NewSirocco", "sirocco-smith-2", "BlacksmithMerchant_Dialog");
            var harmattan = world.Merchant("Harmattan", World.HowardBrockId);
            var store = world.Merchant("CierzoNewTerrain", "general-store-1");
            var shopIds = new[] { -847390, -847395, -847396, -847397, -847398, -847399, -847400, -847380, -847391, -847392, -847393, -847394 };
            // Unhooked, the stub's GetBuyValue returns item.Value, and World.Donor gives every
            // donor 300. Each line pairs the merchant's scene and holder UID with the price of
            // every new item.
            foreach (var merchant in new[] { cierzo, sirocco, harmattan, store })
                Console.WriteLine(merchant.gameObject.scene.name + " " + merchant.HolderUID + ": " +
                    string.Join(", ", shopIds.Select(id => id + "=" + World.Spawn<Item>(id).GetBuyValue(world.Host, merchant, false))));
            var sold = World.Spawn<Item>(-847390);
            sold.PreviousOwnerUID = world.Host.UID;
            // Marks the blade as sold by the host with 24 game hours still left on its rebuy
            // window. The second call passes _ignoreRebuy as true.
            sold.RebuyLimitTime = EnvironmentConditions.GameTime + 24;
            Console.WriteLine("Rejected: blade sold back inside the rebuy window costs " + sold.GetBuyValue(world.Host, cierzo, false) +
                "; with the rebuy ignored " + sold.GetBuyValue(world.Host, cierzo, true));

            Heading("Restock: MerchantPouch.RefreshInventory");
            var berg = world.Merchant("Berg", World.BlacksmithId);
            var table = new GameObject("Table").AddComponent<Dropable>();
            table.ItemIDs.Add(-847390);
            // In the stub, GameTime 100 is past the initial next-refresh time of 0. The pouch
            // empties, generates the table's blade and sets the next refresh to 100 + 72 = 172.
            berg.MerchantPouch.RefreshInventory(table);
            Console.WriteLine("Berg after refresh (table holds a blade): " + Stock(berg, shopIds));
            foreach (var item in berg.MerchantPouch.GetItemsFromID(-847395)) UnityEngine.Object.Destroy(item.gameObject);
            // GameTime is still 100, below 172, so the stub returns before touching the stock.
            berg.MerchantPouch.RefreshInventory(table);
            Console.WriteLine("Rejected: axe bought, refresh before its time: " + Stock(berg, shopIds));
            // Moves GameTime to 200, past 172, so the time check alone would let the refresh run.
            // Only the non-master flag set next can stop it.
            EnvironmentConditions.GameTime += 100;
            PhotonNetwork.isNonMasterClientInRoom = true;
            // With a null table the stub would empty the pouch and generate nothing.
            berg.MerchantPouch.RefreshInventory(null);
            Console.WriteLine("Rejected: refresh as a non-master client: " + Stock(berg, shopIds));
            // Cleared again so the later shop visits run as the master client.
            PhotonNetwork.isNonMasterClientInRoom = false;

            Heading("Seeding: Merchant.OnReceiveConfirmStartShopping");
            var levant = world.Merchant("Levant", "EYhBqM653UGhDd5kcdMFXg");
            // The stub's own body only records the customer; any stock seen afterwards comes from
            // elsewhere.
            levant.OnReceiveConfirmStartShopping(true, world.Host);
            Console.WriteLine("Levant first visit: " + Stock(levant, shopIds));
            foreach (var item in levant.MerchantPouch.GetItemsFromID(-847390)) UnityEngine.Object.Destroy(item.gameObject);
            levant.OnReceiveConfirmStartShopping(true, world.Host);
            Console.WriteLine("Rejected: blade bought, second visit: " + Stock(levant, shopIds));
            store.OnReceiveConfirmStartShopping(true, world.Host);
            Console.WriteLine("Rejected: a merchant that is not a target: " + Stock(store, shopIds));
            // Printed again after the visits because setting a ConfigEntry's Value rewrites its
            // file, so a changed SeededStock line shows here.
            foreach (var file in Directory.GetFiles(config).OrderBy(f => f))
                Console.WriteLine(Path.GetFileName(file) + ": " + Setting(file));

            Heading("Pistol: Character.CastSpell of Fire/Reload");
            var pistol = World.Spawn<ProjectileWeapon>(-847400);
            var loadout = pistol.GetComponent<WeaponLoadoutItem>();
            var skill = new GameObject("FireReload").AddComponent<PistolSkill>();
            // Gives the skill object the Fire/Reload skill ID, 8200600.
            skill.ItemID = World.PistolSkillId;
            world.Host.LeftHandWeapon = World.Spawn<Weapon>(2000010);
            // LastUsedSkill is set only by the stub's own CastSpell body. The null-conditional
            // prints nothing if that body never ran.
            Console.WriteLine("Rejected: with an Iron Sword in the left hand the game's own cast runs: " + Cast(skill) + ", skill " + world.Host.LastUsedSkill?.ItemID);
            world.Host.LeftHandWeapon = pistol;
            // Reset before each cast so the next line shows only what that cast did.
            world.Host.LastUsedSkill = null;
            Console.WriteLine("Loaded pistol: cast " + Cast(skill) + ", skill " + world.Host.LastUsedSkill?.ItemID + " (normal cast fires it)");
            // ReduceShotAmount never goes below zero, so shots past the first leave the loadout at
            // 0.
            for (int shot = 1; shot <= 6; shot++)
            {
                loadout.ReduceShotAmount(false);
                world.Host.LastUsedSkill = null;
                // A Unity object converts to true only when present, so "(instant)" means the
                // stub's cast body did not run.
                Console.WriteLine("Shot " + shot + ", cast " + Cast(skill) + ", shots loaded " + loadout.RemainingShots +
                    (world.Host.LastUsedSkill ? " (normal cast)" : " (instant)"));
            }
            loadout.Load(false);
            // Load fills the loadout to MaxProjectileShots, which is 1, and the shot empties it
            // again.
            loadout.ReduceShotAmount(false);
            // While IsCasting is set, the stub's CastSpell returns false without recording a
            // skill.
            world.Host.IsCasting = true;
            Console.WriteLine("After a normal load and a shot, while casting: cast " + Cast(skill) + ", shots loaded " + loadout.RemainingShots);
            world.Host.IsCasting = false;
            Console.WriteLine("Then free to cast: cast " + Cast(skill) + ", shots loaded " + loadout.RemainingShots);
        }

        /// <summary>
        /// Casts as a generic skill with no modifier, sheathe argument 0 and full movement while
        /// casting.
        /// </summary>
        private static bool Cast(PistolSkill skill) => world.Host.CastSpell(Character.SpellCastType.GenericSkill,
            skill.gameObject, Character.SpellCastModifier.None, 0, 1f);

        private static void Heading(string title) => Console.WriteLine("\n== " + title);

        /// <summary>
        /// Gives the first line starting with "SeededStock", or an empty string when the file has
        /// none.
        /// </summary>
        private static string Setting(string file) =>
            File.ReadAllLines(file).FirstOrDefault(line => line.StartsWith("SeededStock")) ?? "";

        /// <summary>
        /// Includes inactive renderers and every material slot. It appends the _MainTex texture
        /// name in brackets only when one is set, e.g. "mat_itm_longsword[tex]".
        /// </summary>
        private static string Materials(GameObject model) => string.Join(", ",
            model.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Select(m =>
                m.name + (m.GetTexture(Shader.PropertyToID("_MainTex")) is Texture t ? "[" + t.name + "]" : "")));

        /// <summary>
        /// Joins each damage entry as amount and type, e.g. a single entry prints "25 Physical".
        /// </summary>
        private static string Damage(DamageList damage) =>
            string.Join(" + ", Enumerable.Range(0, damage.Count).Select(i => damage[i].Damage + " " + damage[i].Type));

        /// <summary>
        /// Counts only items that still exist and are not pending destroy, so items destroyed in
        /// this step are not counted, e.g. "-847390x1".
        /// </summary>
        private static string Stock(Merchant merchant, int[] ids) => string.Join(", ", ids.Select(id =>
            id + "x" + merchant.MerchantPouch.GetItemsFromID(id).Count(item => item && !item.IsPendingDestroy)));
    }
}
