/*
 * Dresses whichever player is the killer in a fixed outfit and repaints him. A Harmony prefix on
 * the game's cosmetics setup swaps the equipped cosmetic indices for the outfit's, which are
 * looked up by name in the cosmetic asset list and cached. Postfixes on the colour setup then
 * repaint the materials. Tick, given elapsed time, acts at most every half second: it finds the
 * killer among the players, re-runs the cosmetics setup a few times if the outfit did not take,
 * repaints, and tints his eyes, adding point lights that other players see. Reset clears the timer
 * and per-avatar counters but leaves the cached index lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted
{
    // The killer's look: the skeleton or Everseer outfit swapped in for the saved cosmetics,
    // repainted in the killer's colours, with glowing eyes.
    internal static class KillerLook
    {
        /// <summary>
        /// Indices into the cosmetic asset list for the skeleton set, built on first use and
        /// rebuilt only while empty.
        /// </summary>
        private static List<int> _skeleton;
        /// <summary>
        /// Indices into the cosmetic asset list for the Everseer outfit, in the order of
        /// EverseerOutfit, built and rebuilt like the skeleton list.
        /// </summary>
        private static List<int> _everseer;
        /// <summary>
        /// Seconds until Tick next acts; it is 0 after Reset, so the first Tick acts at once.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// The avatar whose eye renderers were last logged, so the debug line is written once per
        /// avatar.
        /// </summary>
        private static PlayerAvatar _logged;
        /// <summary>
        /// How many times EnsureOutfit has re-run the cosmetics setup for _cosmeticsFor; it stops
        /// at 6.
        /// </summary>
        private static int _cosmeticAttempts;
        /// <summary>
        /// The avatar the attempt count belongs to; a different avatar starts the count again.
        /// </summary>
        private static PlayerAvatar _cosmeticsFor;

        /// <summary>
        /// Only the timing and per-avatar fields are cleared; _skeleton and _everseer stay cached.
        /// </summary>
        internal static void Reset()
        {
            _timer = 0f;
            _logged = null;
            _cosmeticAttempts = 0;
            _cosmeticsFor = null;
        }

        // The vanilla skeleton set, along with the skull belt.
        private static bool IsSkeleton(CosmeticAsset asset)
        {
            // Case-insensitive substring match, so any asset whose name contains either phrase
            // counts; a null asset never matches.
            return asset != null && asset.name.IndexOf("skeleton", StringComparison.OrdinalIgnoreCase) >= 0
                                 || asset != null && asset.name.IndexOf("skull belt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Mask overlays keep their own texture when the outfit is repainted.
        private static bool IsOverlay(CosmeticAsset asset)
        {
            // Case-insensitive match on the word anywhere in the asset name; null is never an
            // overlay.
            return asset != null && asset.name.IndexOf("overlay", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns a new array on each call, so callers can keep or change it without touching the
        /// cache. With no meta manager or asset list it returns an empty array and caches nothing.
        /// </summary>
        internal static int[] SkeletonIndices()
        {
            List<CosmeticAsset> assets = MetaManager.instance != null ? MetaManager.instance.cosmeticAssets : null;
            if (assets == null)
                return Array.Empty<int>();
            // An empty cache counts as unbuilt, so if no asset matched, the scan repeats on every
            // call.
            if (_skeleton == null || _skeleton.Count == 0)
            {
                _skeleton = new List<int>();
                for (int i = 0; i < assets.Count; i++)
                    if (IsSkeleton(assets[i]))
                        _skeleton.Add(i);
                Hunted.Logger.LogInfo("Skeleton cosmetics for the killer: " + string.Join(", ", _skeleton.Select(i => assets[i].name)));
            }
            return _skeleton.ToArray();
        }

        // The Everseer's outfit by cosmetic name; each matches after trimming stray whitespace.
        private static readonly string[] EverseerOutfit = new[]
        {
            "Cosmetic - Face Top - Mask",
            "Cosmetic - Hat - Branch Antlers",
            "Cosmetic - Head Bottom - Beard",
            "Cosmetic - Body Top - Wizard Shirt",
            "Cosmetic - Body Bottom - Wizard Bottom",
            "Cosmetic - Arm Left - Wizard Sleeve",
            "Cosmetic - Arm Right - Wizard Sleeve",
            "Cosmetic - Grabber Mesh - Petals",
        };

        /// <summary>
        /// Looks up each outfit name once, taking the first asset that matches. A missing name is
        /// logged and skipped, so the result can be shorter than the outfit. An empty result is
        /// rebuilt on the next call, as with the skeleton list.
        /// </summary>
        internal static int[] EverseerIndices()
        {
            List<CosmeticAsset> assets = MetaManager.instance != null ? MetaManager.instance.cosmeticAssets : null;
            if (assets == null)
                return Array.Empty<int>();
            if (_everseer == null || _everseer.Count == 0)
            {
                _everseer = new List<int>();
                foreach (string name in EverseerOutfit)
                {
                    // Only the asset's name is trimmed; the outfit names are compared as written,
                    // ignoring case.
                    int index = assets.FindIndex(a => a != null && string.Equals(a.name.Trim(), name, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                        _everseer.Add(index);
                    else
                        Hunted.Logger.LogWarning("The Everseer's cosmetic \"" + name + "\" is not in the game.");
                }
                Hunted.Logger.LogInfo("Everseer cosmetics: " + string.Join(", ", _everseer.Select(i => assets[i].name)));
            }
            return _everseer.ToArray();
        }

        /// <summary>
        /// Any kind other than Everseer falls back to the skeleton set.
        /// </summary>
        internal static int[] OutfitIndices()
        {
            return KillerKinds.Current == KillerKind.Everseer ? EverseerIndices() : SkeletonIndices();
        }

        /// <summary>
        /// Checks an equipped asset against the current kind's outfit by name rather than by index;
        /// a null asset is never in it.
        /// </summary>
        private static bool InOutfit(CosmeticAsset asset)
        {
            if (asset == null)
                return false;
            return KillerKinds.Current == KillerKind.Everseer
                ? EverseerOutfit.Any(n => string.Equals(asset.name.Trim(), n, StringComparison.OrdinalIgnoreCase))
                : IsSkeleton(asset);
        }

        // Whether these cosmetics are the killer's: his avatar, his death head, or his own avatar in the Escape menu.
        internal static bool BelongsToKiller(PlayerCosmetics cosmetics)
        {
            // Outside the mode, or before a killer is chosen, no cosmetics belong to the killer.
            if (!KillerRole.ModeActive || KillerRole.KillerSteamId == null)
                return false;
            // Menu avatars are judged by the menu that holds them and by whether the local player
            // is the killer.
            if (cosmetics.playerAvatarVisuals != null && cosmetics.playerAvatarVisuals.isMenuAvatar)
                return IsKillersEscAvatar(cosmetics.playerAvatarVisuals);
            // A world avatar is resolved through its visuals, otherwise through the death head.
            // With neither, the cosmetics are not the killer's.
            PlayerAvatar avatar = cosmetics.playerAvatarVisuals != null && !cosmetics.playerAvatarVisuals.isMenuAvatar
                ? cosmetics.playerAvatarVisuals.playerAvatar
                : cosmetics.deathHead != null ? cosmetics.deathHead.playerAvatar : null;
            return avatar != null && KillerRole.IsKiller(avatar);
        }

        // His own avatar on the Escape menu page, not the world, icon or expression avatars.
        private static bool IsKillersEscAvatar(PlayerAvatarVisuals visuals)
        {
            // Rejects a missing menu, any menu avatar flagged as world, icon-maker or expression,
            // and any whose parent page lacks the Escape page component.
            PlayerAvatarMenu menu = visuals.playerAvatarMenu;
            if (menu == null || menu.worldAvatar || menu.iconMakerAvatar || menu.expressionAvatar || menu.parentPage == null
                || menu.parentPage.GetComponent<MenuPageEsc>() == null)
                return false;
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            return local != null && KillerRole.IsKiller(local);
        }

        // Glowing eyes in the killer's colour.
        internal static void KillerEyes(PlayerAvatarVisuals visuals)
        {
            // Tints eyes and pupils in the kind's colour at the configured glow but adds no
            // lights; the colour postfixes call it for menu avatars.
            PlayerEyes eyes = visuals.playerEyes;
            if (eyes == null)
                return;
            foreach (Transform root in new[] { eyes.eyeLeft, eyes.eyeRight, eyes.pupilLeft, eyes.pupilRight })
                if (root != null)
                    foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                        Tint(renderer, KillerKinds.Colour, Tuning.Killer.EyeGlow);
        }

        /// <summary>
        /// The property ID is resolved once, so Tint's emission checks avoid the string lookup.
        /// </summary>
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        // The red the killer's cosmetics are painted.
        private static readonly Color CosmeticRed = new Color(0.85f, 0f, 0f, 1f);

        // The Everseer's palette: a violet body and pale mauve cloth.
        private static readonly Color EverseerBody = new Color(0.42f, 0.10f, 0.72f, 1f);
        private static readonly Color EverseerCloth = new Color(0.78f, 0.62f, 1f, 1f);

        // Re-applies the saved cosmetics (swapped for the outfit by the prefix) while the killer is not
        // wearing it, a few tries per avatar.
        private static void EnsureOutfit(PlayerAvatar killer)
        {
            // Waits while the cosmetics are still on their first setup and until the level has
            // finished generating.
            PlayerCosmetics cosmetics = killer.playerCosmetics;
            if (cosmetics == null || cosmetics.firstSetup || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
                return;

            // A new avatar gets its tries afresh.
            if (_cosmeticsFor != killer)
            {
                _cosmeticsFor = killer;
                _cosmeticAttempts = 0;
            }

            // Stops once any equipped cosmetic is part of the outfit, or after 6 tries. At Tick's
            // half-second pace that is about three seconds of retries per avatar.
            if (cosmetics.cosmeticEquipped.Any(c => c != null && InOutfit(c.cosmeticAsset)) || _cosmeticAttempts >= 6)
                return;

            // The count rises before the call, so a setup that fails still uses up a try.
            _cosmeticAttempts++;
            // Sends the raw saved cosmetics; the prefix on SetupCosmeticsLogic replaces them with
            // the outfit indices when they belong to the killer.
            cosmetics.SetupCosmeticsLogic(cosmetics.cosmeticEquippedRaw.ToArray(), false);
        }

        internal static void Tick(float dt)
        {
            // Example: with dt 0.016 and the timer at 0.5, the body runs again on the 32nd call,
            // when the timer first drops to zero or below.
            _timer -= dt;
            if (_timer > 0f)
                return;
            // The interval restarts at 0.5 rather than carrying over the overshoot.
            _timer = 0.5f;

            PlayerAvatar killer = null;
            if (KillerRole.ModeActive && KillerRole.KillerSteamId != null)
                killer = SemiFunc.PlayerGetList().FirstOrDefault(p => p != null && KillerRole.IsKiller(p));
            if (killer == null || killer.playerAvatarVisuals == null)
                return;

            // The order is re-apply, repaint, then eyes; ColourOutfit skips the eye materials, and
            // GlowEyes paints them afterwards.
            EnsureOutfit(killer);
            if (killer.playerCosmetics != null)
                ColourOutfit(killer.playerCosmetics);
            GlowEyes(killer);
        }

        // Repaints each of the killer's materials, leaving the eyes to the glow:
        //   body - white, or violet for the Everseer
        //   cosmetics - red, or pale mauve cloth for the Everseer
        //   mask overlays - painted, but keep their texture
        internal static void ColourOutfit(PlayerCosmetics cosmetics)
        {
            // Each material's paint comes from the kind and from whether the part is a garment,
            // meaning a cosmetic that is not an overlay. Example: an Everseer wizard shirt gets
            // pale mauve, a skeleton bone gets red, and a bare body part gets white, or violet for
            // the Everseer.
            bool everseer = KillerKinds.Current == KillerKind.Everseer;

            PlayerEyes eyesComponent = cosmetics.playerAvatarVisuals != null ? cosmetics.playerAvatarVisuals.playerEyes : null;
            // Eye and pupil roots whose child materials are left out; with no eyes component,
            // nothing is left out.
            Transform[] eyes = eyesComponent == null
                ? Array.Empty<Transform>()
                : new[] { eyesComponent.eyeLeft, eyesComponent.eyeRight, eyesComponent.pupilLeft, eyesComponent.pupilRight };

            foreach (PlayerMaterial part in cosmetics.playerMaterials)
            {
                Material material = part != null ? part.material : null;
                if (material == null || eyes.Any(e => e != null && part.transform.IsChildOf(e)))
                    continue; // the eyes keep their glow

                // Only the old albedo's alpha is kept, so the paint never changes transparency;
                // the colour defaults to white when the shader has no albedo.
                Color original = material.HasProperty("_AlbedoColor") ? material.GetColor("_AlbedoColor") : Color.white;
                bool mask = part.cosmetic != null && IsOverlay(part.cosmetic.cosmeticAsset); // sits over a mask, keeps its texture
                bool garment = part.cosmetic != null && !mask;                              // every other cosmetic is cloth
                Color paint = everseer ? (garment ? EverseerCloth : EverseerBody) : (garment ? CosmeticRed : Color.white);
                SetColor(material, "_AlbedoColor", new Color(paint.r, paint.g, paint.b, original.a));
                // The texture becomes plain white so the flat paint shows, except on overlays and
                // Everseer garments, which keep their texture under the tint.
                if (!mask && !(everseer && garment))
                    SetTexture(material, "_AlbedoTexture", Texture2D.whiteTexture);
                // Parts with a non-zero tint type lose their emission and show only the paint.
                if (part.tintType != 0)
                    SetColor(material, "_EmissionColor", Color.black);
                // The fresnel rim takes the paint colour, alpha included.
                if (part.tintFresnel)
                    SetColor(material, "_FresnelColor", paint);
            }
        }

        /// <summary>
        /// Works like KillerEyes, but also gives each eye of a killer who is not the local player a
        /// named point light, created once. The local killer gets no lights.
        /// </summary>
        private static void GlowEyes(PlayerAvatar killer)
        {
            PlayerEyes eyes = killer.playerAvatarVisuals.playerEyes;
            if (eyes == null)
                return;

            float glow = Tuning.Killer.EyeGlow;
            foreach (Transform root in new[] { eyes.eyeLeft, eyes.eyeRight })
            {
                if (root == null)
                    continue;
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                    Tint(renderer, KillerKinds.Colour, glow);

                // And a light in each eye, for the other players to see.
                if (!killer.isLocal && root.Find("Hunted Eye Light") == null)
                {
                    // The name is what the Find check looks for, so each eye gets a single light
                    // however often Tick runs.
                    GameObject lamp = new GameObject("Hunted Eye Light");
                    lamp.transform.SetParent(root, false);
                    Light light = lamp.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = KillerKinds.Colour;
                    light.range = Tuning.Killer.EyeLightRange;
                    light.intensity = Tuning.Killer.EyeLightIntensity;
                    light.shadows = LightShadows.None;
                }
            }
            foreach (Transform root in new[] { eyes.pupilLeft, eyes.pupilRight })
                if (root != null)
                    foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                        Tint(renderer, KillerKinds.Colour, glow);

            // Logs the left eye's renderers with their shader names, once per killer avatar.
            if (_logged != killer)
            {
                _logged = killer;
                IEnumerable<string> names = (eyes.eyeLeft != null ? eyes.eyeLeft.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>())
                    .Select(r => r.name + " [" + string.Join("/", r.sharedMaterials.Where(m => m != null).Select(m => m.shader.name)) + "]");
                Hunted.Logger.LogDebug("Killer eyes: " + string.Join(", ", names));
            }
        }

        // Paints a renderer flat in the colour, glowing when emission is above zero. Properties that don't exist are skipped.
        private static void Tint(Renderer renderer, Color color, float emission)
        {
            if (renderer is ParticleSystemRenderer) // particles keep their own look
                return;

            // With emission above zero, the base colour goes black and the colour shows only as
            // emission scaled by it. At zero or below, the base takes the colour and emission is
            // black. Example: emission 2 on red (1, 0, 0, 1) emits (2, 0, 0, 2).
            bool glow = emission > 0f;
            // renderer.materials gives this renderer its own material instances, so other
            // renderers that share the material are not repainted.
            foreach (Material material in renderer.materials)
            {
                if (material == null)
                    continue;
                SetColor(material, "_AlbedoColor", glow ? Color.black : color);
                SetColor(material, "_BaseColor", glow ? Color.black : color);
                SetColor(material, "_Color", glow ? Color.black : color);
                SetTexture(material, "_AlbedoTexture", Texture2D.whiteTexture);
                SetTexture(material, "_MainTex", Texture2D.whiteTexture);
                SetTexture(material, "_BaseMap", Texture2D.whiteTexture);
                SetTexture(material, "_EmissionTexture", Texture2D.whiteTexture);
                SetTexture(material, "_EmissionMap", Texture2D.whiteTexture);
                // Zeroes rim, metal, gloss, normal detail and overlay so the surface reads as a
                // flat colour.
                foreach (string name in new[] { "_FresnelAmount", "_FresnelEmission", "_Metallic", "_Smoothness", "_NormalStrength", "_ColorOverlayAmount" })
                    if (material.HasProperty(name))
                        material.SetFloat(name, 0f);
                if (material.HasProperty(EmissionColor))
                {
                    // The keyword switches on emission in shaders that gate it on _EMISSION.
                    material.EnableKeyword("_EMISSION");
                    material.SetColor(EmissionColor, glow ? color * emission : Color.black);
                }
            }
        }

        /// <summary>
        /// Does nothing when the shader lacks the property, so the same paint calls work across
        /// different shaders.
        /// </summary>
        private static void SetColor(Material material, string name, Color color)
        {
            if (material.HasProperty(name))
                material.SetColor(name, color);
        }

        private static void SetTexture(Material material, string name, Texture texture)
        {
            if (material.HasProperty(name))
                material.SetTexture(name, texture);
        }
    }

    /// <summary>
    /// Both colour postfixes run the same repaint. They also tint the eyes of menu avatars, which
    /// Tick does not reach because it only looks at the players in the world.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class KillerLookPatches
    {
        /// <summary>
        /// Replaces the index array by reference before the original runs, so the game builds the
        /// outfit instead of the requested cosmetics for anything judged the killer's.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(PlayerCosmetics), "SetupCosmeticsLogic"), HarmonyLib.HarmonyPrefix]
        private static void SetupCosmetics_Prefix(PlayerCosmetics __instance, ref int[] _cosmeticEquipped)
        {
            if (KillerLook.BelongsToKiller(__instance))
                _cosmeticEquipped = KillerLook.OutfitIndices();
        }

        /// <summary>
        /// Runs after the game applies colours, so the outfit paint lands on top of them.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(PlayerCosmetics), "SetupColorsLogic"), HarmonyLib.HarmonyPostfix]
        private static void SetupColors_Postfix(PlayerCosmetics __instance)
        {
            if (KillerLook.BelongsToKiller(__instance))
            {
                KillerLook.ColourOutfit(__instance);
                if (__instance.playerAvatarVisuals != null && __instance.playerAvatarVisuals.isMenuAvatar)
                    KillerLook.KillerEyes(__instance.playerAvatarVisuals);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(PlayerCosmetics), "SetupColorsAllLogic"), HarmonyLib.HarmonyPostfix]
        private static void SetupColorsAll_Postfix(PlayerCosmetics __instance)
        {
            if (KillerLook.BelongsToKiller(__instance))
            {
                KillerLook.ColourOutfit(__instance);
                if (__instance.playerAvatarVisuals != null && __instance.playerAvatarVisuals.isMenuAvatar)
                    KillerLook.KillerEyes(__instance.playerAvatarVisuals);
            }
        }
    }
}
