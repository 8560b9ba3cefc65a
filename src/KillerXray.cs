/*
 * Draws revealed survivors through walls by giving each of their visible mesh renderers a child
 * copy that uses a shared flat-colour material. Show builds the copies for a key and records them
 * with the renderer count, so repeated calls do nothing until that count changes; Hide drops one
 * key's copies and Reset drops every key's. Copies sit under their source renderer, so they move
 * and animate with it without further work. Materials are made once per colour and survive Reset,
 * and once the shader lookup fails no later Show draws anything.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hunted
{
    /// <summary>
    /// Paints a revealed survivor through game geometry. Each visible renderer gets a flat-colour
    /// copy of its own mesh, parented under it so it follows the survivor.
    /// </summary>
    internal static class KillerXray
    {
        /// <summary>
        /// Copies carry this name so Eligible can skip them; they live under the survivor's
        /// renderers, so a rebuild would otherwise copy the copies.
        /// </summary>
        private const string GhostName = "Hunted Xray";

        /// <summary>Key to (renderer count, copies); a changed count rebuilds the copies.</summary>
        private static readonly Dictionary<Component, (int Count, List<GameObject> Copies)> Ghosts = new();

        /// <summary>One material per colour.</summary>
        private static readonly Dictionary<Color, Material> Materials = new();

        /// <summary>
        /// Set only when the shader lookup fails, and nothing here clears it.
        /// </summary>
        private static bool _failed;

        internal static void Reset()
        {
            // Only the copies are destroyed; cached materials stay for the next reveal.
            foreach (var entry in Ghosts.Values)
                foreach (var copy in entry.Copies)
                    if (copy != null) Object.Destroy(copy);
            Ghosts.Clear();
        }

        internal static void Hide(Component key)
        {
            // A key with no copies is ignored, so Hide can be called for anyone.
            if (!Ghosts.TryGetValue(key, out var entry)) return;
            foreach (var copy in entry.Copies)
                if (copy != null) Object.Destroy(copy);
            Ghosts.Remove(key);
        }

        /// <summary>Active renderers with a mesh, other than the x-ray copies themselves.</summary>
        private static bool Eligible(Renderer renderer)
        {
            if (!renderer.gameObject.activeInHierarchy || renderer.gameObject.name == GhostName) return false;

            if (renderer is SkinnedMeshRenderer skinned) return skinned.sharedMesh != null;
            return renderer is MeshRenderer mesh && mesh.GetComponent<MeshFilter>()?.sharedMesh != null;
        }

        internal static void Show(Component key, Transform root, Color? colour = null)
        {
            if (_failed) return;

            // Inactive renderers are left out, so parts switching on or off change the count: 12
            // recorded, one enables, 13 found, old copies destroyed and 13 made.
            var renderers = root.GetComponentsInChildren<Renderer>(false).Where(Eligible).ToList();
            if (Ghosts.TryGetValue(key, out var previous))
            {
                if (previous.Count == renderers.Count) return;
                foreach (var copy in previous.Copies)
                    if (copy != null) Object.Destroy(copy);
            }

            var material = Material(colour ?? SurvivorReveal.Color);
            if (material == null) return;
            var copies = new List<GameObject>();
            foreach (var renderer in renderers)
                if (Copy(renderer, material) is { } copy) copies.Add(copy);
            // The renderer count is stored, not the copy count, so a renderer that yields no copy
            // does not force a rebuild on every call.
            Ghosts[key] = (renderers.Count, copies);
        }

        private static GameObject Copy(Renderer source, Material material)
        {
            var ghost = new GameObject(GhostName) { layer = source.gameObject.layer };
            // Passing false keeps the local transform at identity, so the copy lines up exactly
            // with its source.
            ghost.transform.SetParent(source.transform, false);

            if (source is SkinnedMeshRenderer skinned)
            {
                var copy = ghost.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = skinned.sharedMesh;
                // Sharing the source's bones makes the copy deform with the same animation.
                copy.bones = skinned.bones;
                copy.rootBone = skinned.rootBone;
                copy.localBounds = skinned.localBounds;
                // Keeps the copy skinning even when Unity judges its bounds off screen.
                copy.updateWhenOffscreen = true;
                // One material slot per submesh, so every part of a multi-material mesh is
                // painted.
                copy.sharedMaterials = Enumerable.Repeat(material, skinned.sharedMesh.subMeshCount).ToArray();
                Configure(copy);
                return ghost;
            }

            var mesh = source.GetComponent<MeshFilter>();
            if (mesh == null)
            {
                Object.Destroy(ghost);
                return null;
            }

            ghost.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            var meshRenderer = ghost.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterials = Enumerable.Repeat(material, mesh.sharedMesh.subMeshCount).ToArray();
            Configure(meshRenderer);
            return ghost;
        }

        /// <summary>No shadows and no probes on the copies.</summary>
        private static void Configure(Renderer renderer)
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private static Material Material(Color colour)
        {
            if (Materials.TryGetValue(colour, out var existing) && existing != null) return existing;

            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                _failed = true;
                Hunted.Logger.LogWarning("Killer x-ray: the game's flat-colour shader was not found, so revealed survivors get no shape.");
                return null;
            }

            var material = new Material(shader)
            {
                name = GhostName,
                hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset,
            };
            // Only the alpha comes from tuning; the blend settings below make it translucent.
            material.SetColor("_Color", new Color(colour.r, colour.g, colour.b, Tuning.KillerRoom.XrayAlpha));
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_Cull", (int)CullMode.Back);
            material.SetInt("_ZWrite", 0);
            // Greater passes only where nearer geometry already covers the pixel, so just the
            // hidden parts show; with ZWrite off and the overlay queue, the copy never blocks
            // anything else.
            material.SetInt("_ZTest", (int)CompareFunction.Greater);
            material.SetFloat("_ZBias", -1);
            material.renderQueue = (int)RenderQueue.Overlay;
            Materials[colour] = material;
            return material;
        }
    }
}
