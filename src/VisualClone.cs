/*
 * Builds bare copies of a GameObject hierarchy and recolours them. Make runs Copy on the root,
 * which recreates each node's name, layer, local transform, mesh and renderer, and optionally its
 * animator, then recurses into every child. Recolour walks a hierarchy's renderers and lights and
 * tints them toward one colour, keeping each colour's alpha.
 */
using UnityEngine;

namespace Hunted;

/// <summary>
/// Builds an object out of another one's meshes, without its scripts or physics.
///
/// The originals' components drag in whatever the game does with them, so their shapes are
/// borrowed and rebuilt alone.
/// </summary>
internal static class VisualClone
{
    /// <summary>
    /// Copies the hierarchy's meshes and materials, and its animators if asked. The copy is
    /// returned switched off.
    /// </summary>
    internal static GameObject Make(GameObject source, bool keepAnimator)
    {
        var copy = Copy(source.transform, null, keepAnimator);
        // Children keep their source's active state inside Copy; only the root is switched off
        // here, so nothing under it runs until the caller activates it, as PlantedEyes.Create does
        // after adding its own components.
        copy.SetActive(false);
        return copy;
    }

    private static GameObject Copy(Transform source, Transform parent, bool keepAnimator)
    {
        var target = new GameObject(source.name) { layer = source.gameObject.layer };
        // The root has no parent; each child is parented with worldPositionStays false, so the
        // local position, rotation and scale set below are relative to the copied parent.
        if (parent != null)
        {
            target.transform.SetParent(parent, false);
            target.SetActive(source.gameObject.activeSelf);
        }

        target.transform.localPosition = source.localPosition;
        target.transform.localRotation = source.localRotation;
        target.transform.localScale = source.localScale;

        var filter = source.GetComponent<MeshFilter>();
        var renderer = source.GetComponent<MeshRenderer>();
        // A node needs both a filter and a renderer to get a mesh copy, and a node carrying a
        // ParticleSystem gets none even if it has both.
        if (filter != null && renderer != null && source.GetComponent<ParticleSystem>() == null)
        {
            // sharedMesh and sharedMaterials reference the source's assets rather than duplicating
            // them, so the copy and the original share them.
            target.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var copied = target.AddComponent<MeshRenderer>();
            copied.sharedMaterials = renderer.sharedMaterials;
            copied.shadowCastingMode = renderer.shadowCastingMode;
            copied.enabled = renderer.enabled;
        }

        if (keepAnimator)
        {
            var animator = source.GetComponent<Animator>();
            if (animator != null)
            {
                var copied = target.AddComponent<Animator>();
                copied.runtimeAnimatorController = animator.runtimeAnimatorController;
                copied.avatar = animator.avatar;
                copied.cullingMode = animator.cullingMode;
                // Root motion stays off so the animation cannot move the copy away from where it
                // was placed.
                copied.applyRootMotion = false;
            }
        }

        foreach (Transform child in source)
            Copy(child, target.transform, keepAnimator);
        return target;
    }

    /// <summary>
    /// Recolours a copied shape: line and particle colours, material colours and emission, and
    /// the colour of its lights.
    /// </summary>
    internal static void Recolour(GameObject root, Color colour, float glow)
    {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is LineRenderer line)
            {
                line.startColor = new Color(colour.r, colour.g, colour.b, line.startColor.a);
                line.endColor = new Color(colour.r, colour.g, colour.b, line.endColor.a);
            }

            if (renderer is ParticleSystemRenderer)
            {
                var particles = renderer.GetComponent<ParticleSystem>();
                if (particles != null)
                {
                    var main = particles.main;
                    main.startColor = colour;
                }
            }

            // Reading renderer.materials gives this renderer its own material instances, so the
            // tint changes only this object and not the shared assets.
            foreach (var material in renderer.materials)
            {
                if (material == null) continue;
                foreach (var property in new[] { "_Color", "_BaseColor", "_TintColor", "_AlbedoColor" })
                {
                    if (!material.HasProperty(property)) continue;
                    var previous = material.GetColor(property);
                    material.SetColor(property, new Color(colour.r, colour.g, colour.b, previous.a));
                }

                if (material.HasProperty("_EmissionColor"))
                {
                    var previous = material.GetColor("_EmissionColor");
                    // The new emission is scaled by the old one's brightest channel, but never
                    // below 0.5. For example, an old emission of (0.2, 0.8, 0.1) with glow 2 gives
                    // colour × 1.6, while a black emission gives colour × 0.5 × glow.
                    var strength = Mathf.Max(0.5f, Mathf.Max(previous.r, Mathf.Max(previous.g, previous.b)));
                    material.SetColor("_EmissionColor", colour * strength * glow);
                }
            }
        }

        // Lights take the colour as it is, and their intensity is left unchanged.
        foreach (var light in root.GetComponentsInChildren<Light>(true))
            light.color = colour;
    }
}
