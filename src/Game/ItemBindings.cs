/*
 * Gathers, in one static class, typed access to the game's inventory, item, equipped-slot,
 * item-stand and container members, each built once by Bind from an entry in ItemDependencies.
 * Methods come back as GameMethod wrappers whose delegate type fixes the argument order, with the
 * instance first. Instance fields come back as GameField with the owning type first and the value
 * type second, and ArmorKeys comes back as a static field with no owner. All are static readonly
 * and are created during type initialisation in declaration order, so a Bind call that throws
 * makes every later access to the class fail with a TypeInitializationException.
 */
using System.Collections.Generic;
using UnityEngine;
using Contracts = Volund.Contracts;
using Inventories = Volund.Registry.Dependencies.ItemDependencies;

namespace Volund.Game
{
    // The inventory and equipped-slot surface.
    internal static class ItemBindings
    {
        internal static readonly GameMethod<System.Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>>
            SameType = Bind.Method<System.Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>>(
                Inventories.SameType);

        /// <summary>
        /// Resolved from the FreeStack entry, so the name Find and its dependency differ; callers
        /// pass the inventory, then a string, an int and a float, and get an item back.
        /// </summary>
        internal static readonly GameMethod<System.Func<Inventory, string, int, float, ItemDrop.ItemData>>
            Find = Bind.Method<System.Func<Inventory, string, int, float, ItemDrop.ItemData>>(
                Inventories.FreeStack);

        internal static readonly GameMethod<System.Func<Inventory, ItemDrop.ItemData, bool>>
            Remove = Bind.Method<System.Func<Inventory, ItemDrop.ItemData, bool>>(Inventories.Remove);

        /// <summary>
        /// Takes eleven positional parameters and returns an item. The three ints, the two strings
        /// and the three trailing bools each share a type with their neighbours, so a swapped
        /// argument still compiles and only shows up at run time.
        /// </summary>
        internal static readonly GameMethod<System.Func<Inventory, string, int, int, int, long,
            string, Vector2i, bool, bool, bool, ItemDrop.ItemData>>
            Factory = Bind.Method<System.Func<Inventory, string, int, int, int, long, string,
                Vector2i, bool, bool, bool, ItemDrop.ItemData>>(Inventories.Factory);

        /// <summary>
        /// Owned by SharedData rather than ItemData, so an item's value is reached by reading
        /// Shared first and then Max from that result; Name follows the same two-step path.
        /// </summary>
        internal static readonly GameField<ItemDrop.ItemData.SharedData, int>
            Max = Bind.Field<ItemDrop.ItemData.SharedData, int>(Inventories.Max);

        internal static readonly GameMethod<System.Func<Inventory, int>>
            Width = Bind.Method<System.Func<Inventory, int>>(Inventories.Width);

        internal static readonly GameMethod<System.Func<Inventory, int>>
            Height = Bind.Method<System.Func<Inventory, int>>(Inventories.Height);

        internal static readonly GameMethod<System.Func<Inventory, ItemDrop.ItemData, int, bool>>
            CanAdd = Bind.Method<System.Func<Inventory, ItemDrop.ItemData, int, bool>>(
                Inventories.CanAdd);

        internal static readonly GameMethod<System.Func<Inventory, ItemDrop.ItemData, bool>>
            TopFirst = Bind.Method<System.Func<Inventory, ItemDrop.ItemData, bool>>(Inventories.TopFirst);

        /// <summary>
        /// The only binding here that takes a Humanoid and an Inventory together; the character
        /// comes first, then the bag, the item and an int.
        /// </summary>
        internal static readonly GameMethod<System.Func<Humanoid, Inventory, ItemDrop.ItemData, int, bool>>
            GroundSplit = Bind.Method<System.Func<Humanoid, Inventory, ItemDrop.ItemData, int, bool>>(
                Inventories.GroundSplit);

        /// <summary>
        /// Lives on InventoryGui, not on an item, so it is read from the GUI instance and yields
        /// whichever item that field holds.
        /// </summary>
        internal static readonly GameField<InventoryGui, ItemDrop.ItemData>
            Upgrade = Bind.Field<InventoryGui, ItemDrop.ItemData>(Inventories.Upgrade);

        // An item's shared data, its name, its quality, its world level, and its prefab.
        internal static readonly GameField<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>
            Shared = Bind.Field<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>(Inventories.Shared);

        internal static readonly GameField<ItemDrop.ItemData.SharedData, string>
            Name = Bind.Field<ItemDrop.ItemData.SharedData, string>(Inventories.Name);

        /// <summary>
        /// Quality, World and Stack are all int fields on ItemData with identical wrapper types, so
        /// picking the wrong one compiles; only the dependency entry behind each differs.
        /// </summary>
        internal static readonly GameField<ItemDrop.ItemData, int>
            Quality = Bind.Field<ItemDrop.ItemData, int>(Inventories.Quality);

        internal static readonly GameField<ItemDrop.ItemData, int>
            World = Bind.Field<ItemDrop.ItemData, int>(Inventories.World);

        internal static readonly GameField<ItemDrop.ItemData, GameObject>
            Prefab = Bind.Field<ItemDrop.ItemData, GameObject>(Inventories.Prefab);

        // The weapon and armour stands.
        internal static readonly GameField<ItemStand, ZNetView>
            StandView = Bind.Field<ItemStand, ZNetView>(Inventories.StandView);

        internal static readonly GameField<ArmorStand, ZNetView>
            ArmorView = Bind.Field<ArmorStand, ZNetView>(Inventories.ArmorView);

        internal static readonly GameMethod<System.Func<ItemStand, bool>>
            StandOccupied = Bind.Method<System.Func<ItemStand, bool>>(Inventories.StandOccupied);

