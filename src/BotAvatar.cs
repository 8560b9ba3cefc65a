using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace Hunted;

/// <summary>
/// A survivor with nobody behind it.
///
/// Bots are real PlayerAvatars spawned as room objects. Their PhotonViews are kept remote,
/// the host drives position, rotation and state into the avatar's network fields, and
/// sends them to the other clients, which apply them the same way.
/// </summary>
internal static class BotAvatar
{
    /// <summary>
    /// Always the first instantiation item. ViewAssigned and Wake also expect the slot and the
    /// packed colour after it, so the data has at least three items.
    /// </summary>
    internal const string Marker = "Hunted.BotAvatar";
    /// <summary>
    /// A custom Photon event code, inside the 0–199 range Photon leaves to user events.
    /// </summary>
    private const byte StateEvent = 82;
    /// <summary>
    /// Send writes each bot as slot, position, rotation, flags and velocity, and OnEvent reads them
    /// back with the same stride and order.
    /// </summary>
    private const int FieldsPerBot = 5;
    /// <summary>
    /// At 0.05 s, state goes out at most 20 times a second.
    /// </summary>
    private const float SendInterval = 0.05f;

    /// <summary>the PhotonViews of bot avatars</summary>
    private static readonly System.Collections.Generic.HashSet<Photon.Pun.PhotonView> Views = new();

    private static readonly System.Collections.Generic.Dictionary<int, Entry> Entries = new();
    /// <summary>
    /// IsMine has no public setter, so a delegate to it is built once and used to force bot views
    /// remote.
    /// </summary>
    internal static readonly Action<PhotonView, bool> SetIsMine =
        AccessTools.MethodDelegate<Action<PhotonView, bool>>(
            AccessTools.PropertySetter(typeof(PhotonView), nameof(PhotonView.IsMine)), null, true);

    private sealed class Entry
    {
        internal PlayerAvatar Avatar;
        internal int Slot;
        internal Color Colour;
        internal bool BodyTinted;
        internal bool HeadTinted;
        internal bool HealthSet;
        internal bool Checked;
        internal bool WasTumbling;
        internal float GetUpAt;
        internal float Regen;
        internal bool Armed = true;
        internal Bot Mind;
        internal float BoostUntil;
        internal bool Boosted;
    }

    /// <summary>
    /// The instance id of the generator the bots were last spawned for. Reset sets it to 0 so the
    /// next generation spawns again.
    /// </summary>
    private static int _spawnedFor;
    private static float _sendAt;

    internal static bool InHostHurt;
    internal static PlayerAvatar HurtTarget;

    internal static bool Is(PlayerAvatar avatar) =>
        Views.Count > 0 && avatar != null && Views.Contains(avatar.photonView);

    private static bool IsHost => SemiFunc.IsMasterClient();

    /// <summary>
    /// Each call adds another handler, so this belongs in one-time setup.
    /// </summary>
    internal static void Init() =>
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

    internal static void Reset()
    {
        _spawnedFor = 0;
        Entries.Clear();
        // Views of objects Unity has destroyed compare equal to null and are dropped. Views that
        // still exist stay registered.
        Views.RemoveWhere(v => v == null);
    }

