using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    public class CityAsteroidDefinition
    {
        public int Id;
        public Vector3 Position;
        public int AsteroidPrefabIndex;
        public int CitySeed;
        public float SiteAzimuth;
        public float SiteElevation;
        public float CityYaw;
        /// The asteroid's localScale, applied on top of its prefab scale.
        public float VisualScale = 200f;
        /// Extra orientation for the asteroid mesh. Defaults to none.
        public Quaternion AsteroidRotation = Quaternion.identity;
        public bool AutoPickSite = true;
    }

    public class CityAsteroidInstance
    {
        public CityAsteroidDefinition Definition;
        public Transform Root;
        public Transform Asteroid;
        public CityPlatform Platform;
        public Transform CityBlocks;
        public Vector3[] LocalVerts;
        public int[] LocalTriangles;
        public int BlockCount;
        public Vector2 FootprintExtents;
        /// <summary>
        /// The larger half-extent, so a 40 x 60 footprint with extents 20 and 30 gives 30.
        /// </summary>
        public float FootprintRadius { get { return Mathf.Max(FootprintExtents.x, FootprintExtents.y); } }
        public float WorldRadius;
        /// What the build measured at the site it chose. Kept on the instance because Review writes
        /// these numbers.
        public AsteroidSurfaceSampler.SiteSurface Surface;
        public AsteroidMeshCarver.CarveStats CarveStats;

        public void SetPlatformDebugVisible(bool visible)
        {
            if (Platform != null)
            {
                Platform.SetDebugVisible(visible);
            }
        }

        public void Destroy()
        {
            // The carve changes the rock's meshes, so it is undone before the root goes.
            if (Asteroid != null)
            {
                // Undo the carve.
                AsteroidMeshCarver.Restore(Asteroid);
            }
            if (Root != null)
            {
                Object.Destroy(Root.gameObject);
            }
            // The references are cleared so that Review treats the instance as having no live
            // generation afterwards.
            Root = null;
            Asteroid = null;
            Platform = null;
            CityBlocks = null;
        }
    }
}
