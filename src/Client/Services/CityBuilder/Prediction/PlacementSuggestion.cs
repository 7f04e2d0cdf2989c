using UnityEngine;

namespace VelteDor.Client.Services.CityBuilder.Prediction
{
    /// <summary>
    /// One candidate placement the suggester is recommending. <c>LocalPosition</c> / <c>LocalEuler</c>
    /// are in the ANCHOR's local space.
    /// </summary>
    public struct PlacementSuggestion
    {
        public string PrefabName;
        public Vector3 LocalPosition;
        public Vector3 LocalEuler;
        public float  Score;
        public string Reason;

        /// <summary>The suggestion as a CityProp.</summary>
        public CityProp ToProp()
        {
            // No transform is applied, so the prop keeps the suggestion's anchor-local
            // coordinates. Score and Reason are dropped.
            return new CityProp
            {
                PrefabName = PrefabName,
                Position = LocalPosition,
                EulerRotation = LocalEuler,
            };
        }
    }
}
