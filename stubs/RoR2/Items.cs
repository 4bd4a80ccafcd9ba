// Stand-in for Risk of Rain 2 (RoR2.dll): items, key items and pickups, inventories, players, the N'tormat's spells and their HUD icon.
using RoR2.Items;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum KeyItemIndex { None = -1 }
    public enum ItemTier { NoTier, Special }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex;
        public ItemTier tier;
    }

    public class BuffDef : ScriptableObject
    {
    }

    public class CursedBookSpellDef : ScriptableObject
    {
        public int spellIndex;
        public ItemDef itemDef, consumedItemDef, cooldownItemDef;
    }

    public static class ItemCatalog
    {
        public static readonly ItemDef[] allItemDefs =
        {
            DLC4Content.Items.PageDie, DLC4Content.Items.PageDieConsumed, DLC4Content.Items.PageDieCooldown,
            new ItemDef { name = "PageOther", itemIndex = (ItemIndex)3, tier = ItemTier.Special },
        };
    }

    public class KeyItemDef : ScriptableObject
    {
        public KeyItemIndex keyItemIndex;

        public static void AttemptGrant(ref PickupDef.GrantContext context) => On.RoR2.KeyItemDef.Chain((ref PickupDef.GrantContext c) =>
        {
            var keyItem = PickupCatalog.GetPickupDef(c.pickupIndex).keyItemIndex;
            if (c.body && keyItem != KeyItemIndex.None)
            {
                c.body.inventory.keyItemIndex = keyItem;
            }
        })(ref context);
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static readonly ItemDef PageDie = new ItemDef { name = "PageDie", itemIndex = (ItemIndex)0, tier = ItemTier.Special };
            public static readonly ItemDef PageDieConsumed = new ItemDef { name = "PageDieConsumed", itemIndex = (ItemIndex)1, tier = ItemTier.NoTier };
            public static readonly ItemDef PageDieCooldown = new ItemDef { name = "PageDieCooldown", itemIndex = (ItemIndex)2, tier = ItemTier.NoTier };
        }

        public static class KeyItems
        {
            public static readonly KeyItemDef CursedBook = new KeyItemDef { name = "CursedBook", keyItemIndex = 0 };
        }

        public static class Buffs
        {
            public static readonly BuffDef CursedBookReadyForSacrifice = new BuffDef { name = "CursedBookReadyForSacrifice" };
        }

        public static class CursedBookSpells
        {
            public static readonly CursedBookSpellDef Die = new CursedBookSpellDef
            {
                name = "Die", spellIndex = 0, itemDef = Items.PageDie, consumedItemDef = Items.PageDieConsumed, cooldownItemDef = Items.PageDieCooldown,
            };
        }
    }

    public struct PickupIndex
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
    }

    public class PickupDef
    {
        public KeyItemIndex keyItemIndex = KeyItemIndex.None;

        public struct GrantContext
        {
            public CharacterBody body;
            public PickupIndex pickupIndex;
        }
    }

    public static class PickupCatalog
    {
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => new PickupIndex((int)itemIndex);
        public static PickupIndex FindPickupIndex(KeyItemIndex keyItemIndex) => new PickupIndex(1000 + (int)keyItemIndex);
        /// <summary>
        /// Makes a new PickupDef on each call and never returns null, even for an index that no
        /// pickup has; the game's catalog returns null there.
        /// </summary>
        public static PickupDef GetPickupDef(PickupIndex index) => new PickupDef { keyItemIndex = index.value >= 1000 ? (KeyItemIndex)(index.value - 1000) : KeyItemIndex.None };
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        public KeyItemIndex keyItemIndex = KeyItemIndex.None;

        int Count(ItemIndex item) => counts.TryGetValue(item, out int count) ? count : 0;
        public int GetItemCountPermanent(ItemDef item) => Count(item.itemIndex);
        public int GetItemCountEffective(ItemDef item) => GetItemCountPermanent(item);
        public void GiveItemPermanent(ItemDef item, int count) => counts[item.itemIndex] = GetItemCountPermanent(item) + count;
        public void RemoveItemPermanent(ItemDef item, int count) => counts[item.itemIndex] = System.Math.Max(0, GetItemCountPermanent(item) - count);

        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex, newItemIndex;
            public int maxToTransform;
            public int transformationType;

            public bool TryTransform(Inventory inventory, out int transformed)
            {
                transformed = System.Math.Min(inventory.Count(originalItemIndex), maxToTransform);
                inventory.counts[originalItemIndex] = inventory.Count(originalItemIndex) - transformed;
                inventory.counts[newItemIndex] = inventory.Count(newItemIndex) + transformed;
                return transformed > 0;
            }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        readonly HashSet<BuffDef> buffs = new HashSet<BuffDef>();
        public CharacterMaster master;
        public Inventory inventory => master ? master.inventory : null;
        /// <summary>
        /// Always the object's own position; the game uses the body's core transform where it has
        /// one.
        /// </summary>
        public Vector3 corePosition => transform.position;
        /// <summary>
        /// Buffs form a set here, so adding one twice and removing it once leaves none; the game
        /// counts stacks, and HasBuff stays true until every stack is removed.
        /// </summary>
        public bool HasBuff(BuffDef buff) => buffs.Contains(buff);
        public void AddBuff(BuffDef buff) => buffs.Add(buff);
        public void RemoveBuff(BuffDef buff) => buffs.Remove(buff);
    }

    public class CharacterMaster : MonoBehaviour
    {
        CharacterBody body;
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body;

        /// <summary>
        /// Takes no position and sets none; the game's SpawnBody places the body at a given
        /// position and rotation.
        /// </summary>
        public CharacterBody SpawnBody()
        {
            var bodyObject = new GameObject(name + "Body");
            body = bodyObject.AddComponent<CharacterBody>();
            body.master = this;
            bodyObject.AddComponent<CursedBookBodyBehavior>();
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static IReadOnlyList<PlayerCharacterMasterController> instances => list;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public string GetDisplayName() => name;
        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => localUsersList.FirstOrDefault();
    }

    public class DLC4ProgressionController : MonoBehaviour
    {
        public static DLC4ProgressionController instance { get; private set; }
        public bool ReaperBossDefeated => NetworkreaperBossDefeated;
        /// <summary>
        /// A plain property here; in the game a Network-prefixed setter also marks the synced value
        /// so that clients receive it.
        /// </summary>
        public bool NetworkreaperBossDefeated { get; set; }
        public CatastropheProvider catastropheProvider => GetComponent<CatastropheProvider>();
        void OnEnable() => instance = this;
        void OnDisable() => instance = instance == this ? null : instance;
    }

    public class CatastropheProvider : MonoBehaviour
    {
        public bool NetworkhasSpawnedMajorCatastrophe { get; set; }
        public bool NetworkshouldDoMajorCatastrophe { get; set; }
    }
}

