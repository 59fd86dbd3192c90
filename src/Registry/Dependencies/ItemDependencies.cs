/*
 * Lists, as static read-only fields, the game methods and fields that the item, inventory,
 * equipment and stand features reach. Each entry is built by Declare.Method or Declare.Field from
 * these arguments in order: an id, a purpose text, the assembly, the declaring type, the member
 * name, static or instance scope, the field or return type, the parameter types for methods, and
 * the services that need it. The class holds no behaviour. Its static fields are initialized in
 * textual order, so each shared Need array must be declared above the entries that use it. Nested
 * game types use the reflection '+' separator, as in ItemDrop+ItemData.
 */
namespace Volund.Registry.Dependencies;

using System;
using Volund.Contracts;

internal static class ItemDependencies
{
    /// <summary>
    /// Assembly named by every entry except GridX and GridY, which name assembly_utils instead. As
    /// a const it is substituted at compile time, so its position among the static fields does not
    /// matter.
    /// </summary>
    const string Game = "assembly_valheim";
    /// <summary>
    /// Default need list, in which the Items service requires the member. Most entries reuse this
    /// one array, so editing it changes all of them at once. Entries that also serve other services
    /// build their own arrays inline.
    /// </summary>
    static readonly Need[] Needs = { Need.Required(ServiceCatalog.Items) };
    /// <summary>
    /// Names the same service as Needs but marks it optional. Only Armour, Weight and UnitWeight
    /// use it, so they are the only item members declared as optional rather than required.
    /// </summary>
    static readonly Need[] FixedStats = { Need.Optional(ServiceCatalog.Items) };

    /// <summary>
    /// The parameter type list selects the overload: an int then a float, returning float. Changing
    /// the list or its order points the entry at a different signature.
    /// </summary>
    internal static readonly MethodDependency Armour = Declare.Method("items.armour",
        "Supply fixed armour even at a nonzero world level.", Game, "ItemDrop+ItemData",
        "GetArmor", Scope.Instance, "float", new[] { "int", "float" }, FixedStats);
    /// <summary>
    /// GetWeight takes a single int, while GetNonStackedWeight below takes none. Both return float
    /// and share the optional FixedStats needs.
    /// </summary>
    internal static readonly MethodDependency Weight = Declare.Method("items.weight",
        "Apply fixed unit weight to the requested stack.", Game, "ItemDrop+ItemData",
        "GetWeight", Scope.Instance, "float", new[] { "int" }, FixedStats);
    /// <summary>
    /// An empty array, not null, declares a parameterless method. Array.Empty returns one cached
    /// instance, so no new array is allocated per entry.
    /// </summary>
    internal static readonly MethodDependency UnitWeight = Declare.Method("items.unit-weight",
        "Report the same fixed unit weight in item details.", Game, "ItemDrop+ItemData",
        "GetNonStackedWeight", Scope.Instance, "float", Array.Empty<string>(), FixedStats);
    /// <summary>
    /// The single parameter has the same nested ItemData type that the method is declared on.
    /// </summary>
    internal static readonly MethodDependency SameType = Declare.Method("items.same-type",
        "Respect the targeted inventory merge test, including other mods' vetoes.", Game, "ItemDrop+ItemData",
        "IsSameType", Scope.Instance, "bool", new[] { "ItemDrop+ItemData" }, Needs);
    /// <summary>
    /// Keyed to the RemoveItem signature whose only parameter is an ItemData.
    /// </summary>
    internal static readonly MethodDependency Remove = Declare.Method("items.remove",
        "Reserve the old upgrade until its replacement is ready.", Game, "Inventory",
        "RemoveItem", Scope.Instance, "bool", new[] { "ItemDrop+ItemData" }, Needs);
    /// <summary>
    /// One of four AddItem entries, together with Place, Add and AddAt. Only their parameter lists
    /// tell them apart: ten types here, then five, one and two. The Vector2i in this list comes
    /// from assembly_utils, like GridX and GridY.
    /// </summary>
    internal static readonly MethodDependency Factory = Declare.Method("items.factory",
        "Create the vanilla upgrade output with the original cell reserved.", Game, "Inventory",
        "AddItem", Scope.Instance, "ItemDrop+ItemData", new[] { "string", "int", "int", "int", "long", "string", "Vector2i", "bool", "bool", "bool" }, Needs);
    /// <summary>
    /// A field entry has no parameter list, so the string after the scope is the field's own type,
    /// here a float on the nested SharedData type.
    /// </summary>
    internal static readonly FieldDependency BreakRefund = Declare.Field("items.break-refund",
        "Recognize the deliberate destruction branch of a risky upgrade.", Game, "ItemDrop+ItemData+SharedData",
        "m_breakReturnIngreientsAmount", Scope.Instance, "float", Needs);