        /// <summary>
        /// StandOccupied needs only the stand, while ArmorOccupied also takes an int after the
        /// stand.
        /// </summary>
        internal static readonly GameMethod<System.Func<ArmorStand, int, bool>>
            ArmorOccupied = Bind.Method<System.Func<ArmorStand, int, bool>>(Inventories.ArmorOccupied);

        /// <summary>
        /// StandView and ArmorView both yield a ZNetView, so either stand's ZDO is reached by
        /// passing that view here.
        /// </summary>
        internal static readonly GameMethod<System.Func<ZNetView, ZDO>>
            Zdo = Bind.Method<System.Func<ZNetView, ZDO>>(Inventories.Zdo);

        /// <summary>
        /// Read without passing any object, since the field has no owning instance.
        /// </summary>
        internal static readonly GameStaticField<int[]>
            ArmorKeys = Bind.StaticField<int[]>(Inventories.ArmorKeys);

        // An item's custom data, stack, and the restore.
        internal static readonly GameField<ItemDrop.ItemData, Dictionary<string, string>>
            Custom = Bind.Field<ItemDrop.ItemData, Dictionary<string, string>>(Inventories.Custom);

        internal static readonly GameField<ItemDrop.ItemData, int>
            Stack = Bind.Field<ItemDrop.ItemData, int>(Inventories.Stack);

        internal static readonly GameField<ItemDrop.ItemData, bool>
            Equipped = Bind.Field<ItemDrop.ItemData, bool>(Inventories.Equipped);

        /// <summary>
        /// Uses Vector2i, the same type that Slot returns and Factory accepts.
        /// </summary>
        internal static readonly GameField<ItemDrop.ItemData, Vector2i>
            Position = Bind.Field<ItemDrop.ItemData, Vector2i>(Inventories.Position);

        internal static readonly GameMethod<System.Func<ItemDrop.ItemData, ItemDrop.ItemData>>
            Clone = Bind.Method<System.Func<ItemDrop.ItemData, ItemDrop.ItemData>>(Inventories.Clone);

        // An inventory's reads and writes: the list and slot, grid and free-slot addressing, and
        // the change notification.
        internal static readonly GameMethod<System.Func<Inventory, List<ItemDrop.ItemData>>>
            List = Bind.Method<System.Func<Inventory, List<ItemDrop.ItemData>>>(Inventories.List);

        internal static readonly GameMethod<System.Func<Inventory, int>>
            Empty = Bind.Method<System.Func<Inventory, int>>(Inventories.Empty);

        /// <summary>
        /// Takes a bool besides the inventory and returns a grid position as a Vector2i.
        /// </summary>
        internal static readonly GameMethod<System.Func<Inventory, bool, Vector2i>>
            Slot = Bind.Method<System.Func<Inventory, bool, Vector2i>>(Inventories.Slot);

        internal static readonly GameMethod<System.Func<Inventory, int, int, ItemDrop.ItemData>>
            At = Bind.Method<System.Func<Inventory, int, int, ItemDrop.ItemData>>(Inventories.At);

        /// <summary>
        /// An Action, so nothing comes back; its two bools are passed by position and are easy to
        /// swap.
        /// </summary>
        internal static readonly GameMethod<System.Action<Inventory, bool, bool>>
            Changed = Bind.Method<System.Action<Inventory, bool, bool>>(Inventories.Changed);

        // The bag behind a container, the player's own bag, and their owner checks.
        internal static readonly GameMethod<System.Func<Container, Inventory>>
            ContainerBag = Bind.Method<System.Func<Container, Inventory>>(Inventories.ContainerBag);

        /// <summary>
        /// ContainerBag and ContainerOwner take only the container; PlayerOwner takes any
        /// Character, while PlayerBag needs a Humanoid.
        /// </summary>
        internal static readonly GameMethod<System.Func<Container, bool>>
            ContainerOwner = Bind.Method<System.Func<Container, bool>>(Inventories.ContainerOwner);

        internal static readonly GameMethod<System.Func<Humanoid, Inventory>>
            PlayerBag = Bind.Method<System.Func<Humanoid, Inventory>>(Inventories.PlayerBag);

        internal static readonly GameMethod<System.Func<Character, bool>>
            PlayerOwner = Bind.Method<System.Func<Character, bool>>(Inventories.PlayerOwner);

        // The equipped slots and the hidden hand copies.
        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Right = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Right);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Left = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Left);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Chest = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Chest);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Leg = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Leg);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Ammo = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Ammo);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Helmet = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Helmet);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Shoulder = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Shoulder);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Trinket = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Trinket);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            Utility = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.Utility);

        /// <summary>
        /// HiddenRight and HiddenLeft are bound to their own entries, apart from Right and Left,
        /// with the same Humanoid-to-item type.
        /// </summary>
        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            HiddenRight = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.HiddenRight);

        internal static readonly GameField<Humanoid, ItemDrop.ItemData>
            HiddenLeft = Bind.Field<Humanoid, ItemDrop.ItemData>(Inventories.HiddenLeft);

        // An item in the world and its load from a ZDO.
        internal static readonly GameField<ItemDrop, ItemDrop.ItemData>
            Drop = Bind.Field<ItemDrop, ItemDrop.ItemData>(Inventories.Drop);

        /// <summary>
        /// Takes the item first, then the ZDO and an int, and returns nothing.
        /// </summary>
        internal static readonly GameMethod<System.Action<ItemDrop.ItemData, ZDO, int>>
            Load = Bind.Method<System.Action<ItemDrop.ItemData, ZDO, int>>(Inventories.Load);
    }
}