    /// <summary>
    /// Host: spawn the night's bots once a playable level is generated, as room objects.
    /// </summary>
    internal static void HostSpawnAll(LevelGenerator generator)
    {
        if (!PhotonNetwork.IsMasterClient || !KillerRole.InPlayableLevel)
            return;
        // Repeated calls for the same generator spawn no further bots.
        if (_spawnedFor == generator.GetInstanceID())
            return;
        _spawnedFor = generator.GetInstanceID();

        var count = BotRoster.Count;
        var prefab = NetworkManager.instance != null ? NetworkManager.instance.playerAvatarPrefab : null;
        if (count <= 0 || prefab == null)
            return;

        for (var i = 0; i < count; i++)
        {
            // Hues are spaced 0.2 per slot with up to 0.12 of jitter, wrapped into [0,1). For
            // example, slot 3 gets 0.6–0.72, and slot 5 wraps back to slot 0's range.
            var colour = Color.HSVToRGB((i * 0.2f + UnityEngine.Random.Range(0f, 0.12f)) % 1f,
                UnityEngine.Random.Range(0.55f, 0.9f), UnityEngine.Random.Range(0.6f, 0.95f));
            // the colour travels packed into one int in the instantiation data
            var packed = (Mathf.RoundToInt(colour.r * 255f) << 16)
                       | (Mathf.RoundToInt(colour.g * 255f) << 8)
                       | Mathf.RoundToInt(colour.b * 255f);
            // As room objects they belong to the room rather than the host. Wake reads the data in
            // this order: marker, slot, packed colour.
            PhotonNetwork.InstantiateRoomObject(prefab.name, Vector3.zero, Quaternion.identity, 0,
                new object[] { Marker, i, packed });
        }

        Hunted.Logger.LogInfo($"Spawned {count} bot avatar(s).");
    }

    /// <summary>
    /// An id of 0 means the view is being released; otherwise a view carrying the bot
    /// marker in its instantiation data is registered as a bot.
    /// </summary>
    internal static void ViewAssigned(PhotonView view, int id)
    {
        if (id == 0)
        {
            Views.Remove(view);
            return;
        }

        var data = view.InstantiationData;
        if (data == null || data.Length < 3 || data[0] as string != Marker)
            return;

        Views.Add(view);
        // On the master a room object's view reports IsMine, so it is turned remote as soon as it
        // is registered.
        KeepRemote(view);
    }

    /// <summary>
    /// A bot's view never counts as the local player's own.
    /// </summary>
    internal static void KeepRemote(PhotonView view)
    {
        if (Views.Count == 0 || !view.IsMine)
            return;
        // Only registered bot views are changed, so a real player's own view keeps IsMine.
        if (Views.Contains(view))
            SetIsMine(view, false);
    }

    /// <returns>false when this was a bot and spawning is done</returns>
    internal static bool Wake(PlayerAvatar avatar)
    {
        var view = avatar.GetComponent<PhotonView>();
        if (view == null || !Views.Contains(view))
            return true;

        var data = view.InstantiationData;
        if (data == null || data.Length < 3 ||
            data[1] is not int slot || data[2] is not int packed)
            return true;

        avatar.rb = avatar.GetComponent<Rigidbody>();
        avatar.photonView = view;
        avatar.playerCollider = avatar.GetComponentInChildren<Collider>();
        avatar.isDisabled = false;
        avatar.transform.position = Vector3.forward * 2f;
        avatar.playerAvatarCollision = avatar.GetComponent<PlayerAvatarCollision>();
        // Bots join the GameDirector roster, which is why WithoutBots and RealPlayerOf filter them
        // back out.
        GameDirector.instance.PlayerList.Add(avatar);
        // Slot 0 becomes "Bot 1".
        avatar.steamID = $"Hunted.Bot.{slot + 1}";
        avatar.playerName = $"Bot {slot + 1}";

        avatar.levelAnimationCompleted = true;
        avatar.outroDone = true;
        if (avatar.playerAvatarCollision != null)
            avatar.playerAvatarCollision.Scale = Vector3.one;
        if (avatar.PlayerVisionTarget != null)
        {
            avatar.PlayerVisionTarget.TargetPosition = 1.5f;
            avatar.PlayerVisionTarget.TargetRotation = Quaternion.identity;
        }

        // Entries are keyed by slot, so a second avatar with the same slot replaces the first. The
        // colour unpacks HostSpawnAll's int: 0xFF8000 gives (1, 0.502, 0).
        Entries[slot] = new Entry
        {
            Avatar = avatar,
            Slot = slot,
            Colour = new Color(((packed >> 16) & 255) / 255f, ((packed >> 8) & 255) / 255f, (packed & 255) / 255f)
        };
        return false;
    }

