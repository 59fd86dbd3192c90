/*
 * Holds typed accessors for inventory, item, equipment, stand and container members of the game,
 * each bound once when the class initializes from an ItemDependencies entry. Bind.Method gives a
 * delegate-typed GameMethod that callers invoke with Call, and Bind.Field gives a GameField read
 * with Get, as Growth does with its own bindings. The delegate and field types written here are
 * the signatures callers must match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game
{
    internal static class ItemBindings
    {
        /// <summary>
        /// Takes two ItemData values and returns a bool.
        /// </summary>
        internal static readonly GameMethod<Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>> SameType =
            Bind.Method<Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>>(ItemDependencies.SameType);

        /// <summary>
        /// Bound to the FreeStack entry, not an entry named Find; it takes an Inventory, a string,
        /// an int and a float and returns an ItemData.
        /// </summary>
        internal static readonly GameMethod<Func<Inventory, string, int, float, ItemDrop.ItemData>> Find =
            Bind.Method<Func<Inventory, string, int, float, ItemDrop.ItemData>>(ItemDependencies.FreeStack);

        /// <summary>
        /// Bound to the Remove entry; it takes an Inventory and an ItemData and returns a bool.
        /// </summary>
        internal static readonly GameMethod<Func<Inventory, ItemDrop.ItemData, bool>> Remove =
            Bind.Method<Func<Inventory, ItemDrop.ItemData, bool>>(ItemDependencies.Remove);

        /// <summary>
        /// The widest binding in the class: an Inventory followed by ten arguments of types string,
        /// int, int, int, long, string, Vector2i, bool, bool and bool, in that order, returning an
        /// ItemData. A call must supply every argument positionally, because a Func delegate has no
        /// optional parameters.
        /// </summary>
        internal static readonly GameMethod<Func<Inventory, string, int, int, int, long, string, Vector2i, bool, bool, bool, ItemDrop.ItemData>> Factory =
            Bind.Method<Func<Inventory, string, int, int, int, long, string, Vector2i, bool, bool, bool, ItemDrop.ItemData>>(ItemDependencies.Factory);

        /// <summary>
        /// An int field read from an item's SharedData, not from the ItemData itself.
        /// </summary>
        internal static readonly GameField<ItemDrop.ItemData.SharedData, int> Max =
            Bind.Field<ItemDrop.ItemData.SharedData, int>(ItemDependencies.Max);
        /// <summary>
        /// Width and Height each take only an Inventory and return an int.
        /// </summary>
        internal static readonly GameMethod<Func<Inventory, int>> Width =
            Bind.Method<Func<Inventory, int>>(ItemDependencies.Width);
        internal static readonly GameMethod<Func<Inventory, int>> Height =
            Bind.Method<Func<Inventory, int>>(ItemDependencies.Height);
        /// <summary>
        /// Takes an Inventory, an ItemData and an int and returns a bool.
        /// </summary>
        internal static readonly GameMethod<Func<Inventory, ItemDrop.ItemData, int, bool>> CanAdd =
            Bind.Method<Func<Inventory, ItemDrop.ItemData, int, bool>>(ItemDependencies.CanAdd);
        internal static readonly GameMethod<Func<Inventory, ItemDrop.ItemData, bool>> TopFirst =
            Bind.Method<Func<Inventory, ItemDrop.ItemData, bool>>(ItemDependencies.TopFirst);
        /// <summary>
        /// The only binding here on Humanoid that takes an Inventory as well: Humanoid, Inventory,
        /// ItemData and int, returning a bool.
        /// </summary>
        internal static readonly GameMethod<Func<Humanoid, Inventory, ItemDrop.ItemData, int, bool>> GroundSplit =
            Bind.Method<Func<Humanoid, Inventory, ItemDrop.ItemData, int, bool>>(ItemDependencies.GroundSplit);
        /// <summary>
        /// An ItemData field read from an InventoryGui instance.
        /// </summary>
        internal static readonly GameField<InventoryGui, ItemDrop.ItemData> Upgrade =
            Bind.Field<InventoryGui, ItemDrop.ItemData>(ItemDependencies.Upgrade);

        /// <summary>
        /// Shared and Name chain together: Shared reads an item's SharedData, and Name reads a
        /// string from that SharedData.
        /// </summary>
        internal static readonly GameField<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> Shared =
            Bind.Field<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>(ItemDependencies.Shared);
        internal static readonly GameField<ItemDrop.ItemData.SharedData, string> Name =
            Bind.Field<ItemDrop.ItemData.SharedData, string>(ItemDependencies.Name);
        internal static readonly GameField<ItemDrop.ItemData, int> Quality =
            Bind.Field<ItemDrop.ItemData, int>(ItemDependencies.Quality);
        internal static readonly GameField<ItemDrop.ItemData, int> World =
            Bind.Field<ItemDrop.ItemData, int>(ItemDependencies.World);
        internal static readonly GameField<ItemDrop.ItemData, GameObject> Prefab =
            Bind.Field<ItemDrop.ItemData, GameObject>(ItemDependencies.Prefab);
        /// <summary>
        /// StandView and ArmorView read a ZNetView field from two different stand types, each
        /// through its own entry.
        /// </summary>
        internal static readonly GameField<ItemStand, ZNetView> StandView =
            Bind.Field<ItemStand, ZNetView>(ItemDependencies.StandView);
        internal static readonly GameField<ArmorStand, ZNetView> ArmorView =
            Bind.Field<ArmorStand, ZNetView>(ItemDependencies.ArmorView);
        internal static readonly GameMethod<Func<ItemStand, bool>> StandOccupied =
            Bind.Method<Func<ItemStand, bool>>(ItemDependencies.StandOccupied);
        /// <summary>
        /// Unlike StandOccupied, this takes an int along with the ArmorStand.
        /// </summary>
        internal static readonly GameMethod<Func<ArmorStand, int, bool>> ArmorOccupied =
            Bind.Method<Func<ArmorStand, int, bool>>(ItemDependencies.ArmorOccupied);
        /// <summary>
        /// Reads the ZDO from a ZNetView through the item entry, separate from Growth's binding of
        /// the same shape.
        /// </summary>
        internal static readonly GameMethod<Func<ZNetView, ZDO>> Zdo =
            Bind.Method<Func<ZNetView, ZDO>>(ItemDependencies.Zdo);
        /// <summary>
        /// A static field: it has no owner type parameter, so reads need no instance.
        /// </summary>
        internal static readonly GameStaticField<int[]> ArmorKeys =
            Bind.StaticField<int[]>(ItemDependencies.ArmorKeys);
        /// <summary>
        /// A string-to-string dictionary field on ItemData.
        /// </summary>
        internal static readonly GameField<ItemDrop.ItemData, Dictionary<string, string>> Custom =
            Bind.Field<ItemDrop.ItemData, Dictionary<string, string>>(ItemDependencies.Custom);
        internal static readonly GameField<ItemDrop.ItemData, int> Stack =
            Bind.Field<ItemDrop.ItemData, int>(ItemDependencies.Stack);
        internal static readonly GameField<ItemDrop.ItemData, bool> Equipped =
            Bind.Field<ItemDrop.ItemData, bool>(ItemDependencies.Equipped);
        internal static readonly GameField<ItemDrop.ItemData, Vector2i> Position =
            Bind.Field<ItemDrop.ItemData, Vector2i>(ItemDependencies.Position);
        /// <summary>
        /// Takes one ItemData and returns an ItemData.
        /// </summary>
        internal static readonly GameMethod<Func<ItemDrop.ItemData, ItemDrop.ItemData>> Clone =
            Bind.Method<Func<ItemDrop.ItemData, ItemDrop.ItemData>>(ItemDependencies.Clone);

        /// <summary>
        /// Returns a List of ItemData for an Inventory.
        /// </summary>
        internal static readonly GameMethod<Func<Inventory, List<ItemDrop.ItemData>>> List =
            Bind.Method<Func<Inventory, List<ItemDrop.ItemData>>>(ItemDependencies.List);
        internal static readonly GameMethod<Func<Inventory, int>> Empty =
            Bind.Method<Func<Inventory, int>>(ItemDependencies.Empty);
        /// <summary>
        /// Takes an Inventory and a bool and returns a Vector2i.
        /// </summary>
        internal static readonly GameMethod<Func<Inventory, bool, Vector2i>> Slot =
            Bind.Method<Func<Inventory, bool, Vector2i>>(ItemDependencies.Slot);
        /// <summary>
        /// Takes an Inventory and two ints and returns the ItemData for them.
        /// </summary>
        internal static readonly GameMethod<Func<Inventory, int, int, ItemDrop.ItemData>> At =
            Bind.Method<Func<Inventory, int, int, ItemDrop.ItemData>>(ItemDependencies.At);
        /// <summary>
        /// An Action, so it returns nothing; it takes an Inventory and two bools.
        /// </summary>
        internal static readonly GameMethod<Action<Inventory, bool, bool>> Changed =
            Bind.Method<Action<Inventory, bool, bool>>(ItemDependencies.Changed);
        /// <summary>
        /// ContainerBag and PlayerBag each return an Inventory, one from a Container and one from a
        /// Humanoid.
        /// </summary>
        internal static readonly GameMethod<Func<Container, Inventory>> ContainerBag =
            Bind.Method<Func<Container, Inventory>>(ItemDependencies.ContainerBag);
        internal static readonly GameMethod<Func<Container, bool>> ContainerOwner =
            Bind.Method<Func<Container, bool>>(ItemDependencies.ContainerOwner);
        internal static readonly GameMethod<Func<Humanoid, Inventory>> PlayerBag =
            Bind.Method<Func<Humanoid, Inventory>>(ItemDependencies.PlayerBag);
        /// <summary>
        /// Typed on Character rather than Humanoid, so it accepts any Character.
        /// </summary>
        internal static readonly GameMethod<Func<Character, bool>> PlayerOwner =
            Bind.Method<Func<Character, bool>>(ItemDependencies.PlayerOwner);
        /// <summary>
        /// Right through HiddenLeft are eleven ItemData fields on Humanoid, each bound through its
        /// own entry.
        /// </summary>
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Right =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Right);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Left =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Left);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Chest =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Chest);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Leg =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Leg);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Ammo =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Ammo);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Helmet =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Helmet);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Shoulder =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Shoulder);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Trinket =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Trinket);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> Utility =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.Utility);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> HiddenRight =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.HiddenRight);
        internal static readonly GameField<Humanoid, ItemDrop.ItemData> HiddenLeft =
            Bind.Field<Humanoid, ItemDrop.ItemData>(ItemDependencies.HiddenLeft);
        /// <summary>
        /// An ItemData field read from an ItemDrop component.
        /// </summary>
        internal static readonly GameField<ItemDrop, ItemDrop.ItemData> Drop =
            Bind.Field<ItemDrop, ItemDrop.ItemData>(ItemDependencies.Drop);
        /// <summary>
        /// An Action taking an ItemData, a ZDO and an int.
        /// </summary>
        internal static readonly GameMethod<Action<ItemDrop.ItemData, ZDO, int>> Load =
            Bind.Method<Action<ItemDrop.ItemData, ZDO, int>>(ItemDependencies.Load);
    }
}
