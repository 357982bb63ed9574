// The game world that the example host sets up over the stand-ins: donor items with their stats and
// visuals, the parts' new items made from them as the item framework would, merchants and a host.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallantExample
{
    public sealed class World
    {
        public const string BlacksmithId = "3Rx_R0XDLUmYaNWm66SVCQ";
        public const string HowardBrockId = "Zdg-qTDRa0-qOzzNSbtvzg";
        public const int BagDonorId = 5300000;
        public const int PistolSkillId = 8200600;
        public const string DonorArmorMesh = "mdl_cha_blueSandArmor_chest";
        public static readonly Shader Shader =
            new Shader("Custom/Main Set Shader", "_MainTex", "_GenTex", "_NormTex", "_EmissionTex", "_EmissionColor");
        // The stand-in donor armor mesh that ArmorStrapMask was made for: a box of 8 vertices and 12
        // triangles, of which the mask removes triangles 4 and 5.
        public static readonly int[] DonorArmorTriangles =
            { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };

        public readonly Character Host;
        public readonly Dictionary<int, Item> Items = new Dictionary<int, Item>();

        // Clears what an earlier world left in the game's singletons, then adds the donors.
        public World()
        {
            ResourcesPrefabManager.Instance = new ResourcesPrefabManager();
            CharacterManager.Instance = new CharacterManager();
            EnvironmentConditions.GameTime = 100;
            PhotonNetwork.isNonMasterClientInRoom = false;
            Host = new GameObject("Host").AddComponent<Character>();
            Host.UID = "host-7Qm";
            CharacterManager.Instance.WorldHostCharacter = Host;

            Weapon(Donor<Weapon>(2000010, "IronSword", "mat_itm_longsword"), 25, 25f, 37.5f);
            Weapon(Donor<Weapon>(2010000, "Axe", "mat_itm_hugeSword"), 40, 40f, -1f);
            Weapon(Donor<Weapon>(2100080, "Greatsword", "mat_itm_hugeSword", "mat_env_atlasCommonObjects"), 45, 45f, 60f);
            Weapon(Donor<Weapon>(2020010, "Mace", "mat_itm_hugeSword"), 38, 38f);
            Weapon(Donor<Weapon>(2130110, "Spear", "mat_env_atlasCommonObjects"), 36, 36f);
            Weapon(Donor<ProjectileWeapon>(2200135, "Bow", "mat_itm_WeaponDamasceneLegacy"), 40, 40f);
            var pistol = Donor<ProjectileWeapon>(5110100, "Pistol", "mat_itm_atlasPistolA");
            Weapon(pistol, 50, 50f);
            pistol.gameObject.AddComponent<WeaponLoadoutItem>().RemainingShots = 1;
            Donor<Bag>(BagDonorId, "AdventurerBackpack", "mat_itm_backpackAdventurer");
            Armor(Donor<Item>(3100080, "BlueSandArmor", "mat_cha_blueSandArmor"), 10f);
            Armor(Donor<Item>(3100081, "BlueSandHelm", "mat_cha_blueSandArmor"), 6f);
            Armor(Donor<Item>(3100082, "BlueSandBoots", "mat_cha_blueSandArmor"), 5f);
            var shield = Donor<Weapon>(2300070, "ShieldLegion", "mat_itm_boneWeapons");
            Traverse.Create(shield.gameObject.AddComponent<WeaponStats>()).Field("m_impactResistance").SetValue(15f);
            AddMesh(Items[3100080], DonorArmorMesh, DonorArmorTriangles);
            // The shield's model and a strap beside it that has another mesh and keeps its material.
            shield.VisualPrefab.GetComponentsInChildren<Renderer>(true)[0].gameObject
                .AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "mdl_itm_shieldSpikedOval" };
            var strap = new GameObject("mdl_strap");
            strap.transform.SetParent(shield.VisualPrefab);
            strap.AddComponent<Renderer>().sharedMaterials = new[] { Material("mat_itm_boneWeapons") };
            strap.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "mdl_itm_shieldStrap" };
        }

        // Starts a plug-in the way the plug-in host does: a component on a GameObject, whose Awake
        // runs as it is added, with its config file in the given folder.
        public static T Start<T>(string configFolder) where T : BaseUnityPlugin, new()
        {
            Paths.ConfigPath = configFolder;
            return new GameObject("BepInEx_Manager").AddComponent<T>();
        }

        // What the item framework does when it loads the parts' items: a copy of the donor with the
        // new ID, its visual cloned from the donor's, and the item template applied.
        public Item AddGameItems()
        {
            Item last = null;
            foreach (var (id, donor, name, template) in new (int, int, string, SL_Item)[] {
                (-847390, 2000010, "Gallant Knight Blade", new SL_MeleeWeapon()),
                (-847395, 2010000, "Gallant Knight Axe", new SL_MeleeWeapon()),
                (-847396, 2100080, "Gallant Knight Greatsword", new SL_MeleeWeapon()),
                (-847397, 2020010, "Gallant Knight Mace", new SL_MeleeWeapon()),
                (-847398, 2130110, "Gallant Knight Spear", new SL_MeleeWeapon()),
                (-847399, 2200135, "Gallant Knight Bow", new SL_ProjectileWeapon()),
                (-847400, 5110100, "Gallant Knight Pistol", new SL_ProjectileWeapon()),
                (-847380, BagDonorId, "Super Adventurer Pack", new SL_Bag { Capacity = 95f }),
                (-847391, 3100080, "Gallant Knight Armor", new SL_Armor()),
                (-847392, 3100081, "Gallant Knight Helmet", new SL_Armor()),
                (-847393, 3100082, "Gallant Knight Boots", new SL_Armor()),
                (-847394, 2300070, "Gallant Knight Shield", new SL_MeleeWeapon()) })
                last = AddItem(id, donor, name, template);
            return last;
        }

        public Item AddItem(int id, int donorId, string name, SL_Item template)
        {
            var donor = Items[donorId];
            var item = Object.Instantiate(donor.gameObject).GetComponent<Item>();
            item.ItemID = id;
            item.name = name;
            template.Name = name;
            ResourcesPrefabManager.Instance.AddItemPrefab(Items[id] = item);
            CustomItemVisuals.CloneAndSetVisuals(item, donor.VisualPrefab.gameObject);
            template.ApplyToItem(item);
            return item;
        }

        public T Donor<T>(int id, string visualName, params string[] materials) where T : Item, new()
        {
            var item = new GameObject(visualName).AddComponent<T>();
            item.ItemID = id;
            item.Name = visualName;
            item.Value = 300;
            var visual = new GameObject(id + "_" + visualName);
            visual.AddComponent<ItemVisual>();
            var model = new GameObject("mdl_" + visualName);
            model.transform.SetParent(visual.transform);
            model.AddComponent<Renderer>().sharedMaterials = System.Array.ConvertAll(materials, Material);
            item.VisualPrefab = visual.transform;
            ResourcesPrefabManager.Instance.AddItemPrefab(Items[id] = item);
            return item;
        }

        public static Material Material(string name) => new Material(Shader) { name = name };

        // Gives the donor's visual a skinned renderer with its own donor material and this mesh.
        public static SkinnedMeshRenderer AddMesh(Item donor, string meshName, int[] triangles)
        {
            var model = new GameObject("mdl_skin");
            model.transform.SetParent(donor.VisualPrefab);
            var skin = model.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMaterials = new[] { Material("mat_cha_blueSandArmor") };
            skin.sharedMesh = new Mesh { name = meshName, vertices = new Vector3[8] };
            skin.sharedMesh.SetTriangles(new List<int>(triangles), 0, false);
            return skin;
        }

        private static void Weapon(Weapon weapon, float physical, params float[] attacks)
        {
            var stats = weapon.gameObject.AddComponent<WeaponStats>();
            stats.BaseDamage = new DamageList(new DamageType(DamageType.Types.Physical, physical));
            stats.Attacks = System.Array.ConvertAll(attacks, hit => new WeaponStats.AttackData
                { Damage = new List<float> { hit }, Knockback = 20f, StamCost = 5f, AttackSpeed = 1f });
            stats.Impact = 20f;
            weapon.InitCachedInfos();
        }

        private static void Armor(Item armor, float protection) =>
            Traverse.Create(armor.gameObject.AddComponent<EquipmentStats>())
                .Field("m_damageProtection").SetValue(new[] { protection });

        public Merchant Merchant(string scene, string holderId, string parentName = null)
        {
            var root = new GameObject(parentName ?? "Merchant");
            SceneManager.MoveGameObjectToScene(root, SceneManager.CreateScene(scene));
            var holder = root;
            if (parentName != null)
                (holder = new GameObject("Merchant")).transform.SetParent(root.transform);
            var merchant = holder.AddComponent<Merchant>();
            merchant.HolderUID = holderId;
            var pouch = new GameObject("MerchantPouch");
            pouch.transform.SetParent(holder.transform);
            merchant.MerchantPouch = pouch.AddComponent<MerchantPouch>();
            merchant.MerchantPouch.Merchant = merchant;
            return merchant;
        }

        // An item of the given ID as it stands in a pouch or a character's hands.
        public static T Spawn<T>(int id) where T : Item =>
            Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(id).gameObject).GetComponent<T>();
    }
}
