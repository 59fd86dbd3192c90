/*
 * Declares the game members the body-hold feature touches around a note field kept in replicated
 * object records. A string hash yields the field's int key, and the byte-array read, remove and
 * sweep entries take that key. The serialize, deserialize and world-load entries mark where the
 * note is handled, and each entry requires BodyHolds.
 */
namespace Volund.Registry.Dependencies;

internal static class HoldDependencies {
    /// <summary>
    /// Must stay above the entries that pass it, since static initializers run in textual order.
    /// </summary>
    private static readonly Need[] Required = [Need.Required(ServiceCatalog.BodyHolds)];
    /// <summary>
    /// The only entry here from assembly_utils. Its int result is the key type that the
    /// GetByteArray, RemoveByteArray and RemoveByteArrays entries take.
    /// </summary>
    internal static readonly MethodDependency Hash = Declare.Method("holds.note-hash", "Resolve the compact observer field once.", "assembly_utils", "StringExtensionMethods", "GetStableHashCode", Scope.Static, "int", ["string"], Required);
    internal static readonly MethodDependency Read = Declare.Method("holds.note-read", "Inspect the observer field during object replication.", "assembly_valheim", "ZDO", "GetByteArray", Scope.Instance, "byte[]", ["int", "byte[]"], Required);
    internal static readonly MethodDependency Remove = Declare.Method("holds.note-remove", "Delete the observer field without altering unrelated state.", "assembly_valheim", "ZDO", "RemoveByteArray", Scope.Instance, "bool", ["int"], Required);
    internal static readonly MethodDependency Dirty = Declare.Method("holds.note-dirty", "Replicate deletion when this machine owns the record.", "assembly_valheim", "ZDO", "IncreaseDataRevision", Scope.Instance, "void", [], Required);
    internal static readonly MethodDependency Incoming = Declare.Method("holds.note-receive", "Replace the local note when a complete object update arrives.", "assembly_valheim", "ZDO", "Deserialize", Scope.Instance, "void", ["ZPackage"], Required);
    internal static readonly MethodDependency Outgoing = Declare.Method("holds.note-send", "Discard an obsolete note before the next object transmission.", "assembly_valheim", "ZDO", "Serialize", Scope.Instance, "void", ["ZPackage"], Required);
    internal static readonly MethodDependency Loaded = Declare.Method("holds.world-loaded", "Clean saved notes once after either world loader finishes.", "assembly_valheim", "ZNet", "OnWorldSaveLoaded", Scope.Instance, "void", [], Required);
    internal static readonly MethodDependency Sweep = Declare.Method("holds.note-sweep", "Remove the note key from loaded byte-array records.", "assembly_valheim", "ZDOExtraData", "RemoveByteArrays", Scope.Static, "int", ["System.Collections.Generic.List<int>"], Required);
    /// <summary>
    /// Builds its own single-need array with the same BodyHolds requirement instead of reusing
    /// Required.
    /// </summary>
    internal static readonly MethodDependency WorldUid = Declare.Method("holds.world-uid", "Reject hold records from another world.", "assembly_valheim", "ZNet", "GetWorldUID", Scope.Instance, "long", [], [Need.Required(ServiceCatalog.BodyHolds)]);
}
