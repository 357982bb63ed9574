// Stand-in for the item framework (SideLoader): item templates applied to items, equipment stat
// templates, item drops into a container and the cloning of an item's visual prefab.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SideLoader
{
    public class SL_Item
    {
        public string Name;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ApplyToItem(Item item)
        {
            if (Name != null) item.Name = Name;
        }
    }

    public class SL_MeleeWeapon : SL_Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyToItem(Item item) => base.ApplyToItem(item);
    }

    public class SL_ProjectileWeapon : SL_Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyToItem(Item item) => base.ApplyToItem(item);
    }

    public class SL_Armor : SL_Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyToItem(Item item) => base.ApplyToItem(item);
    }

    public class SL_Bag : SL_Item
    {
        public float? Capacity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyToItem(Item item)
        {
            base.ApplyToItem(item);
            if (Capacity != null && item is Bag bag) bag.BagCapacity = Capacity.Value;
        }
    }

    // Only the values that are set are written.
    public class SL_EquipmentStats
    {
        public float? Heat_Protection;
        public float? Cold_Protection;
        public float? Impact_Resistance;

        public void ApplyToItem(EquipmentStats stats)
        {
            if (Heat_Protection != null) stats.m_heatProtection = Heat_Protection.Value;
            if (Cold_Protection != null) stats.m_coldProtection = Cold_Protection.Value;
            if (Impact_Resistance != null) stats.m_impactResistance = Impact_Resistance.Value;
        }
    }

    public class SL_ItemDrop
    {
        private static readonly System.Random Random = new System.Random();
        public int DroppedItemID;
        public int MinQty = 1;
        public int MaxQty = 1;

        // Puts MinQty to MaxQty copies of the registered prefab into the container.
        public void GenerateDrop(Transform container)
        {
            int quantity = Random.Next(MinQty, Math.Max(MinQty, MaxQty) + 1);
            for (int i = 0; i < quantity; i++)
                ResourcesPrefabManager.Instance.GenerateItem(DroppedItemID, container);
        }
    }

    public static class CustomItemVisuals
    {
        // Clones a visual prefab for the item and sets it as the item's visual. A prefab that
        // carries no ItemVisual can't be cloned and is handed back as it is.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CloneAndSetVisuals(Item item, GameObject origPrefab)
        {
            if (!origPrefab || !origPrefab.GetComponent<ItemVisual>()) return origPrefab;
            var clone = UnityEngine.Object.Instantiate(origPrefab);
            item.VisualPrefab = clone.transform;
            return clone;
        }
    }
}
