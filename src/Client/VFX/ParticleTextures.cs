/*
 * Builds shared assets for code-made particle effects: a cached soft round texture, a transparent
 * unlit material around any texture, and matching renderer settings. The texture is created once
 * and reused. CreateParticleMaterial returns a new material on each call, which the caller owns.
 * It probes a chain of shader names and sets only the properties the found shader declares, so the
 * same code serves URP and built-in shaders.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace VelteDor.Client.VFX
{
    /// <summary>
    /// Shared procedural particle textures and URP-friendly materials for Particle System renderers.
    /// </summary>
    public static class ParticleTextures
    {
        /// <summary>
        /// Built lazily and cached for the life of the process, so every caller shares the same
        /// texture.
        /// </summary>
        private static Texture2D _softDust;

        public static Texture2D SoftDust()
        {
            if (_softDust != null)
            {
                return _softDust;
            }

            const int Size = 64;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "SoftDust"
            };
            var pixels = new Color[Size * Size];
            var center = new Vector2(Size * 0.5f, Size * 0.5f);
            var radius = Size * 0.5f;
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // Samples each pixel at its centre, so alpha falls from nearly 1 in the middle
                    // to 0 at radius 32 and stays 0 in the corners.
                    var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                    var t = Mathf.Clamp01(1f - d / radius);
                    // Smoothstep eases the falloff. A pixel at distance 16 gives t 0.5, which
                    // stays 0.5, while t 0.25 becomes about 0.16.
                    t = t * t * (3f - 2f * t);
                    pixels[y * Size + x] = new Color(1f, 1f, 1f, t);
                }
            }

            tex.SetPixels(pixels);
            // No mipmaps are generated, and the pixel data stays readable on the CPU.
            tex.Apply(false, false);
            _softDust = tex;
            return _softDust;
        }

        public static Material CreateParticleMaterial(Texture2D texture)
        {
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Universal Render Pipeline/Particles/SimpleLit");
            }

            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }

            if (shader == null)
            {
                shader = Shader.Find("Mobile/Particles/Alpha Blended");
            }

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            if (shader == null)
            {
                // Callers must handle null when none of the listed shaders is present.
                return null;
            }

            var material = new Material(shader);
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture("_BaseMap", texture);
            }

            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }

            // Also assigns through the shader's designated main texture slot, covering shaders
            // whose slot uses neither name above.
            material.mainTexture = texture;

            // Surface 1 with Blend 0 and SrcAlpha/OneMinusSrcAlpha factors gives ordinary alpha
            // blending. Turning depth writes off keeps overlapping puffs from hiding each other,
            // and turning culling off draws both faces.
            if (material.HasProperty("_Surface"))
            {
                material.SetFloat("_Surface", 1f);
            }

            if (material.HasProperty("_Blend"))
            {
                material.SetFloat("_Blend", 0f);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }

            if (material.HasProperty("_DstBlend"))
            {
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }

            if (material.HasProperty("_ZWrite"))
            {
                material.SetFloat("_ZWrite", 0f);
            }

            if (material.HasProperty("_Cull"))
            {
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            }

            // White tints leave the texture and the per-particle colour unchanged.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", Color.white);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }

            // Keywords, tag and render queue are set whatever the property checks found, so the
            // material is always drawn in the transparent queue.
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHAMODULATE_ON");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = (int)RenderQueue.Transparent;

            // White emission is enabled only where the shader supports it.
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", Color.white);
            }

            if (material.HasProperty("_ReceiveShadows"))
            {
                material.SetFloat("_ReceiveShadows", 0f);
            }

            if (material.HasProperty("_SpecularHighlights"))
            {
                material.SetFloat("_SpecularHighlights", 0f);
            }

            if (material.HasProperty("_EnvironmentReflections"))
            {
                material.SetFloat("_EnvironmentReflections", 0f);
            }

            material.DisableKeyword("_RECEIVE_SHADOWS_ON");
            material.EnableKeyword("_RECEIVE_SHADOWS_OFF");
            material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            return material;
        }

        public static void ConfigureUnlitRenderer(ParticleSystemRenderer renderer)
        {
            // Null renderers are ignored. Otherwise particles face the camera and skip shadows,
            // light and reflection probes, and motion vectors.
            if (renderer == null)
            {
                return;
            }

            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }
    }
}
