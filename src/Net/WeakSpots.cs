/*
 * Returns the array element at the index, or null when the array is null or the index is out of
 * range.
 */
namespace Volund.Net
{
    internal static class WeakSpots
    {
        internal static T At<T>(T[] spots, short index) where T : class
        {
            return spots == null || index < 0 || index >= spots.Length ? null : spots[index];
        }
    }
}
