using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

// Runs on every machine; the host owns the spawn and the battery.
internal static class KillerWeapon
{
    /// <summary>
    /// Room property key under which the host publishes the weapon's PhotonView ID, so clients can
    /// find the same object.
    /// </summary>
    private const string WeaponKey = "Hunted.Weapon";

    /// <summary>
    /// Null until the spawn is seen locally; every consumer checks for null before touching it.
    /// </summary>
    internal static ItemMelee Weapon { get; private set; }

    private static bool _spawning;
    /// <summary>
    /// Set after the first spawn attempt, success or failure, so later attempts go through the
    /// two-second retry timer instead of firing every tick.
    /// </summary>
    private static bool _spawnedOnce;
    private static float _missingTimer;
    private static bool _batteryConfigured;
    private static float _batteryLogTimer;
    /// <summary>
    /// Baseline for the "drained since last line" figure in the debug log; starts at a full
    /// battery.
    /// </summary>
    private static float _lastBatteryLife = 100f;
    /// <summary>
    /// Negative means the killer client has not seen the weapon yet; the eight-second equip grace
    /// period is measured from this.
    /// </summary>
    private static float _weaponSeenAt = -1f;
    private static bool _stowedOnce;
    private static float _ignoreTimer;
    /// <summary>
    /// The weapon the IgnoredSolids set was built for; when the weapon changes the set is cleared,
    /// because it holds colliders already ignored against the old weapon only.
    /// </summary>
    private static ItemMelee _ignoredFor;

    // Offline has no room sync, so the spawn is remembered here directly.
    private static GameObject _offlineWeapon;

    /// <summary>
    /// Clears per-round state; IgnoredSolids is cleared here too, so a new weapon's colliders are
    /// not skipped against solids that were only ignored for the old one.
    /// </summary>
    internal static void Reset()
    {
        Weapon = null;
        _spawning = false;
        _spawnedOnce = false;
        _missingTimer = 0f;
        _batteryConfigured = false;
        _weaponSeenAt = -1f;
        _stowedOnce = false;
        _offlineWeapon = null;
        IgnoredSolids.Clear();
    }

    /// <summary>
    /// Compared by reference, so a second melee item of the same kind is never treated as the
    /// weapon.
    /// </summary>
    internal static bool IsWeapon(ItemMelee melee) =>
        melee != null && Weapon != null && melee == Weapon;

    // Level solids (valuables and carts) whose collisions with the weapon are
    // already switched off, so each is only handled once per weapon.
    private static readonly System.Collections.Generic.HashSet<Collider> IgnoredSolids = new();

    // ---------- shared ----------

    internal static void Tick(float dt)
    {
        if (!KillerRole.ModeActive)
        {
            return;
        }
        // Nothing to do until a killer has been chosen.
        if (KillerRole.KillerSteamId == null)
        {
            return;
        }

        // Runs before the host and client steps so each of them sees the weapon as soon as its ID
        // has synced.
        ResolveWeapon();

        // Applied on every machine so each client's swing detection matches.
        if (Weapon != null)
        {
            Weapon.swingDetectSpeedMultiplier = Tuning.Sword.SwingDetectMultiplier;
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            HostTick(dt);
        }

        // Runs on every machine because collision ignores are local to each physics scene.
        IgnoreOwnBody(dt);

        if (KillerRole.LocalIsKiller)
        {
            KeepWeaponInHand();
        }
        else
        {
            // Survivors keep the grab lockout topped up each tick, so they can never hold the
            // weapon.
            KeepSurvivorsOff();
        }
    }

