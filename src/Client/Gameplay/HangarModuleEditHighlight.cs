/*
 * Draws a pulsing overlay on one ship module of the local rig while that module is being edited.
 * ApplyToModuleIndex disables every existing highlight and then enables one on the module found by
 * its index. Enabling builds an overlay child for each mesh under the module, all sharing one
 * material owned by that instance, and disabling destroys those children and the material. Update
 * animates the material's alpha every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Instance-only glow on a ship module while its Module Editor is open (local multiplayer rig only).
    /// </summary>
    public class HangarModuleEditHighlight : MonoBehaviour
    {
        private static readonly Color BaseGlow = new Color(0.12f, 0.92f, 1f, 0.82f);
        /// <summary>
        /// Cached across instances once found; each instance still creates and destroys its own
        /// material.
        /// </summary>
        private static Shader _glowShader;

        private readonly List<GameObject> _glowObjects = new List<GameObject>();
        private Material _glowMaterial;

        /// <summary>
        /// Because ClearAll disables first, re-enabling a component already on the same module
        /// reruns OnEnable and rebuilds its glow. When no module matches, every highlight stays
        /// off.
        /// </summary>
        public static void ApplyToModuleIndex(int dnaIndex, ShipModuleData moduleData = null)
        {
            ClearAll();
            if (!LocalShipUtility.TryFindLocalModuleByDnaIndex(dnaIndex, moduleData, out Transform moduleRoot))
                return;

            HangarModuleEditHighlight highlight = moduleRoot.GetComponent<HangarModuleEditHighlight>();
            if (highlight == null)
                highlight = moduleRoot.gameObject.AddComponent<HangarModuleEditHighlight>();

            highlight.enabled = true;
        }

        public static void ClearAll()
        {
            // Includes inactive objects so highlights on hidden modules are switched off too.
            HangarModuleEditHighlight[] all = UnityEngine.Object.FindObjectsByType<HangarModuleEditHighlight>(FindObjectsInactive.Include);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null) all[i].enabled = false;
            }
        }

        private void OnEnable()
        {
            RebuildGlow();
        }

        private void OnDisable()
        {
            DestroyGlow();
        }

        private void Update()
        {
            if (_glowMaterial == null)
                return;

            // The pulse swings between 0.44 and 1.0 about every 1.4 seconds, so alpha runs from
            // about 0.36 to 0.82; unscaled time keeps it moving while the game is paused.
            float pulse = 0.72f + 0.28f * Mathf.Sin(Time.unscaledTime * 4.5f);
            Color color = BaseGlow;
            color.a *= pulse;
            _glowMaterial.SetColor("_Color", color);
        }

        private void RebuildGlow()
        {
            DestroyGlow();
            EnsureMaterial();

            MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null)
                    continue;

                Transform host = filter.transform;
                // Skips overlay objects, including ones from an earlier build whose Destroy is
                // deferred to the end of the frame.
                if (host.name.StartsWith("HangarGlow_"))
                    continue;

                GameObject glow = new GameObject("HangarGlow_" + filter.name);
                // Identity local transform places the copy exactly on the source mesh.
                glow.transform.SetParent(host, false);
                glow.transform.localPosition = Vector3.zero;
                glow.transform.localRotation = Quaternion.identity;
                glow.transform.localScale = Vector3.one;

                MeshFilter glowFilter = glow.AddComponent<MeshFilter>();
                glowFilter.sharedMesh = filter.sharedMesh;

                MeshRenderer renderer = glow.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _glowMaterial;
                // The overlay neither casts nor receives shadows and ignores probes, so it leaves
                // the module's lighting unchanged.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                _glowObjects.Add(glow);
            }
        }

        private void DestroyGlow()
        {
            for (int i = 0; i < _glowObjects.Count; i++)
            {
                if (_glowObjects[i] != null)
                    Destroy(_glowObjects[i]);
            }
            _glowObjects.Clear();

            if (_glowMaterial != null)
            {
                Destroy(_glowMaterial);
                _glowMaterial = null;
            }
        }

        private void EnsureMaterial()
        {
            // Looks in Resources first, then by shader name; if neither finds it, no material is
            // made and Update does nothing.
            if (_glowShader == null)
                _glowShader = Resources.Load<Shader>("Shaders/HangarModuleXRay");

            if (_glowShader == null)
                _glowShader = Shader.Find("BradaZo/HangarModuleXRay");

            if (_glowShader == null)
            {
                Debug.LogWarning("[HangarModuleEditHighlight] Shader BradaZo/HangarModuleXRay not found.");
                return;
            }

            _glowMaterial = new Material(_glowShader);
            _glowMaterial.SetColor("_Color", BaseGlow);
        }
    }
}
