/*
 * Keeps the killer apart from enemies and marks the killer's avatar as one. KillerEnemyContacts
 * makes the physics engine ignore contacts between the killer's colliders and enemy colliders.
 * KillerHud hides the local killer's health and energy bars. KillerLook gives the killer skeleton
 * cosmetics, a white and red outfit and red glowing eyes. KillerLookPatches hooks the game's
 * cosmetic and colour setup so the same look comes back whenever the game rebuilds it. The Tick
 * methods are meant to be called every frame with the frame time, and each one throttles itself
 * with its own timer.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hunted {
    /// <summary>
    /// Once a second, collisions between the killer's colliders (their avatar, the local
    /// controller and the weapon) and every enemy's colliders are ignored. Each collider
    /// is only handled once.
    /// </summary>
    internal static class KillerEnemyContacts {
        /// <summary>
        /// Instance ids of colliders already paired up, one set per side; HashSet.Add returning
        /// true is how a collider is recognised as new.
        /// </summary>
        private static readonly HashSet<int> KillerIgnored = new();
        private static readonly HashSet<int> EnemyIgnored = new();
        private static float _timer;

        internal static void Reset() {
            KillerIgnored.Clear();
            EnemyIgnored.Clear();
            _timer = 0f;
        }

        internal static void Tick(float dt) {
            if (!KillerRole.ModeActive || KillerRole.KillerSteamId == null) return;
            // After Reset the timer is zero, so the first tick runs a pass at once and later
            // passes come one second apart; a long frame still yields only one pass.
            _timer -= dt;
            if (_timer > 0f) return;
            _timer = 1f;

            var killerColliders = new List<Collider>();
            var killer = SemiFunc.PlayerGetList().FirstOrDefault(KillerRole.IsKiller);
            if (killer != null) killerColliders.AddRange(killer.GetComponentsInChildren<Collider>(true));
            if (KillerRole.LocalIsKiller && PlayerController.instance != null)
                killerColliders.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
            if (KillerWeapon.Weapon != null)
                killerColliders.AddRange(KillerWeapon.Weapon.GetComponentsInChildren<Collider>(true));
            // Distinct comes before the ids are recorded, so a collider found by two of the
            // lookups above (for example the avatar and the local controller) is counted once.
            killerColliders = killerColliders.Where(c => c != null).Distinct().ToList();

            var enemyColliders = Object.FindObjectsByType<EnemyParent>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .SelectMany(e => e.GetComponentsInChildren<Collider>(true)).Where(c => c != null).ToList();

            // ToList forces the Where, and with it the side-effecting Add, to run exactly once;
            // enumerating the lazy query a second time would find every id already present and
            // give an empty list.
            var freshKiller = killerColliders.Where(c => KillerIgnored.Add(c.GetInstanceID())).ToList();
            var freshEnemies = enemyColliders.Where(c => EnemyIgnored.Add(c.GetInstanceID())).ToList();
            if (freshKiller.Count == 0 && freshEnemies.Count == 0) return;

            // New killer colliders are paired with every enemy collider, new ones included; the
            // second loop then pairs new enemy colliders only with killer colliders already known,
            // so no pair is done twice. With 2 known and 1 new killer collider and 3 known and 2
            // new enemy colliders, that is 1×5 plus 2×2 = 9 calls.
            foreach (var collider in freshKiller) foreach (var enemy in enemyColliders) Ignore(collider, enemy);
            foreach (var collider in freshEnemies)
                foreach (var other in killerColliders.Except(freshKiller)) Ignore(other, collider);
        }

        private static void Ignore(Collider a, Collider b) {
            if (a != null && b != null && a != b) Physics.IgnoreCollision(a, b, true);
        }
    }

    /// <summary>
    /// Hides the health and energy HUDs while the local player is the killer and shows them
    /// again afterwards. While hidden, this is re-applied on every tick.
    /// </summary>
    internal static class KillerHud {
        private static bool _hidden;

        internal static void Tick() {
            bool hide = KillerRole.ModeActive && KillerRole.LocalIsKiller;
            // Showing is done once, on the tick where hiding stops; hiding is re-applied on every
            // tick, so a HUD the game turns back on is switched off again.
            if (hide == _hidden && !hide) return;
            Set(HealthUI.instance, !hide);
            Set(EnergyUI.instance, !hide);
            _hidden = hide;
        }

        private static void Set(Component ui, bool visible) {
            // Only the active flag is changed, and only when it differs from the wanted state.
            if (ui != null && ui.gameObject.activeSelf != visible) ui.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// The killer's skeleton colors: red and bone-white cosmetics pushed over every outfit
    /// option (the cosmetics are what show through helmets and masks), glowing red eyes, and
    /// a red point light at the face for everyone else to see.
    /// </summary>
    internal static class KillerLook {
        /// <summary>
        /// Cache of skeleton indices into the cosmetic catalogue; Reset leaves it alone, so it
        /// survives between rounds.
        /// </summary>
        private static List<int>? _skeleton;
        private static float _timer;
        private static PlayerAvatar? _logged;
        private static int _cosmeticAttempts;
        private static PlayerAvatar? _cosmeticsFor;

        internal static void Reset() {
            _timer = 0f;
            _logged = null;
            _cosmeticAttempts = 0;
            _cosmeticsFor = null;
        }

        /// <summary>
        /// Identifies the skeleton cosmetics by name, not by index.
        /// </summary>
        private static bool IsSkeleton(CosmeticAsset asset) =>
            asset != null && (asset.name.IndexOf("skeleton", System.StringComparison.OrdinalIgnoreCase) >= 0
                              || asset.name.IndexOf("skull belt", System.StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Every asset that reads as a skeleton (named 'skeleton *' or 'skull belt'). Empty if the catalogue is not up yet.</summary>
        internal static int[] SkeletonIndices() {
            var assets = MetaManager.instance != null ? MetaManager.instance.cosmeticAssets : null;
            if (assets == null) return System.Array.Empty<int>();
            // An empty list counts as not built, so if no asset matches, the catalogue is scanned
            // and logged again on every call.
            if (_skeleton == null || _skeleton.Count == 0) {
                _skeleton = new List<int>();
                for (int i = 0; i < assets.Count; i++) if (IsSkeleton(assets[i])) _skeleton.Add(i);
                Hunted.Logger.LogInfo("Skeleton cosmetics for the killer: " +
                                      string.Join(", ", _skeleton.Select(i => assets[i].name)));
            }
            // A new array each call, so callers cannot change the cache.
            return _skeleton.ToArray();
        }

        internal static bool BelongsToKiller(PlayerCosmetics cosmetics) {
            if (!KillerRole.ModeActive || KillerRole.KillerSteamId == null) return false;
            // A non-menu avatar's visuals decide the owner; failing that, a death head's avatar
            // does, so the killer's dropped head gets the same look.
            var avatar = cosmetics.playerAvatarVisuals != null && !cosmetics.playerAvatarVisuals.isMenuAvatar
                ? cosmetics.playerAvatarVisuals.playerAvatar
                : cosmetics.deathHead != null ? cosmetics.deathHead.playerAvatar : null;
            return avatar != null && KillerRole.IsKiller(avatar);
        }

        internal static void Tick(float dt) {
            _timer -= dt;
            if (_timer > 0f) return;
            // Half-second period; after Reset the first tick runs immediately.
            _timer = 0.5f;

            PlayerAvatar? killer = null;
            if (KillerRole.ModeActive && KillerRole.KillerSteamId != null)
                killer = SemiFunc.PlayerGetList().FirstOrDefault(p => p != null && KillerRole.IsKiller(p));
            if (killer == null || killer.playerAvatarVisuals == null) return;

            EnsureSkeleton(killer);
            if (killer.playerCosmetics != null) WhitenOutfit(killer.playerCosmetics);
            GlowEyes(killer);
        }

        // The emission property id is resolved once rather than inside the per-material loop.
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        private static readonly Color CosmeticRed = new(0.85f, 0.03f, 0.03f);

        private static void EnsureSkeleton(PlayerAvatar killer) {
            var cosmetics = killer.playerCosmetics;
            // Waits until the game has finished its first cosmetic setup and the level is
            // generated before forcing a new one.
            if (cosmetics == null || cosmetics.firstSetup || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
                return;
            // The attempt count belongs to one avatar and restarts when the killer changes.
            if (_cosmeticsFor != killer) { _cosmeticsFor = killer; _cosmeticAttempts = 0; }
            // Re-running setup sends the game's own equipped list through SetupCosmeticsLogic,
            // where the prefix below swaps in the skeleton set. Up to 6 tries, half a second
            // apart, are made; once a skeleton asset is equipped no more are needed.
            if (cosmetics.cosmeticEquipped.Any(c => c != null && IsSkeleton(c.cosmeticAsset))
                || _cosmeticAttempts >= 6) return;
            _cosmeticAttempts++;
            cosmetics.SetupCosmeticsLogic(cosmetics.cosmeticEquippedRaw.ToArray(), false);
        }

        private static void GlowEyes(PlayerAvatar killer) {
            var eyes = killer.playerAvatarVisuals.playerEyes;
            if (eyes == null) return;
            // With a positive value Tint blacks out the base colour and lets the emission carry
            // the red; otherwise the base colour is red and emission is off.
            float emission = Tuning.Killer.EyeGlow;
            foreach (var eye in new[] { eyes.eyeLeft, eyes.eyeRight }) {
                if (eye == null) continue;
                foreach (var renderer in eye.GetComponentsInChildren<Renderer>(true))
                    Tint(renderer, new Color(1f, 0f, 0f), emission);
                // Other players cannot see a glowing eye against the scene light.
                if (!killer.isLocal && eye.Find("Hunted Eye Light") == null) {
                    var lightObject = new GameObject("Hunted Eye Light");
                    lightObject.transform.SetParent(eye, false);
                    var light = lightObject.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(1f, 0.05f, 0.05f);
                    light.range = Tuning.Killer.EyeLightRange;
                    light.intensity = Tuning.Killer.EyeLightIntensity;
                    light.shadows = LightShadows.None;
                }
            }
            // The pupil is the black disc over the iris; left unlit it is what draws the face.
            foreach (var pupil in new[] { eyes.pupilLeft, eyes.pupilRight }) {
                if (pupil == null) continue;
                foreach (var renderer in pupil.GetComponentsInChildren<Renderer>(true))
                    Tint(renderer, new Color(1f, 0f, 0f), emission);
            }
            // The shader list of the eye renderers is logged once per killer avatar, not on every
            // tick.
            if (_logged != killer) {
                _logged = killer;
                var description = (eyes.eyeLeft != null ? eyes.eyeLeft.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
                    .Select(r => r.name + " [" + string.Join("/", r.sharedMaterials
                        .Where(m => m != null).Select(m => m.shader.name)) + "]");
                Hunted.Logger.LogDebug("Killer eyes: " + string.Join(", ", description));
            }
        }

        private static void Tint(Renderer renderer, Color color, float emission) {
            // Particle renderers are left out of the recolour.
            if (renderer is ParticleSystemRenderer) return;
            bool blackout = emission > 0f;
            // Every property is written only if the shader has it, so one routine serves materials
            // from different shaders.
            foreach (var material in renderer.materials) {
                if (material == null) continue;
                SetColor(material, "_AlbedoColor", blackout ? Color.black : color);
                SetColor(material, "_BaseColor", blackout ? Color.black : color);
                SetColor(material, "_Color", blackout ? Color.black : color);
                SetTexture(material, "_AlbedoTexture", Texture2D.whiteTexture);
                SetTexture(material, "_MainTex", Texture2D.whiteTexture);
                SetTexture(material, "_BaseMap", Texture2D.whiteTexture);
                SetTexture(material, "_EmissionTexture", Texture2D.whiteTexture);
                SetTexture(material, "_EmissionMap", Texture2D.whiteTexture);
                foreach (var amount in new[] { "_FresnelAmount", "_FresnelEmission", "_Metallic",
                                               "_Smoothness", "_NormalStrength", "_ColorOverlayAmount" })
                    if (material.HasProperty(amount)) material.SetFloat(amount, 0f);
                // Blackout: emission = colour × strength with a black base. Otherwise the emission
                // is set to black and the base colour shows.
                if (material.HasProperty(EmissionColor)) {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor(EmissionColor, blackout ? color * emission : Color.black);
                }
            }
        }

        private static void SetColor(Material material, string name, Color color) {
            if (material.HasProperty(name)) material.SetColor(name, color);
        }

        private static void SetTexture(Material material, string name, Texture texture) {
            if (material.HasProperty(name)) material.SetTexture(name, texture);
        }

        /// <summary>Paints cosmetic materials red and all other outfit materials white over a plain white texture; the eyes are left alone.</summary>
        internal static void WhitenOutfit(PlayerCosmetics cosmetics) {
            // Eye and pupil parts are skipped so the outfit pass does not overwrite what GlowEyes
            // painted.
            var eyes = cosmetics.playerAvatarVisuals != null ? cosmetics.playerAvatarVisuals.playerEyes : null;
            var excluded = eyes == null
                ? new Transform[0]
                : new[] { eyes.eyeLeft, eyes.eyeRight, eyes.pupilLeft, eyes.pupilRight };
            foreach (var part in cosmetics.playerMaterials) {
                var material = part != null ? part.material : null;
                if (material == null || excluded.Any(e => e != null && part.transform.IsChildOf(e))) continue;
                // The original alpha is kept so transparency in the outfit stays as it was.
                var original = material.HasProperty("_AlbedoColor") ? material.GetColor("_AlbedoColor") : Color.white;
                var paint = part.cosmetic != null ? CosmeticRed : Color.white;
                SetColor(material, "_AlbedoColor", new Color(paint.r, paint.g, paint.b, original.a));
                SetTexture(material, "_AlbedoTexture", Texture2D.whiteTexture);
                // Parts the game tints through emission get their emission cleared, so the
                // player's chosen colour does not glow through the white or red.
                if (part.tintType != PlayerMaterial.TintType.None)
                    SetColor(material, "_EmissionColor", Color.black);
                if (part.tintFresnel) SetColor(material, "_FresnelColor", paint);
            }
        }
    }

    /// <summary>
    /// Reapplies the killer's look whenever the game sets up cosmetics or colours, so the game's
    /// own setup does not undo it until the next KillerLook tick.
    /// </summary>
    [HarmonyPatch]
    internal static class KillerLookPatches {
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerCosmetics), nameof(PlayerCosmetics.SetupCosmeticsLogic))]
        private static void SetupCosmetics_Prefix(PlayerCosmetics __instance, ref int[] _cosmeticEquipped) {
            // The equipped list passed in is replaced for the killer only; if the catalogue is not
            // loaded yet, it is replaced with an empty array.
            if (KillerLook.BelongsToKiller(__instance)) _cosmeticEquipped = KillerLook.SkeletonIndices();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerCosmetics), nameof(PlayerCosmetics.SetupColorsLogic))]
        private static void SetupColors_Postfix(PlayerCosmetics __instance) {
            // Runs after the game's own colour pass, so the white and red paint lands on top of
            // it.
            if (KillerLook.BelongsToKiller(__instance)) KillerLook.WhitenOutfit(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerCosmetics), nameof(PlayerCosmetics.SetupColorsAllLogic))]
        private static void SetupColorsAll_Postfix(PlayerCosmetics __instance) {
            if (KillerLook.BelongsToKiller(__instance)) KillerLook.WhitenOutfit(__instance);
        }
    }
}