    private static void IgnoreOwnBody(float dt)
    {
        // The weapon must not collide with player bodies. Collecting colliders
        // allocates, so this runs once a second rather than every tick.
        _ignoreTimer -= dt;
        if (_ignoreTimer > 0f || Weapon == null)
        {
            return;
        }
        _ignoreTimer = 1f;
        // Includes inactive children, so colliders that are switched on later are covered as well.
        var own = Weapon.GetComponentsInChildren<Collider>(true);
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player == null)
            {
                continue;
            }
            foreach (var body in BodyColliders(player))
            {
                foreach (var part in own)
                {
                    // The part != body check guards against a weapon collider that is also listed
                    // among a player's colliders, which would otherwise be ignored against itself.
                    if (part != null && body != null && part != body)
                    {
                        Physics.IgnoreCollision(part, body, true);
                    }
                }
            }
        }
        // ...and the level's own solids (valuable objects and the haul cart),
        // which are ignored as they appear.
        if (_ignoredFor != Weapon)
        {
            _ignoredFor = Weapon;
            IgnoredSolids.Clear();
        }
        // Rebuilt on every pass so that valuables and carts spawned later are picked up; the Add
        // call below keeps each collider from being handled twice.
        var solids = new System.Collections.Generic.List<Collider>();
        foreach (var valuable in Object.FindObjectsOfType<ValuableObject>())
        {
            solids.AddRange(valuable.GetComponentsInChildren<Collider>(true));
        }
        foreach (var cart in Object.FindObjectsOfType<PhysGrabCart>())
        {
            solids.AddRange(cart.GetComponentsInChildren<Collider>(true));
        }
        foreach (var solid in solids)
        {
            // HashSet.Add returns false for a collider already handled for this weapon.
            if (solid == null || !IgnoredSolids.Add(solid))
            {
                continue;
            }
            foreach (var part in own)
            {
                if (part != null && part != solid)
                {
                    Physics.IgnoreCollision(part, solid, true);
                }
            }
        }
    }

    // Colliders of a player's body: the PlayerAvatar's own, the tumble's, the
    // phys pusher's, and for the local player the PlayerController ones.
    private static System.Collections.Generic.List<Collider> BodyColliders(PlayerAvatar player)
    {
        // A player's body colliders can sit outside the avatar's own hierarchy, so each part is
        // gathered separately; duplicates are harmless.
        var colliders = new System.Collections.Generic.List<Collider>(
            player.GetComponentsInChildren<Collider>(true));
        if (player.tumble != null)
        {
            colliders.AddRange(player.tumble.GetComponentsInChildren<Collider>(true));
        }
        if (player.playerPhysPusher != null)
        {
            colliders.AddRange(player.playerPhysPusher.GetComponentsInChildren<Collider>(true));
        }
        if (player.isLocal && PlayerController.instance != null)
        {
            colliders.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
        }
        return colliders;
    }

    private static void KeepSurvivorsOff()
    {
        if (Weapon == null)
        {
            return;
        }
        var grab = Weapon.GetComponent<PhysGrabObject>();
        // Raises the timer only when it is below 0.3 s, so a longer lockout set elsewhere is never
        // shortened.
        if (grab != null && grab.grabDisableTimer < 0.3f)
        {
            grab.grabDisableTimer = 0.3f;
        }
    }

    private static void ResolveWeapon()
    {
        if (Weapon != null)
        {
            return;
        }
        if (!SemiFunc.IsMultiplayer())
        {
            // Offline there is no room sync: read the spawn straight off the
            // local reference.
            Weapon = _offlineWeapon != null ? _offlineWeapon.GetComponent<ItemMelee>() : null;
            return;
        }
        // An ID of 0 means nothing has been published yet, or the spawn had no PhotonView.
        if (RoomSync.Get<int>(WeaponKey) is var id && id != 0)
        {
            var view = PhotonView.Find(id);
            // The view can still be missing locally while the instantiate is in flight; the lookup
            // repeats next tick.
            if (view != null)
            {
                Weapon = view.GetComponent<ItemMelee>();
            }
        }
    }

    private static PlayerAvatar KillerAvatar() =>
        SemiFunc.PlayerGetList().FirstOrDefault(p => KillerRole.IsKiller(p));

    // ---------- host ----------

    private static void HostTick(float dt)
    {
        var killer = KillerAvatar();
        // The weapon spawns in front of the killer, so it waits until the avatar exists and the
        // level is generated.
        if (killer == null || !killer.spawned)
        {
            return;
        }
        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            return;
        }

        if (Weapon == null)
        {
            // No weapon yet: spawn it, and retry every two seconds while it
            // stays missing.
            if (!_spawning && (!_spawnedOnce || (_missingTimer += dt) > 2f))
            {
                _missingTimer = 0f;
                Hunted.Instance.StartCoroutine(SpawnWeapon(killer));
            }
            return;
        }
        // Reset once the weapon exists, so a later loss waits the full two seconds again.
        _missingTimer = 0f;

        var battery = Weapon.GetComponent<ItemBattery>();
        if (battery == null)
        {
            return;
        }
        if (!_batteryConfigured)
        {
            // Done once per spawned weapon: automatic drain is turned off because the timed drain
            // below replaces it.
            _batteryConfigured = true;
            battery.autoDrain = false;
            battery.BatteryToggle(true);
        }
        // No stock drain per swing; only hits on survivors cost energy.
        Weapon.durabilityDrain = 0f;
        // Written every tick so a config change takes effect without a respawn.
        Weapon.durabilityDrainOnEnemiesAndPVP = HuntedConfig.EnergyPerSurvivorHit.Value;

        var grab = Weapon.GetComponent<PhysGrabObject>();
        // Drained at half the configured rate.
        battery.DrainContinuous(HuntedConfig.EnergyDrainPerSecond.Value / 2f, dt);
        _batteryLogTimer -= dt;
        if (_batteryLogTimer <= 0f)
        {
            _batteryLogTimer = 5f;
            var equippable = Weapon.GetComponent<ItemEquippable>();
            Hunted.Logger.LogDebug($"Weapon energy {battery.batteryLife:0.0}% (held={grab != null && grab.grabbed}, " +
                $"stowed={equippable != null && equippable.isEquipped}, " +
                $"drained {_lastBatteryLife - battery.batteryLife:+0.0;-0.0;0.0} since last line)");
            _lastBatteryLife = battery.batteryLife;
        }

        // The weapon recharges while the killer is inside the killer room.
        if (KillerRoom.Contains(killer.transform.position))
        {
            // Charging is applied after draining, so inside the room the net change per second is
            // ChargeRate minus half the drain rate.
            battery.ReceiveCharge(HuntedConfig.ChargeRate.Value * dt);
        }
    }

    private static System.Collections.IEnumerator SpawnWeapon(PlayerAvatar killer)
    {
        _spawning = true;
        var item = PickItem();
        if (item == null)
        {
            Hunted.Logger.LogError("No melee item found for the killer's weapon.");
            _spawning = false;
            _spawnedOnce = true;
            yield break;
        }

        // The prefab has to be prepared before it can be instantiated by resource path.
        yield return LevelGenerator.Instance.PrefabsPrepare(new[] { item.prefab });

        // One metre ahead of the killer and 1.2 m up, so it does not spawn inside the floor or the
        // body.
        var pos = killer.transform.position + killer.transform.forward * 1f + Vector3.up * 1.2f;
        var rot = killer.transform.rotation;
        GameObject go;
        if (SemiFunc.IsMultiplayer())
        {
            // Spawned as a room object, so it survives the spawning client leaving and stays under
            // the host's control.
            go = PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, pos, rot);
        }
        else
        {
            go = Object.Instantiate(item.prefab.Prefab, pos, rot);
        }
        if (go == null)
        {
            Hunted.Logger.LogError($"Could not spawn {item.itemName}.");
        }
        else
        {
            Weapon = go.GetComponent<ItemMelee>();
            // Kept in multiplayer too; ResolveWeapon reads it only when offline.
            _offlineWeapon = go;
            // Forces the battery setup to run again for the new object.
            _batteryConfigured = false;
            // Without a PhotonView the key stays 0, and clients never resolve the weapon.
            RoomSync.Set(WeaponKey, go.GetComponent<PhotonView>()?.ViewID ?? 0);
            Hunted.Logger.LogInfo($"Killer weapon spawned: {item.itemName}");
            // Per-hit feel: how a hit knocks a player over and how long the stun holds.
            var hurt = Weapon != null ? Weapon.hurtCollider : null;
            if (hurt != null)
            {
                Hunted.Logger.LogDebug(
                    $"Weapon hit effect on players: tumble {hurt.playerTumbleTime:0.##} s, " +
                    $"stun {hurt.playerStunTime:0.##} s, tumble force {hurt.playerTumbleForce:0.##}, " +
                    $"torque {hurt.playerTumbleTorque:0.##}, push {hurt.playerHitForce:0.##}, " +
                    $"cooldown {hurt.playerDamageCooldown:0.##} s");
                var box = hurt.GetComponent<BoxCollider>();
                var sphere = hurt.GetComponent<SphereCollider>();
                var hitbox = box != null ? $"box size {box.size} centre {box.center}" :
                    sphere != null ? $"sphere radius {sphere.radius:0.##}" : "no collider";
                Hunted.Logger.LogDebug(
                    $"Weapon hit box: {hitbox}, scale {hurt.transform.lossyScale}, " +
                    $"wall ray check {hurt.playerRayCast}, spread {hurt.hitSpread:0}, " +
                    $"swing detect x{Weapon.swingDetectSpeedMultiplier:0.##}");
            }

            // Equip the weapon for the killer, retrying a few times because a
            // request can be dropped; stops once it is equipped.
            var equippable = go.GetComponent<ItemEquippable>();
            // Three attempts 1.5 s apart, about 4.5 s in all, which fits inside the killer
            // client's 8 s grace period.
            for (var attempt = 0; attempt < 3 && equippable != null && killer != null; attempt++)
            {
                yield return new WaitForSeconds(1.5f);
                if (equippable == null || equippable.isEquipped || equippable.isEquipping)
                {
                    break;
                }
                equippable.RequestEquip(0, killer.photonView.ViewID);
            }
        }
        _spawning = false;
        // Set on both outcomes, so a failed spawn falls back to the two-second retry.
        _spawnedOnce = true;
    }

    private static Item PickItem()
    {
        // Any melee item whose prefab runs on a battery; some are preferred by name.
        var candidates = new System.Collections.Generic.List<Item>();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.prefab == null)
            {
                continue;
            }
            var prefab = item.prefab.Prefab;
            // The item must carry both the battery flag and an ItemBattery, since HostTick and the
            // hit patch both drive that battery.
            if (prefab != null
                && prefab.GetComponent<ItemMelee>() is var melee && melee != null
                && melee.usesBatteryLogic
                && prefab.GetComponent<ItemBattery>() != null)
            {
                candidates.Add(item);
            }
        }

        Hunted.Logger.LogDebug("Melee items: " + string.Join(", ", candidates.Select(i => i.itemName)));
        // Order sets priority: a name containing "sword" wins over "baton", and so on; matching is
        // a case-insensitive substring test.
        foreach (var preferred in new[] { "sword", "baton", "hammer", "pan" })
        {
            if (candidates.FirstOrDefault(i => i.itemName.IndexOf(preferred, System.StringComparison.OrdinalIgnoreCase) >= 0)
                is var match && match != null)
            {
                return match;
            }
        }
        // Null when no melee item uses a battery; SpawnWeapon logs this and retries later.
        return candidates.FirstOrDefault();
    }

    // ---------- killer client ----------

    private static void KeepWeaponInHand()
    {
        if (Weapon == null || PhysGrabber.instance == null)
        {
            return;
        }
        var equippable = Weapon.GetComponent<ItemEquippable>();
        if (equippable == null)
        {
            return;
        }
        if (equippable.isEquipped || equippable.isEquipping)
        {
            // Latches once the weapon has been equipped or is being equipped, which ends the grace
            // period early.
            _stowedOnce = true;
        }
        if (_weaponSeenAt < 0f)
        {
            _weaponSeenAt = Time.time;
        }
        // Right after the spawn the host's equip requests are given time to land.
        if (!_stowedOnce && Time.time - _weaponSeenAt < 8f)
        {
            return;
        }
        if (equippable.isEquipped || equippable.isEquipping || equippable.isUnequipping)
        {
            return;
        }
        // Not stowed and not in hand: grab it so it does not lie on the floor.
        var grab = Weapon.GetComponent<PhysGrabObject>();
        if (grab != null && PhysGrabber.instance.grabbedPhysGrabObject != grab)
        {
            // Reapplied every tick while needed, so the short 0.2 s override keeps the grab held.
            PhysGrabber.instance.OverrideGrab(grab, 0.2f, false);
        }
    }

    // True while the weapon is out of the inventory slot, i.e. held, and is not
    // being equipped or unequipped.
    internal static bool WeaponInHand()
    {
        if (Weapon == null)
        {
            return false;
        }
        var equippable = Weapon.GetComponent<ItemEquippable>();
        return equippable != null
            && !equippable.isEquipped && !equippable.isEquipping && !equippable.isUnequipping;
    }
}
