/*
 * Draws corner marks around the killer room that only the killer sees. Tick builds them once, when
 * the local player is the killer and the room module exists. It tears them down through Reset when
 * the mode ends or the player stops being the killer. Build sizes a box from the module's
 * footprint and the height of its mesh renderers, then hangs three LineRenderer lines at each of
 * the box's eight corners under one root object. All lines share one material that Material
 * creates on first use, and a failed shader lookup stops every later build.
 */
using UnityEngine;

namespace Hunted;

/// <summary>
/// Marks the corners of the killer room with short lines, three at each corner.
/// Only the killer sees them.
/// </summary>
internal static class KillerRoomOutline
{
    private static Material _material;
    private static GameObject _root;
    /// <summary>
    /// Set when the shader is missing; Reset leaves it set, so no later Tick tries to build the
    /// corners again.
    /// </summary>
    private static bool _failed;

    internal static void Reset()
    {
        if (_root)
        {
            Object.Destroy(_root);
        }
        _root = null;
    }

    internal static void Tick()
    {
        if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller)
        {
            if (_root)
            {
                Reset();
            }
            return;
        }
        if (_root != null || _failed)
        {
            return; // built once per room
        }
        var module = KillerRoom.RoomModule();
        if (!module)
        {
            return; // not there yet; the next tick tries again
        }
        Build(module);
    }

    private static void Build(Module module)
    {
        var colour = Color.Lerp(KillerKinds.Colour, Color.white, 0.45f);
        colour.a = 0.7f;
        var material = Material();
        if (!material)
        {
            return;
        }
        material.SetColor("_Color", colour);

        // The height range comes from the room's own renderers within its footprint,
        // leaving out anything reaching higher than 12 units above the room.
        var half = LevelGenerator.ModuleWidth * LevelGenerator.TileSize / 2f;
        var centre = module.transform.position;
        var low = centre.y;
        // These defaults stay only when no renderer qualifies; the first qualifying renderer
        // replaces both values, and later ones can only widen them.
        var high = centre.y + 3f;
        var found = false;
        foreach (var renderer in module.GetComponentsInChildren<MeshRenderer>(true))
        {
            var bounds = renderer.bounds;
            if (Mathf.Abs(bounds.center.x - centre.x) <= half && Mathf.Abs(bounds.center.z - centre.z) <= half
                && bounds.max.y <= centre.y + 12f)
            {
                low = found ? Mathf.Min(low, bounds.min.y) : bounds.min.y;
                high = found ? Mathf.Max(high, bounds.max.y) : bounds.max.y;
                found = true;
            }
        }
        _root = new GameObject("Hunted Killer Room Corners");
        var min = new Vector3(centre.x - half, low + 0.05f, centre.z - half);
        var max = new Vector3(centre.x + half, high - 0.05f, centre.z + half);
        var span = max - min;
        for (var corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of the corner index choose the max side on x, y and z; for example,
            // corner 5 (binary 101) sits at max x, min y and max z.
            var a = new Vector3(
                (corner & 1) == 0 ? min.x : max.x,
                (corner & 2) == 0 ? min.y : max.y,
                (corner & 4) == 0 ? min.z : max.z);
            // Each line points inward from its corner along one axis, covering 20% of the width or
            // depth and 30% of the height; a 10-unit span gives a 2-unit line.
            Line(a, a + new Vector3((corner & 1) == 0 ? 1.0f : -1.0f, 0f, 0f) * span.x * 0.2f, colour, material);
            Line(a, a + new Vector3(0f, (corner & 2) == 0 ? 1.0f : -1.0f, 0f) * span.y * 0.3f, colour, material);
            Line(a, a + new Vector3(0f, 0f, (corner & 4) == 0 ? 1.0f : -1.0f) * span.z * 0.2f, colour, material);
        }
    }

    private static void Line(Vector3 from, Vector3 to, Color colour, Material material)
    {
        var line = new GameObject("Corner").AddComponent<LineRenderer>();
        // Line needs _root to exist already; parenting every line under it lets the single Destroy
        // in Reset remove them all.
        line.transform.SetParent(_root.transform, false);
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPositions(new[] { from, to });
        line.sharedMaterial = material;
        line.startColor = line.endColor = colour;
        line.widthMultiplier = 0.08f;
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
    }

    private static Material Material()
    {
        if (_material)
        {
            return _material;
        }
        var shader = Shader.Find("Hidden/Internal-Colored");
        if (!shader)
        {
            _failed = true;
            Hunted.Logger.LogWarning("Killer room corners: the game's flat-colour shader was not found.");
            return null;
        }
        _material = new Material(shader) { name = "Hunted Killer Room Corners", hideFlags = HideFlags.HideAndDontSave };
        // Alpha blending with no depth writes, an always-passing depth test and the overlay queue
        // draws the lines on top of walls and props.
        _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        _material.SetInt("_ZWrite", 0);
        _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        _material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
        return _material;
    }
}
