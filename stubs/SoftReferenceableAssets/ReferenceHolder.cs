// Plain stand-in for the host game's soft-asset package, which cannot be had here: the component
// that keeps a location's assets loaded.
using UnityEngine;

namespace SoftReferenceableAssets
{
    public class ReferenceHolder : MonoBehaviour
    {
    }
}