    /// <summary>
    /// Once per frame per bot. The body and head cosmetics are children of the avatar and
    /// spawn late, so paint until they each take, and the host steers each brain.
    /// </summary>
    internal static void Tick(float dt)
    {
        if (Entries.Count == 0 || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return;

        foreach (var entry in Entries.Values)
        {
            if (entry.Avatar == null)
                continue;
            // Grab blocking and painting run on every machine. Everything below runs only on the
            // host.
            BlockGrabbing(entry.Avatar);
            Paint(entry);
            if (!IsHost)
                continue;

            // Health comes before the disabled and spawned check, so the starting health is set
            // even before the bot is active.
            CheckOnce(entry);
            HostHealth(entry, dt);

            if (entry.Avatar.isDisabled || !entry.Avatar.spawned)
                continue;

            // The brain is attached once, on the first frame the bot is enabled and spawned.
            entry.Mind ??= Bot.Attach(entry.Avatar, entry.Slot);
            HostBoost(entry);
            HostTumble(entry);
            // The host feeds its own values through the same Apply that clients use for received
            // state, so every machine sets the fields the same way.
            Apply(entry, entry.Avatar.clientPosition, entry.Avatar.clientRotation,
                Flags(entry), entry.Avatar.rbVelocity);
        }

        if (IsHost)
            Send();
    }

    /// <summary>
    /// Keeps the bot's tumble body and health grab from being grabbed.
    /// </summary>
    private static void BlockGrabbing(PlayerAvatar avatar)
    {
        // The timer is refreshed to 1 every frame, so it never runs out while the bot exists.
        if (avatar.tumble != null && avatar.tumble.physGrabObject != null)
            avatar.tumble.physGrabObject.grabDisableTimer = 1f;

        var grab = avatar.healthGrab;
        if (grab == null)
            return;
        if (grab.staticGrabObject != null && grab.staticGrabObject.enabled)
            grab.staticGrabObject.enabled = false;
        if (grab.physCollider != null && grab.physCollider.enabled)
            grab.physCollider.enabled = false;
    }

    /// <summary>Tints the body cosmetics and the death head's cosmetics once each is available</summary>
    private static void Paint(Entry entry)
    {
        var avatar = entry.Avatar;
        if (!entry.BodyTinted && avatar.playerCosmetics != null)
        {
            // The flag is set before tinting, so each part is painted at most once.
            entry.BodyTinted = true;
            Tint(avatar.playerCosmetics, entry.Colour);
        }

        var head = avatar.playerDeathHead;
        // The head's cosmetics are looked up only after the head is set up, and inactive children
        // are included.
        if (!entry.HeadTinted && head != null && head.setup)
        {
            entry.HeadTinted = true;
            var cosmetics = head.GetComponentInChildren<PlayerCosmetics>(true);
            if (cosmetics != null)
                Tint(cosmetics, entry.Colour);
        }
    }

    /// <summary>Colours every tintable material except the health ones and clears the equipped colours</summary>
    private static void Tint(PlayerCosmetics cosmetics, Color colour)
    {
        cosmetics.SetupCosmeticsLogic(Array.Empty<int>(), false);
        foreach (var material in cosmetics.playerMaterials)
        {
            if (material == null || material.material == null || !material.tintable)
                continue;
            // Materials whose name contains "Health" (case-sensitive) keep their own colours.
            if (material.material.name.Contains("Health"))
                continue;
            if (material.material.HasProperty("_AlbedoColor"))
                material.material.SetColor("_AlbedoColor", colour);
            if (material.material.HasProperty("_AlbedoTexture"))
                material.material.SetTexture("_AlbedoTexture", Texture2D.whiteTexture);
            if (material.material.HasProperty("_FresnelColor"))
                material.material.SetColor("_FresnelColor", colour);
        }
        for (var i = 0; i < cosmetics.colorsEquipped.Length; i++)
            cosmetics.colorsEquipped[i] = 0;
    }

    /// <summary>
    /// Logs once whether the bot avatar is treated as remote and leaves the host's own
    /// controller alone.
    /// </summary>
    private static void CheckOnce(Entry entry)
    {
        if (entry.Checked)
            return;
        entry.Checked = true;
        var avatar = entry.Avatar;
        var controller = PlayerController.instance;
        // The bot must not be the local player in any way. Otherwise the check is logged as an
        // error.
        var safe = !avatar.photonView.IsMine && !avatar.isLocal
            && (controller == null || controller.playerAvatarScript != avatar)
            && PlayerAvatar.instance != avatar;
        Hunted.Logger.Log(safe ? BepInEx.Logging.LogLevel.Info : BepInEx.Logging.LogLevel.Error,
            $"{avatar.playerName}: remote={!avatar.photonView.IsMine && !avatar.isLocal}, " +
            $"host's controller untouched={controller == null || controller.playerAvatarScript != avatar}, " +
            $"tumble body={avatar.tumble != null}, head={avatar.playerDeathHead != null}, " +
            $"at {avatar.clientPosition}.");
    }

    /// <summary>
    /// Host only: sets the starting health once, then regenerates whole points over time.
    /// </summary>
    private static void HostHealth(Entry entry, float dt)
    {
        var health = entry.Avatar.playerHealth;
        var (rangeMax, regen) = PlayerHealthRules.Values();
        // The first call only sets full health and does no regeneration.
        if (!entry.HealthSet)
        {
            entry.HealthSet = true;
            SetHealth(health, rangeMax, rangeMax, false);
            return;
        }

        if (regen <= 0f || entry.Avatar.isDisabled || entry.Avatar.deadSet ||
            health.health <= 0 || health.health >= health.maxHealth)
        {
            // The leftover fraction is dropped whenever regeneration pauses, so it does not carry
            // into the next stretch.
            entry.Regen = 0f;
            return;
        }

        // Fractions accumulate across frames. For example, 2 points per second at 60 fps adds
        // about 0.033 per frame, which is one point roughly every 30 frames.
        entry.Regen += regen * dt;
        var whole = Mathf.FloorToInt(entry.Regen);
        if (whole < 1)
            return;
        entry.Regen -= whole;
        SetHealth(health, health.health + whole, health.maxHealth, false);
    }

    /// <summary>
    /// Sends the clamped health to everyone through the health RPC.
    /// </summary>
    private static void SetHealth(PlayerHealth health, int value, int max, bool effect, bool hurtByHeal = false) =>
        health.photonView.RPC("UpdateHealthRPC", RpcTarget.All,
            Mathf.Clamp(value, 0, max), max, effect, hurtByHeal);

    internal static void Hurt(PlayerHealth health, int damage, bool savingGrace, int enemyIndex, bool hurtByHeal)
    {
        var avatar = health.playerAvatar;
        // Only the host applies damage, and never while invincible, dead, in god mode, or outside
        // the Main game state.
        if (!IsHost || health.invincibleTimer > 0f || damage <= 0 || avatar.deadSet || health.godMode ||
            GameDirector.instance.currentState != GameDirector.gameState.Main)
            return;
        // an enemy does not hurt a bot held in its own cocoon
        if (enemyIndex >= 0 && avatar.tumble != null && avatar.tumble.CocoonHeld() &&
            enemyIndex == SemiFunc.EnemyGetIndex(avatar.tumble.cocoonOwner.enemy))
            return;

        var newHealth = health.health - damage;
        // Saving grace applies only when damage is 25 or less, health is 6–20, and the hit would
        // kill. The bot then keeps 1–4, since the upper bound of the int Range is exclusive. For
        // example, 15 health taking 20 damage leaves 1–4.
        if (savingGrace && damage <= 25 && health.health > 5 && health.health <= 20 && newHealth <= 0)
            newHealth = UnityEngine.Random.Range(1, 5);

        Hunted.Logger.LogInfo($"{avatar.playerName} took {damage} damage: {Mathf.Max(0, newHealth)}/{health.maxHealth} left.");
        if (newHealth <= 0)
        {
            avatar.PlayerDeath(enemyIndex);
            return;
        }

        // Read before the RPC, which also runs locally and may change health.health at once.
        var wasHealth = health.health;
        SetHealth(health, newHealth, health.maxHealth, true, hurtByHeal);

        var entry = Of(avatar);
        if (entry == null)
            return;
        entry.Mind?.OnHurt();
        // One boost per arming: health must have dropped to or below the fraction of max. With a
        // fraction of 0.3 and a max of 100, that means 30 or less.
        if (entry.Armed && newHealth < wasHealth && newHealth <= health.maxHealth * Tuning.Boost.HealthFraction)
        {
            entry.Armed = false;
            StartBoost(entry);
        }
    }

    internal static void Heal(PlayerHealth health, int amount, bool effect)
    {
        if (IsHost && amount > 0 && health.health != health.maxHealth && !health.playerAvatar.isDisabled)
            SetHealth(health, health.health + amount, health.maxHealth, effect);
    }

    internal static void Died(PlayerHealth health)
    {
        if (!IsHost)
            return;
        Hunted.Logger.LogInfo($"{health.playerAvatar.playerName} died.");
        SetHealth(health, 0, health.maxHealth, true);
    }

    internal static void Revived(PlayerAvatar avatar)
    {
        if (!IsHost)
            return;
        var (rangeMax, _) = PlayerHealthRules.Values();
        // A revive restores half of the range maximum, but at least 1. A maximum of 100 gives 50,
        // and a maximum of 1 gives 1.
        SetHealth(avatar.playerHealth, Mathf.Max(1, rangeMax / 2), rangeMax, false);
        Hunted.Logger.LogInfo($"{avatar.playerName} was revived.");
        var entry = Of(avatar);
        if (entry == null)
            return;
        entry.Armed = true;
        StartBoost(entry);
    }

    /// <summary>
    /// A linear search, which returns null for avatars that are not bots.
    /// </summary>
    private static Entry Of(PlayerAvatar avatar) =>
        Entries.Values.FirstOrDefault(e => e.Avatar == avatar);

    /// <summary>
    /// Starts a boost unless one is already running or the boost length is zero.
    /// </summary>
    private static void StartBoost(Entry entry)
    {
        var seconds = SurvivorBoost.Seconds();
        // A running boost is neither restarted nor extended.
        if (seconds <= 0f || entry.BoostUntil > Time.time)
            return;
        entry.BoostUntil = Time.time + seconds;
        Hunted.Logger.LogDebug($"{entry.Avatar.playerName}'s boost starts.");
    }

    /// <summary>
    /// A boosted bot that is tumbling is asked to get up, and a bot whose health is back
    /// above the boost threshold is armed again.
    /// </summary>
    private static void HostBoost(Entry entry)
    {
        var avatar = entry.Avatar;
        // During a boost, the bot is asked to get up at most every 0.2 s.
        if (entry.BoostUntil > Time.time && avatar.isTumbling && avatar.tumble != null && Time.time >= entry.GetUpAt)
        {
            entry.GetUpAt = Time.time + 0.2f;
            avatar.tumble.TumbleRequest(false, false);
        }

        var health = avatar.playerHealth;
        // Re-arming needs health strictly above the threshold, the counterpart of Hurt's
        // at-or-below trigger.
        if (!entry.Armed && health.health > health.maxHealth * Tuning.Boost.HealthFraction)
            entry.Armed = true;
    }

    /// <summary>When a slot's boost ends, 0 if no bot is in that slot</summary>
    internal static float BoostUntil(int slot) =>
        Entries.TryGetValue(slot, out var entry) ? entry.BoostUntil : 0f;

    /// <summary>
    /// Whether a bot is boosted: the host's timer on the host, the received state flag on
    /// everyone else.
    /// </summary>
    internal static bool IsBoosted(PlayerAvatar avatar)
    {
        var entry = Of(avatar);
        // Clients have no timer, only flag 64 from the last received state.
        return entry != null && (IsHost ? entry.BoostUntil > Time.time : entry.Boosted);
    }

    internal static void Knock(PlayerAvatar avatar, Vector3 force) =>
        Of(avatar)?.Mind?.Knock(force);

    // ---- every machine: the network write --------------------------------------------------

    /// <summary>Writes position, rotation, velocity and stance into the avatar's network fields</summary>
    internal static void Drive(PlayerAvatar avatar, Vector3 position, Quaternion rotation,
        Bot.StanceKind stance, bool moving, bool sprinting, Vector3 localVelocity)
    {
        avatar.clientPosition = position;
        avatar.clientRotation = rotation;
        avatar.rbVelocity = localVelocity;
        // Any non-zero stance counts as crouching, and Crawl also sets crawling. Sliding is always
        // false here.
        avatar.SetState(stance != Bot.StanceKind.Stand, sprinting, stance == Bot.StanceKind.Crawl, false, moving);
    }

    /// <summary>
    /// Host only. While tumbling the avatar follows the tumble body, and a body that has lain
    /// still on reachable ground gets up; after the tumble the position is snapped to the
    /// nav mesh.
    /// </summary>
    private static void HostTumble(Entry entry)
    {
        var avatar = entry.Avatar;
        var tumble = avatar.tumble;
        if (tumble == null)
            return;

        if (avatar.isTumbling)
        {
            entry.WasTumbling = true;
            // The avatar sits 0.3 below the tumble body.
            avatar.clientPosition = tumble.transform.position + Vector3.down * 0.3f;
            // The bot gets up after 1.5 s lying still, when nothing overrides the tumble and
            // nobody holds it, at most every 0.5 s, and only with nav mesh within 4 units.
            if (tumble.notMovingTimer > 1.5f && !tumble.tumbleOverride &&
                tumble.physGrabObject.playerGrabbing.Count == 0 && Time.time >= entry.GetUpAt &&
                NavMesh.SamplePosition(avatar.clientPosition, out _, 4f, NavMesh.AllAreas))
            {
                entry.GetUpAt = Time.time + 0.5f;
                tumble.TumbleRequest(false, true);
            }
        }
        else if (entry.WasTumbling)
        {
            entry.WasTumbling = false;
            // The bot is snapped only when nav mesh lies within 2 units. Otherwise it stays where
            // the tumble left it.
            if (NavMesh.SamplePosition(avatar.clientPosition, out var snap, 2f, NavMesh.AllAreas))
                avatar.clientPosition = snap.position;
        }
    }

    private static int Flags(Entry entry)
    {
        var avatar = entry.Avatar;
        // The bits are 1 crouch, 2 sprint, 4 crawl, 8 slide, 16 moving, 32 grounded (always set)
        // and 64 boosted. Crouching and moving gives 1|16|32 = 49.
        return (avatar.isCrouching ? 1 : 0) | (avatar.isSprinting ? 2 : 0) | (avatar.isCrawling ? 4 : 0) |
               (avatar.isSliding ? 8 : 0) | (avatar.isMoving ? 16 : 0) | 32 | (entry.BoostUntil > Time.time ? 64 : 0);
    }

    private static void Apply(Entry entry, Vector3 position, Quaternion rotation, int flags, Vector3 localVelocity)
    {
        var avatar = entry.Avatar;
        entry.Boosted = (flags & 64) != 0;
        avatar.rbVelocity = localVelocity;
        // rbVelocity is local to the bot, and the world velocity is that value rotated by the
        // bot's rotation.
        avatar.rbVelocityRaw = rotation * localVelocity;
        avatar.InputAnalogAmount = 1f;
        avatar.clientPosition = position;
        avatar.clientRotation = rotation;
        avatar.isGrounded = (flags & 32) != 0;
        avatar.SetState((flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0, (flags & 16) != 0);

        // eye height follows the stance
        var eye = avatar.PlayerVisionTarget;
        // Without a vision target the eye height falls back to 1.5.
        var eyeHeight = eye == null ? 1.5f : avatar.isCrawling ? eye.CrawlPosition
            : avatar.isCrouching ? eye.CrouchPosition : eye.StandPosition;
        if (avatar.playerAvatarCollision != null)
            avatar.playerAvatarCollision.Scale = avatar.isCrouching ? new Vector3(1f, 0.25f, 1f) : Vector3.one;
        avatar.clientCameraPosition = position + Vector3.up * eyeHeight;
        avatar.clientCameraRotation = rotation;
        if (avatar.flashlightLightAim != null)
            avatar.flashlightLightAim.clientAimPoint = position + Vector3.up * eyeHeight + rotation * Vector3.forward * 6f;
        if (avatar.PlayerVisionTarget != null)
        {
            avatar.PlayerVisionTarget.TargetPosition = eyeHeight;
            avatar.PlayerVisionTarget.TargetRotation = rotation;
        }
    }

    private static void Send()
    {
        // Nothing is sent without at least one other player in the room.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.PlayerCount < 2 || Time.time < _sendAt)
            return;
        _sendAt = Time.time + SendInterval;

        // Disabled or unspawned bots are left out, so clients keep their last received state.
        var bots = Entries.Values.Where(e => e.Avatar != null && !e.Avatar.isDisabled && e.Avatar.spawned).ToList();
        if (bots.Count == 0)
            return;

        var data = new object[bots.Count * FieldsPerBot];
        var i = 0;
        foreach (var entry in bots)
        {
            data[i++] = entry.Slot;
            data[i++] = entry.Avatar.clientPosition;
            data[i++] = entry.Avatar.clientRotation;
            data[i++] = Flags(entry);
            data[i++] = entry.Avatar.rbVelocity;
        }
        // Sent unreliable: a lost packet is replaced by the next one 50 ms later.
        PhotonNetwork.RaiseEvent(StateEvent, data, ToOthers, SendOptions.SendUnreliable);
    }

    private static readonly RaiseEventOptions ToOthers = new() { Receivers = ReceiverGroup.Others };

    private static void OnEvent(EventData message)
    {
        // The host ignores its own kind of event, and only clients apply received state.
        if (message.Code != StateEvent || PhotonNetwork.IsMasterClient || message.CustomData is not object[] data)
            return;
        // A trailing partial record is ignored. Records with wrong types or unknown slots are
        // skipped one at a time.
        for (var i = 0; i + FieldsPerBot <= data.Length; i += FieldsPerBot)
        {
            if (data[i] is not int slot ||
                data[i + 1] is not Vector3 position || data[i + 2] is not Quaternion rotation ||
                data[i + 3] is not int flags || data[i + 4] is not Vector3 localVelocity ||
                !Entries.TryGetValue(slot, out var entry) || entry.Avatar == null)
                continue;
            Apply(entry, position, rotation, flags, localVelocity);
        }
    }

    // ---- everything that enumerates the roster ---------------------------------------------

    /// <summary>
    /// The GameDirector roster minus the bots. No copy while none are around; otherwise a
    /// cached buffer reused while membership is unchanged.
    /// </summary>
    private static readonly System.Collections.Generic.List<PlayerAvatar> RealPlayers = new();

    public static System.Collections.Generic.List<PlayerAvatar> WithoutBots(System.Collections.Generic.List<PlayerAvatar> source)
    {
        // With no bot views, the source list itself is returned, not a copy.
        if (Views.Count == 0)
            return source;

        var i = 0;
        var same = true;
        foreach (var p in source)
        {
            if (Is(p))
                continue;
            // The non-bot players are compared with the cache in order, and any difference
            // rebuilds it.
            if (i >= RealPlayers.Count || RealPlayers[i] != p)
            {
                same = false;
                break;
            }
            i++;
        }
        // The equal count check stops a cache that is longer than the current roster from being
        // reused.
        if (same && i == RealPlayers.Count)
            return RealPlayers;

        // The returned list is shared and is overwritten by a later call that finds the roster
        // changed.
        RealPlayers.Clear();
        foreach (var p in source)
            if (!Is(p))
                RealPlayers.Add(p);
        return RealPlayers;
    }

    internal static PlayerAvatar RealPlayerOf(Photon.Realtime.Player photonPlayer) =>
        GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p.photonView.Owner == photonPlayer && !Is(p));
}
