/*
 * Holds at most one pending equip (owner, item, action) between Begin and a matching Take or End;
 * Begin does nothing and Take fails while the equip-completion service is not usable.
 */
namespace Volund;

using Volund.Registry;

/// <summary>
///   Remembers the item one owner is equipping, for native timed equip
///   completion.
/// </summary>
/// <remarks>
///   One completed action is remembered by the item and its exact
///   action. Only this item with this action is accepted. Nothing is
///   remembered while the support is missing.
/// </remarks>
internal sealed class QueuedEquip
{
    private static bool Usable => Api.IsUsable("equip-completion");

    private object owner;
    private object item;
    private object action;

    internal void Begin(object owner, object item, object action)
    {
        if (!Usable)
        {
            return;
        }

        this.owner = owner;
        this.item = item;
        this.action = action;
    }

    internal void End()
    {
        this.owner = null;
        this.item = null;
        this.action = null;
    }

    /// <summary>
    /// All three values are matched by reference, and a success clears only the item, so a second
    /// Take with the same arguments fails until Begin runs again.
    /// </summary>
    internal bool Take(object owner, object item, object action)
    {
        if (!Usable || action == null || item == null
            || this.owner != owner || this.item != item || this.action != action)
        {
            return false;
        }

        this.item = null;
        return true;
    }
}
