/*
 * Manages the killer's melee weapon in Skelespawn mode. Every client resolves the weapon from a
 * room-synced PhotonView id, or from the locally spawned object offline. The host (or single
 * player) spawns the weapon near the killer, retries while it is missing, and runs its battery
 * energy: no auto drain, a steady drain and recharging inside the killer room. Every client makes
 * the sword ignore player, valuable and cart colliders. The local killer is steered to keep the
 * weapon grabbed, while other clients keep its grab disabled. All state is static, and Reset
 * clears it between rounds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

internal static class KillerWeapon
{
    /// <summary>
    /// The room key under which the host publishes the spawned weapon's PhotonView id; 0 means no
    /// weapon yet.
    /// </summary>
    private const string WeaponKey = "Hunted.Weapon";

    /// <summary>
    /// Set by ResolveWeapon or SpawnWeapon, and null until either finds the weapon.
    /// </summary>
    internal static ItemMelee Weapon { get; private set; }
    /// <summary>
    /// _spawning stops SpawnWeapon coroutines from overlapping; _spawnedOnce switches from an
    /// immediate first spawn to throttled retries.
    /// </summary>
    private static bool _spawning, _spawnedOnce;
    private static float _missingTimer;
    private static bool _batteryConfigured;
    /// <summary>
    /// Battery life at the last debug line, used to print how much drained between lines.
    /// </summary>
    private static float _lastBatteryLife = 100f;
    private static float _batteryLogTimer;
    /// <summary>
    /// The time at which the local killer first saw the weapon; -1 means not yet.
    /// </summary>
    private static float _weaponSeenAt = -1f;
    /// <summary>
    /// Latches once the weapon has been equipped or is equipping, which ends the initial grace
    /// period in KeepWeaponInHand.
    /// </summary>
    private static bool _stowedOnce;
    /// <summary>
    /// The spawned object, read back by ResolveWeapon only when not in multiplayer.
    /// </summary>
    private static GameObject _offlineWeapon;

    /// <summary>Back to empty, for a new round.</summary>
    internal static void Reset()
    {
        Weapon = null;
        _spawning = _spawnedOnce = false;
        _missingTimer = 0f;
        _batteryConfigured = false;
        _weaponSeenAt = -1f;
        _stowedOnce = false;
        _offlineWeapon = null;
        // The set records colliders already excluded from the sword, so it must be emptied along
        // with the weapon.
        IgnoredSolids.Clear();
    }

    /// <summary>Whether the killer holds the sword now rather than having it stowed on the body.</summary>
    internal static bool Held => Weapon != null && Weapon.GetComponent<PhysGrabObject>() is { grabbed: true };
    internal static bool IsWeapon(ItemMelee melee) => melee != null && Weapon != null && melee == Weapon;

    /// <summary>Called every frame; the host runs the weapon logic, the local killer keeps it in hand, everyone else is kept off it.</summary>
    internal static void Tick(float dt)
    {
        if (!KillerRole.ModeActive) return;
        // Nothing runs until a killer is chosen and the killer kind is Skelespawn.
        if (KillerRole.KillerSteamId == null || KillerKinds.Current != KillerKind.Skelespawn) return;
        ResolveWeapon();
        KillerBody.AddItemSounds(Weapon);
        if (Weapon != null)
            Weapon.swingDetectSpeedMultiplier = Tuning.Sword.SwingDetectMultiplier;
        // Only the host or single player spawns the weapon and changes its energy.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            HostTick(dt);
        // Every client runs this step because Physics.IgnoreCollision changes only the local
        // physics scene.
        IgnoreOwnBody(dt);
        if (KillerRole.LocalIsKiller)
            KeepWeaponInHand();
        else
            KeepSurvivorsOff();
    }

    /// <summary>Keeps the weapon at its tuned size whenever it is out of the pack.</summary>
    internal static void KeepSize()
    {
        if (!KillerRole.ModeActive || Weapon == null) return;
        var equippable = Weapon.GetComponent<ItemEquippable>();
        // Runs when the weapon is fully out, or while it is unequipping. For example, isEquipped
        // true with isUnequipping false skips the step, while isEquipped true with isUnequipping
        // true runs it.
        if (equippable != null && !equippable.isEquipping && !(equippable.isEquipped && !equippable.isUnequipping))
        {
            var weaponTransform = Weapon.transform;
            var target = equippable.isUnequipping ? weaponTransform.localScale * Tuning.Sword.Scale :
                Vector3.one * Tuning.Sword.Scale;
            // The comparison avoids writing the transform when the scale already matches.
            if (weaponTransform.localScale != target)
                weaponTransform.localScale = target;
        }
    }

    /// <summary>
    /// _ignoreTimer paces the player pass; _solidTimer paces the valuables and carts pass;
    /// _ignoredFor is the weapon that IgnoredSolids belongs to.
    /// </summary>
    private static float _ignoreTimer, _solidTimer;
    private static ItemMelee _ignoredFor;
    private static readonly HashSet<Collider> IgnoredSolids = [];

    /// <summary>Keeps the sword from colliding with the players, the valuables and the carts.</summary>
    private static void IgnoreOwnBody(float dt)
    {
        _ignoreTimer -= dt;
        if (_ignoreTimer > 0f || Weapon == null) return;
        // Player colliders are redone every 0.25 s, because players and their parts can change
        // during a round.
        _ignoreTimer = 0.25f;
        var swordColliders = Weapon.GetComponentsInChildren<Collider>(true);
        foreach (var avatar in SemiFunc.PlayerGetList())
        {
            if (avatar == null) continue;
            foreach (var other in BodyColliders(avatar))
            {
                foreach (var collider in swordColliders)
                    if (collider != null && other != null && collider != other)
                        Physics.IgnoreCollision(collider, other, true);
            }
        }
        // Valuables and carts are checked less often.
        _solidTimer -= 0.25f;
        // _solidTimer drops by 0.25 per player pass and is reset to 1, so the pass runs on every
        // fourth player pass: 1, 0.75, 0.5, 0.25, 0, which is about once a second.
        if (_solidTimer > 0f) return;
        _solidTimer = 1f;
        // A new weapon instance has new colliders, so the record of already-ignored solids starts
        // over.
        if (_ignoredFor != Weapon) { _ignoredFor = Weapon; IgnoredSolids.Clear(); }
        var solids = new List<Collider>();
        foreach (var valuable in Object.FindObjectsOfType<ValuableObject>())
            solids.AddRange(valuable.GetComponentsInChildren<Collider>(true));
        foreach (var cart in Object.FindObjectsOfType<PhysGrabCart>())
            solids.AddRange(cart.GetComponentsInChildren<Collider>(true));
        foreach (var solid in solids)
        {
            // HashSet.Add returns false for a collider seen before, so each solid is paired with
            // the sword colliders only once per weapon.
            if (solid == null || !IgnoredSolids.Add(solid)) continue;
            foreach (var collider in swordColliders)
                if (collider != null && collider != solid)
                    Physics.IgnoreCollision(collider, solid, true);
        }
    }

    /// <summary>All the colliders that make up one player, which nest rather than sit flat in the hierarchy.</summary>
    private static List<Collider> BodyColliders(PlayerAvatar player)
    {
        // Passing true to GetComponentsInChildren includes inactive children, so colliders that
        // switch on later are covered too.
        var all = new List<Collider>(player.GetComponentsInChildren<Collider>(true));
        if (player.tumble != null)
            all.AddRange(player.tumble.GetComponentsInChildren<Collider>(true));
        if (player.playerPhysPusher != null)
            all.AddRange(player.playerPhysPusher.GetComponentsInChildren<Collider>(true));
        // The PlayerController colliders belong only to the local player, so they are added just
        // for that avatar.
        if (player.isLocal && PlayerController.instance != null)
            all.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
        return all;
    }

    private static void KeepSurvivorsOff()
    {
        if (Weapon == null) return;
        var physGrabObject = Weapon.GetComponent<PhysGrabObject>();
        // Raising the timer to at least 0.3 s every frame keeps it from ever running out on
        // non-killer clients, so they cannot grab the weapon.
        if (physGrabObject != null && physGrabObject.grabDisableTimer < 0.3f)
            physGrabObject.grabDisableTimer = 0.3f;
    }

    private static void ResolveWeapon()
    {
        // Once the weapon is found, the lookup stops until Reset or until the object is destroyed.
        if (Weapon != null) return;
        if (!SemiFunc.IsMultiplayer())
        {
            Weapon = _offlineWeapon != null ? _offlineWeapon.GetComponent<ItemMelee>() : null;
            return;
        }
        var viewId = RoomSync.Get<int>(WeaponKey);
        // 0 means the host has not published a weapon yet; the lookup is retried on the next tick.
        if (viewId == 0) return;
        // The view may not exist on this client yet, so Weapon stays null and the lookup is
        // retried.
        var view = PhotonView.Find(viewId);
        if (view != null)
            Weapon = view.GetComponent<ItemMelee>();
    }

    private static PlayerAvatar KillerAvatar() => SemiFunc.PlayerGetList().FirstOrDefault(p => KillerRole.IsKiller(p));

    private static void HostTick(float dt)
    {
        var killer = KillerAvatar();
        // Nothing is spawned or drained until the killer has spawned and the level is generated.
        if (killer == null || !killer.spawned || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return;
        // A missing weapon is spawned at the killer, and tried again every couple of seconds after the first time.
        if (Weapon == null)
        {
            // The first spawn starts at once. After that, a new attempt starts only once the
            // weapon has been missing for more than 2 s since the last one, and _spawning keeps
            // two spawns from overlapping.
            if (!_spawning && (!_spawnedOnce || (_missingTimer += dt) > 2f))
            {
                _missingTimer = 0f;
                Hunted.Instance.StartCoroutine(SpawnWeapon(killer));
            }
            return;
        }
        // Clearing the timer while the weapon exists means a later loss waits a full 2 s before a
        // new spawn.
        _missingTimer = 0f;
        var battery = Weapon.GetComponent<ItemBattery>();
        if (battery == null) return;
        // This runs once per spawned weapon, because SpawnWeapon clears the flag. It turns off
        // auto drain so only this method and hits take energy.
        if (!_batteryConfigured)
        {
            _batteryConfigured = true;
            battery.autoDrain = false;
            battery.BatteryToggle(true);
        }
        // Ordinary durability loss is zeroed, so energy is lost only through the steady drain and
        // the per-hit cost from the config.
        Weapon.durabilityDrain = 0f;
        Weapon.durabilityDrainOnEnemiesAndPVP = HuntedConfig.EnergyPerSurvivorHit.Value;
        var physGrab = Weapon.GetComponent<PhysGrabObject>();
        battery.DrainContinuous(HuntedConfig.EnergyDrainPerSecond.Value / 2f, dt);
        _batteryLogTimer -= dt;
        if (_batteryLogTimer <= 0f)
        {
            // A debug line is written every 5 s, with the change since the last line.
            _batteryLogTimer = 5f;
            var equippable = Weapon.GetComponent<ItemEquippable>();
            Hunted.Logger.LogDebug($"Weapon energy {battery.batteryLife:0.0}% (held={physGrab != null && physGrab.grabbed}, " +
                                   $"stowed={equippable != null && equippable.isEquipped}, " +
                                   $"drained {_lastBatteryLife - battery.batteryLife:+0.0;-0.0;0.0} since last line)");
            _lastBatteryLife = battery.batteryLife;
        }
        // The weapon recharges only while the killer stands in the killer room, at ChargeRate per
        // second scaled by dt.
        if (KillerRoom.Contains(killer.transform.position))
            battery.ReceiveCharge(HuntedConfig.ChargeRate.Value * dt);
    }

    private static IEnumerator SpawnWeapon(PlayerAvatar killer)
    {
        // Both exit paths clear _spawning, so a failed spawn does not block later attempts.
        _spawning = true;
        var item = PickItem();
        if (item == null)
        {
            Hunted.Logger.LogError("No melee item found for the killer's weapon.");
            _spawning = false;
            // _spawnedOnce is set even on failure, so later retries wait 2 s each instead of
            // starting every frame.
            _spawnedOnce = true;
            yield break;
        }
        // The prefab is prepared before it is instantiated.
        yield return LevelGenerator.Instance.PrefabsPrepare(new[] { item.prefab }, null, null);
        // The weapon appears 1 m in front of the killer and 1.2 m above the killer's position.
        var position = killer.transform.position + killer.transform.forward * 1.0f + Vector3.up * 1.2f;
        var rotation = killer.transform.rotation;
        GameObject spawned;
        // A room object is owned by the room rather than by the host's own player.
        if (SemiFunc.IsMultiplayer())
            spawned = PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, rotation);
        else
            spawned = Object.Instantiate(item.prefab.Prefab, position, rotation);
        if (spawned == null)
        {
            Hunted.Logger.LogError($"Could not spawn {item.itemName}.");
        }
        else
        {
            Weapon = spawned.GetComponent<ItemMelee>();
            _offlineWeapon = spawned;
            _batteryConfigured = false;
            // Clients resolve the weapon from this id; an object without a PhotonView publishes 0.
            RoomSync.Set(WeaponKey, spawned.GetComponent<PhotonView>()?.ViewID ?? 0);
            Hunted.Logger.LogInfo($"Killer weapon spawned: {item.itemName}");
            var hurtCollider = Weapon != null ? Weapon.hurtCollider : null;
            if (hurtCollider != null)
                Hunted.Logger.LogDebug(
                    $"Weapon hit effect on players: tumble {hurtCollider.playerTumbleTime:0.##} s, " +
                    $"stun {hurtCollider.playerStunTime:0.##} s, tumble force {hurtCollider.playerTumbleForce:0.##}, " +
                    $"torque {hurtCollider.playerTumbleTorque:0.##}, push {hurtCollider.playerHitForce:0.##}, " +
                    $"cooldown {hurtCollider.playerDamageCooldown:0.##} s");
            if (hurtCollider != null)
            {
                var box = hurtCollider.GetComponent<BoxCollider>();
                var sphere = hurtCollider.GetComponent<SphereCollider>();
                var shape = box != null ? $"box size {box.size} centre {box.center}" :
                    sphere != null ? $"sphere radius {sphere.radius:0.##}" : "no collider";
                Hunted.Logger.LogDebug(
                    $"Weapon hit box: {shape}, scale {hurtCollider.transform.lossyScale}, " +
                    $"wall ray check {hurtCollider.playerRayCast}, spread {hurtCollider.hitSpread:0}, " +
                    $"swing detect x{Weapon.swingDetectSpeedMultiplier:0.##}");
            }
            var equippable = spawned.GetComponent<ItemEquippable>();
            // Up to three equip requests are made, each after 1.5 s, so up to 4.5 s in all. The
            // loop stops early once the item is equipping, is equipped or has been destroyed.
            for (var attempt = 0; attempt < 3 && equippable != null && killer != null; attempt++)
            {
                yield return new WaitForSeconds(1.5f);
                if (equippable == null || equippable.isEquipped || equippable.isEquipping) break;
                equippable.RequestEquip(0, killer.photonView.ViewID);
            }
        }
        _spawning = false;
        _spawnedOnce = true;
    }

    private static Item PickItem()
    {
        var melees = new List<Item>();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.prefab == null) continue;
            var prefab = item.prefab.Prefab;
            var melee = prefab != null ? prefab.GetComponent<ItemMelee>() : null;
            // Only melee items that use battery logic and carry an ItemBattery qualify, since
            // HostTick drains and charges that battery.
            if (melee != null && melee.usesBatteryLogic && prefab.GetComponent<ItemBattery>() != null)
                melees.Add(item);
        }
        Hunted.Logger.LogDebug($"Melee items: {string.Join(", ", melees.Select(i => i.itemName))}");
        // Names are matched by case-insensitive substring in this order, so an item whose name
        // contains "sword" wins over one containing "baton".
        foreach (var preferred in new[] { "sword", "baton", "hammer", "pan" })
        {
            var match = melees.FirstOrDefault(i => i.itemName.IndexOf(preferred, System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        // Without a preferred match, the first qualifying item in dictionary order is used; with
        // none at all, the result is null.
        return melees.FirstOrDefault();
    }

    /// <summary>The killer's hands always hold the weapon: re-grab it whenever it is dropped rather than stowed.</summary>
    private static void KeepWeaponInHand()
    {
        if (Weapon == null || PhysGrabber.instance == null) return;
        var equippable = Weapon.GetComponent<ItemEquippable>();
        if (equippable == null) return;

        // The latch is set the first time the weapon is seen equipped or equipping, and stays set
        // until Reset.
        if (equippable.isEquipped || equippable.isEquipping) _stowedOnce = true;
        if (_weaponSeenAt < 0f) _weaponSeenAt = Time.time;
        // For the first seconds after the weapon appears it is left alone, unless it has already been stowed.
        if (!_stowedOnce && Time.time - _weaponSeenAt < 8f) return;
        // While stowed or moving in or out of the pack, the weapon is left to the equip logic.
        if (equippable.isEquipped || equippable.isEquipping || equippable.isUnequipping) return;
        var physGrab = Weapon.GetComponent<PhysGrabObject>();
        // The grab is forced only when the killer is holding something else or nothing.
        if (physGrab != null && PhysGrabber.instance.grabbedPhysGrabObject != physGrab)
            PhysGrabber.instance.OverrideGrab(physGrab, 0.2f, false);
    }

    /// <summary>Whether the weapon is out of the pack rather than stowed or on its way in or out.</summary>
    internal static bool WeaponInHand()
    {
        if (Weapon == null) return false;
        var equippable = Weapon.GetComponent<ItemEquippable>();
        // The weapon counts as in hand only when it is in none of the three equip states.
        return equippable != null && !equippable.isEquipped && !equippable.isEquipping && !equippable.isUnequipping;
    }
}
