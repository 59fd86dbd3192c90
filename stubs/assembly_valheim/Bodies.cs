// Plain stand-in for the host game's body hand-off, which cannot be had here: a synced transform
// notes each physics step whether this machine owns its object, as the host does before it hands
// the body's motion on.
public partial class ZSyncTransform
{
    private void FixedUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        m_wasOwner = view && view.IsOwner();
    }
}
