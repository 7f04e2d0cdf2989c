/*
 * Keeps a record of mesh swaps made on an asteroid's filters and colliders so they can be undone.
 * Add stores the original and carved mesh for a filter/collider pair, and OriginalFor looks up the
 * original behind an already carved part. Restore puts every original back, destroys the carved
 * copies and empties the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{

    [DisallowMultipleComponent]
    public class AsteroidCarveRecord : MonoBehaviour
    {

        [System.Serializable]
        public struct Entry
        {
            public MeshFilter Filter;
            public MeshCollider Collider;
            public Mesh Original;
            public Mesh Carved;
        }

        [SerializeField] List<Entry> entries = new List<Entry>();

        public int Count { get { return entries.Count; } }

        public void Add(MeshFilter filter, MeshCollider collider, Mesh original, Mesh carved)
        {
            entries.Add(new Entry
            {
                Filter = filter,
                Collider = collider,
                Original = original,
                Carved = carved,
            });
        }

        /// <summary>
        /// Returns the original of the first entry whose filter or collider equals a non-null
        /// argument, or null when none does. Passing null for one argument searches by the other
        /// alone.
        /// </summary>
        public Mesh OriginalFor(MeshFilter filter, MeshCollider collider)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (filter != null && e.Filter == filter) return e.Original;
                if (collider != null && e.Collider == collider) return e.Original;
            }
            return null;
        }

        public void Restore()
        {
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (e.Filter != null) e.Filter.sharedMesh = e.Original;
                if (e.Collider != null) e.Collider.sharedMesh = e.Original;
                // The carved meshes are owned by this record and are destroyed here once the
                // originals are back in place.
                if (e.Carved != null) Destroy(e.Carved);
            }
            entries.Clear();
        }
    }
}
