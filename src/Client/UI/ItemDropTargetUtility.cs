using UnityEngine;
using UnityEngine.EventSystems;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Finds target areas that accept item drops by raycast.
    /// Targets implement <see cref="IItemDropTarget"/> on the hit object or one of its parents.
    /// </summary>
    public static class ItemDropTargetUtility
    {
        public static IItemDropTarget FindFromRaycast(GameObject hitObject)
        {
            if (hitObject == null) return null;
            // Walks from the hit object up to the root. The nearest transform carrying a target
            // wins.
            for (var t = hitObject.transform; t != null; t = t.parent)
            {
                // Within one object, the first matching component in component order is returned.
                // Only MonoBehaviours are checked.
                foreach (var mb in t.GetComponents<MonoBehaviour>())
                {
                    if (mb is IItemDropTarget customTarget)
                        return customTarget;
                }
            }

            return null;
        }
    }
}