namespace RoR2.Items
{
    public class CursedBookBodyBehavior : MonoBehaviour
    {
        public CharacterBody body => GetComponent<CharacterBody>();

        public class SpellSlot
        {
            readonly CursedBookBodyBehavior owner;
            readonly CursedBookSpellDef spell;
            public SpellSlot(CursedBookBodyBehavior owner, CursedBookSpellDef spell) { this.owner = owner; this.spell = spell; }
            public int spellIndex => spell.spellIndex;
            public bool isConsumed => owner.body.inventory.GetItemCountEffective(spell.itemDef) == 0;
        }

        // The game's ritual: the Die spell cast while ready for the sacrifice, in the first zone of instanceList that holds the body.
        public bool PerformSacrifice()
        {
            var die = DLC4Content.CursedBookSpells.Die;
            var inventory = body.inventory;
            bool unused = inventory.GetItemCountEffective(die.itemDef) > 0;
            var zone = CursedBookSacrificeZone.instanceList.FirstOrDefault(z => z && z.enabled && z.GetComponent<IZone>() is IZone shape
                && shape.IsInBounds(body.corePosition) && (unused || z.behaviour != CursedBookSacrificeZone.Behaviour.OnlyUnused));
            if (!body.HasBuff(DLC4Content.Buffs.CursedBookReadyForSacrifice) || !zone || !unused && inventory.GetItemCountEffective(die.consumedItemDef) == 0)
            {
                return false;
            }
            zone.OnTriggered?.Invoke();
            if (unused)
            {
                inventory.RemoveItemPermanent(die.itemDef, 1);
                inventory.GiveItemPermanent(die.consumedItemDef, 1);
                inventory.GiveItemPermanent(die.cooldownItemDef, 1);
            }
            Run.instance.AdvanceStage(zone.Destination());
            return true;
        }
    }
}

namespace RoR2.UI
{
    public class CursedBookSpellSlotIcon : MonoBehaviour
    {
        CursedBookBodyBehavior.SpellSlot spellSlot;

        /// <summary>
        /// The icon's own body is empty, so only the hooks do anything; the game's Update refreshes
        /// the spell icon.
        /// </summary>
        void Update() => On.RoR2.UI.CursedBookSpellSlotIcon.Chain(self => { })(this);
    }
}