    /// <summary>
    /// Max and Name are declared on SharedData, the type held in the Shared field below, not on
    /// ItemData itself.
    /// </summary>
    internal static readonly FieldDependency Max = Declare.Field("items.max",
        "Capacity for record-compatible merges.", Game, "ItemDrop+ItemData+SharedData", "m_maxStackSize", Scope.Instance, "int", Needs);
    /// <summary>
    /// Width and Height share their purpose text, both take no parameters and return int, and
    /// differ only in id and member name.
    /// </summary>
    internal static readonly MethodDependency Width = Declare.Method("items.width",
        "Validate a proposed cell against the real grid.", Game, "Inventory", "GetWidth", Scope.Instance, "int", Array.Empty<string>(), Needs);
    internal static readonly MethodDependency Height = Declare.Method("items.height",
        "Validate a proposed cell against the real grid.", Game, "Inventory", "GetHeight", Scope.Instance, "int", Array.Empty<string>(), Needs);
    /// <summary>
    /// Takes an ItemData and then an int.
    /// </summary>
    internal static readonly MethodDependency CanAdd = Declare.Method("items.canadd",
        "Check complete pickup capacity.", Game, "Inventory", "CanAddItem", Scope.Instance, "bool", new[] { "ItemDrop+ItemData", "int" }, Needs);
    internal static readonly MethodDependency TopFirst = Declare.Method("items.topfirst",
        "Use the same slot search order as pickup.", Game, "Inventory", "TopFirst", Scope.Instance, "bool", new[] { "ItemDrop+ItemData" }, Needs);
    /// <summary>
    /// Declared on Humanoid rather than Inventory; the inventory is the first of its three
    /// parameters.
    /// </summary>
    internal static readonly MethodDependency GroundSplit = Declare.Method("items.groundsplit",
        "Consult the split rule before dropping a partial stack.", Game, "Humanoid",
        "DropItem", Scope.Instance, "bool", new[] { "Inventory", "ItemDrop+ItemData", "int" }, Needs);
    /// <summary>
    /// A GUI field, looked up on InventoryGui rather than on an item type.
    /// </summary>
    internal static readonly FieldDependency Upgrade = Declare.Field("items.upgrade",
        "Identify the item selected for an upgrade.", Game, "InventoryGui",
        "m_craftUpgradeItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly MethodDependency Craft = Declare.Method("items.craft",
        "Capture upgrade policy before consuming ingredients.", Game, "InventoryGui",
        "DoCrafting", Scope.Instance, "void", new[] { "Player" }, Needs);
    /// <summary>
    /// Builds its own array because two services require this field, Items and MeleeReach. A
    /// missing m_shared is therefore reported against both features.
    /// </summary>
    internal static readonly FieldDependency Shared = Declare.Field("items.shared",
        "Read the name used by world stacking, and the kind of weapon a reach factor is held on.", Game,
        "ItemDrop+ItemData", "m_shared", Scope.Instance, "ItemDrop+ItemData+SharedData",
        new[] { Need.Required(ServiceCatalog.Items), Need.Required(ServiceCatalog.MeleeReach) });
    internal static readonly FieldDependency Name = Declare.Field("items.name",
        "Match the game name used by world stacking.", Game, "ItemDrop+ItemData+SharedData",
        "m_name", Scope.Instance, "string", Needs);
    /// <summary>
    /// Quality, World and Prefab are the three values that the purpose texts say are revalidated
    /// before a write.
    /// </summary>
    internal static readonly FieldDependency Quality = Declare.Field("items.quality",
        "Revalidate item quality before a write.", Game, "ItemDrop+ItemData", "m_quality", Scope.Instance, "int", Needs);
    internal static readonly FieldDependency World = Declare.Field("items.world",
        "Revalidate world level before a write.", Game, "ItemDrop+ItemData", "m_worldLevel", Scope.Instance, "int", Needs);
    /// <summary>
    /// The type is written with its namespace, UnityEngine.GameObject, while the game types in this
    /// class are written without one.
    /// </summary>
    internal static readonly FieldDependency Prefab = Declare.Field("items.prefab",
        "Revalidate the prefab before a write.", Game, "ItemDrop+ItemData", "m_dropPrefab", Scope.Instance, "UnityEngine.GameObject", Needs);
    /// <summary>
    /// The type string is the full generic name with no space between its two type arguments.
    /// </summary>
    internal static readonly FieldDependency Custom = Declare.Field("items.custom",
        "Read and replace the complete item metadata dictionary.", Game, "ItemDrop+ItemData", "m_customData", Scope.Instance, "System.Collections.Generic.Dictionary<string,string>", Needs);
    /// <summary>
    /// Required by both Items and LooseBodies, the same inline pairing that Drop uses below.
    /// </summary>
    internal static readonly FieldDependency Stack = Declare.Field("items.stack",
        "Validate and debit a stack.", Game, "ItemDrop+ItemData", "m_stack", Scope.Instance, "int",
        new[] { Need.Required(ServiceCatalog.Items), Need.Required(ServiceCatalog.LooseBodies) });
    internal static readonly FieldDependency Equipped = Declare.Field("items.equipped",
        "Refuse edits to equipped items.", Game, "ItemDrop+ItemData", "m_equipped", Scope.Instance, "bool", Needs);
    /// <summary>
    /// Both stand types have a field with this name and type. Separate entries are needed because
    /// each is looked up on its own declaring type.
    /// </summary>
    internal static readonly FieldDependency StandView = Declare.Field("items.standview",
        "Read the serialized attachment.", Game, "ItemStand", "m_nview", Scope.Instance, "ZNetView", Needs);
    internal static readonly FieldDependency ArmorView = Declare.Field("items.armorview",
        "Read the serialized attachment.", Game, "ArmorStand", "m_nview", Scope.Instance, "ZNetView", Needs);
    /// <summary>
    /// One of two static members in this class, along with Load; Scope.Static marks a member that
    /// is read without an instance.
    /// </summary>
    internal static readonly FieldDependency ArmorKeys = Declare.Field("items.armor-keys",
        "Validate the serialized slot index.", Game, "ArmorStand", "s_itemKeyHashes", Scope.Static, "int[]", Needs);
    /// <summary>
    /// The column and row fields belong to Vector2i in assembly_utils, so this entry and GridY do
    /// not use Game.
    /// </summary>
    internal static readonly FieldDependency GridX = Declare.Field("items.grid-x",
        "Read the column for inventory events.", "assembly_utils", "Vector2i", "x", Scope.Instance, "int", Needs);
    internal static readonly FieldDependency GridY = Declare.Field("items.grid-y",
        "Read the row for inventory events.", "assembly_utils", "Vector2i", "y", Scope.Instance, "int", Needs);
    /// <summary>
    /// Declared on ItemData, but its type is the Vector2i whose x and y fields are the two entries
    /// above.
    /// </summary>
    internal static readonly FieldDependency Position = Declare.Field("items.position",
        "Place displaced items in an available cell.", Game, "ItemDrop+ItemData", "m_gridPos", Scope.Instance, "Vector2i", Needs);
    internal static readonly MethodDependency Clone = Declare.Method("items.clone",
        "Prepare a displaced item with its metadata.", Game, "ItemDrop+ItemData", "Clone", Scope.Instance, "ItemDrop+ItemData", Array.Empty<string>(), Needs);
    /// <summary>
    /// The return type nests the '+' form of ItemData inside the full generic List name.
    /// </summary>
    internal static readonly MethodDependency List = Declare.Method("items.list",
        "Resolve inventory membership and publish staged edits.", Game, "Inventory",
        "GetAllItems", Scope.Instance, "System.Collections.Generic.List<ItemDrop+ItemData>", Array.Empty<string>(), Needs);
    internal static readonly MethodDependency Empty = Declare.Method("items.empty",
        "Check capacity before editing.", Game, "Inventory", "GetEmptySlots", Scope.Instance, "int", Array.Empty<string>(), Needs);
    /// <summary>
    /// Takes one bool and returns a Vector2i cell.
    /// </summary>
    internal static readonly MethodDependency Slot = Declare.Method("items.slot",
        "Choose a free grid cell.", Game, "Inventory", "FindEmptySlot", Scope.Instance, "Vector2i", new[] { "bool" }, Needs);
    internal static readonly MethodDependency At = Declare.Method("items.at",
        "Identify the target of a grid drag.", Game, "Inventory", "GetItemAt", Scope.Instance, "ItemDrop+ItemData", new[] { "int", "int" }, Needs);
    /// <summary>
    /// Takes two bools and returns nothing.
    /// </summary>
    internal static readonly MethodDependency Changed = Declare.Method("items.changed",
        "Notify inventory observers after both writes.", Game, "Inventory", "Changed", Scope.Instance, "void", new[] { "bool", "bool" }, Needs);
    /// <summary>
    /// ContainerBag and ContainerOwner are both parameterless methods on Container, returning
    /// Inventory and bool.
    /// </summary>
    internal static readonly MethodDependency ContainerBag = Declare.Method("items.container-bag",
        "Identify the current chest inventory.", Game, "Container", "GetInventory", Scope.Instance, "Inventory", Array.Empty<string>(), Needs);
    internal static readonly MethodDependency ContainerOwner = Declare.Method("items.container-owner",
        "Refuse writes after chest ownership changes.", Game, "Container", "IsOwner", Scope.Instance, "bool", Array.Empty<string>(), Needs);
    internal static readonly MethodDependency PlayerBag = Declare.Method("items.player-bag",
        "Identify the local bag.", Game, "Humanoid", "GetInventory", Scope.Instance, "Inventory", Array.Empty<string>(), Needs);
    /// <summary>
    /// Looked up on Character, while PlayerBag above is on Humanoid; each entry names the type that
    /// must declare the member.
    /// </summary>
    internal static readonly MethodDependency PlayerOwner = Declare.Method("items.player-owner",
        "Verify local authority.", Game, "Character", "IsOwner", Scope.Instance, "bool", Array.Empty<string>(), Needs);
    /// <summary>
    /// Eleven Humanoid slot fields follow, each typed ItemData. All of them except Trinket share
    /// this purpose text, including the two hidden-hand fields at the end.
    /// </summary>
    internal static readonly FieldDependency Right = Declare.Field("items.right",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_rightItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency Left = Declare.Field("items.left",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_leftItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency Chest = Declare.Field("items.chest",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_chestItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency Leg = Declare.Field("items.leg",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_legItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency Ammo = Declare.Field("items.ammo",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_ammoItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency Helmet = Declare.Field("items.helmet",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_helmetItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency Shoulder = Declare.Field("items.shoulder",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_shoulderItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency Trinket = Declare.Field("items.trinket",
        "Identify the equipped trinket.", Game, "Humanoid", "m_trinketItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency Utility = Declare.Field("items.utility",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_utilityItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency HiddenRight = Declare.Field("items.hidden-right",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_hiddenRightItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    internal static readonly FieldDependency HiddenLeft = Declare.Field("items.hidden-left",
        "Identify the equipment slot, including hidden hands.", Game, "Humanoid", "m_hiddenLeftItem", Scope.Instance, "ItemDrop+ItemData", Needs);
    /// <summary>
    /// Uses the same Items and LooseBodies pairing as Stack.
    /// </summary>
    internal static readonly FieldDependency Drop = Declare.Field("items.drop",
        "Read a visible drop.", Game, "ItemDrop", "m_itemData", Scope.Instance, "ItemDrop+ItemData",
        new[] { Need.Required(ServiceCatalog.Items), Need.Required(ServiceCatalog.LooseBodies) });
    /// <summary>
    /// A static method taking an ItemData, a ZDO and an int, and returning void.
    /// </summary>
    internal static readonly MethodDependency Load = Declare.Method("items.load",
        "Read serialized drop or stand records.", Game, "ItemDrop",
        "LoadFromZDO", Scope.Static, "void", new[] { "ItemDrop+ItemData", "ZDO", "int" }, Needs);
    /// <summary>
    /// Takes the item and a bool.
    /// </summary>
    internal static readonly MethodDependency Unequip = Declare.Method("items.unequip",
        "Observe the unequipped slot.", Game, "Humanoid", "UnequipItem", Scope.Instance, "void", new[] { "ItemDrop+ItemData", "bool" }, Needs);

    /// <summary>
    /// Timed equips post their action after the native inventory call.
    /// </summary>
    static readonly Need[] Completion = { Need.Required(ServiceCatalog.EquipCompletion) };
    /// <summary>
    /// Uses the Completion array declared just above. As a static initializer, that array must stay
    /// above this field and AdvanceQueue, or both would receive null. MinorActionData is nested in
    /// Player.
    /// </summary>
    internal static readonly FieldDependency ActionItem = Declare.Field("items.action-item",
        "Match the item loaded from the completed action at the native equip call.", Game, "Player+MinorActionData",
        "m_item", Scope.Instance, "ItemDrop+ItemData", Completion);
    /// <summary>
    /// Names the hand the completed action targeted.
    /// </summary>
    internal static readonly MethodDependency AdvanceQueue = Declare.Method("items.advance-queue",
        "Identify the native hand assignment at completion of a timed equip.", Game, "Player",
        "UpdateActionQueue", Scope.Instance, "void", new[] { "float" }, Completion);
    /// <summary>
    /// Needed by both Items and EquipCompletion, so it builds its own array instead of reusing
    /// Completion or Needs.
    /// </summary>
    internal static readonly MethodDependency Equip = Declare.Method("items.equip",
        "Veto equip and observe hand restoration.", Game, "Humanoid", "EquipItem", Scope.Instance, "bool",
        new[] { "ItemDrop+ItemData", "bool" },
        new[] { Need.Required(ServiceCatalog.Items), Need.Required(ServiceCatalog.EquipCompletion) });

    /// <summary>
    /// The member name is the same on both stand types, but the ArmorStand version takes an int
    /// while the ItemStand version takes none, so their parameter lists differ.
    /// </summary>
    internal static readonly MethodDependency StandOccupied = Declare.Method("items.standoccupied",
        "Read the current attachment before decoding its record.", Game, "ItemStand", "HaveAttachment", Scope.Instance, "bool", Array.Empty<string>(), Needs);
    internal static readonly MethodDependency ArmorOccupied = Declare.Method("items.armoroccupied",
        "Read the current attachment before decoding its record.", Game, "ArmorStand", "HaveAttachment", Scope.Instance, "bool", new[] { "int" }, Needs);
    /// <summary>
    /// GetZDO is looked up on ZNetView, the type held by both m_nview fields above.
    /// </summary>
    internal static readonly MethodDependency Zdo = Declare.Method("items.zdo",
        "Read the current attachment before decoding its record.", Game, "ZNetView", "GetZDO", Scope.Instance, "ZDO", Array.Empty<string>(), Needs);
    /// <summary>
    /// Its parameters are an ItemData, three ints and a bool.
    /// </summary>
    internal static readonly MethodDependency Place = Declare.Method("items.place",
        "Guard split and targeted merge.", Game, "Inventory", "AddItem", Scope.Instance, "bool",
        new[] { "ItemDrop+ItemData", "int", "int", "int", "bool" }, Needs);
    /// <summary>
    /// Add and AddAt differ only by the extra Vector2i parameter.
    /// </summary>
    internal static readonly MethodDependency Add = Declare.Method("items.add",
        "Track the incoming automatic merge operand.", Game, "Inventory", "AddItem", Scope.Instance, "bool", new[] { "ItemDrop+ItemData" }, Needs);
    internal static readonly MethodDependency AddAt = Declare.Method("items.add-at",
        "Track a positioned automatic merge operand.", Game, "Inventory", "AddItem", Scope.Instance, "bool", new[] { "ItemDrop+ItemData", "Vector2i" }, Needs);
    /// <summary>
    /// Takes a string, an int and a float.
    /// </summary>
    internal static readonly MethodDependency FreeStack = Declare.Method("items.free-stack",
        "Guard automatic stack selection.", Game, "Inventory", "FindFreeStackItem", Scope.Instance, "ItemDrop+ItemData",
        new[] { "string", "int", "float" }, Needs);
    /// <summary>
    /// Declared on ItemDrop with no parameters.
    /// </summary>
    internal static readonly MethodDependency AutoStack = Declare.Method("items.auto-stack",
        "Protect records on loose items during automatic world consolidation.", Game, "ItemDrop",
        "AutoStackItems", Scope.Instance, "void", Array.Empty<string>(), Needs);
    /// <summary>
    /// Declared on the destination Inventory and takes the source inventory, the item and then
    /// three ints.
    /// </summary>
    internal static readonly MethodDependency Move = Declare.Method("items.move",
        "Follow whole stacks across copy-then-remove.", Game, "Inventory", "MoveItemToThis",
        Scope.Instance, "bool", new[] { "Inventory", "ItemDrop+ItemData", "int", "int", "int" }, Needs);
}
