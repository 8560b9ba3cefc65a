using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// The killer's staff, built on the game's void staff. The host spawns it for him, and every client
/// renames it and colours it purple. It recharges over time, faster in the killer room, and it is kept
/// in his hands. Its shots plant where they hit a wall instead of exploding.
/// </summary>
internal static class KillerStaff
{
    internal const string Name = "Staff of Seeing";
    internal static readonly Color Purple = new(0.65f, 0.15f, 1f);

    /// <summary>Room value holding the staff's view id, so every client knows which object is the staff.</summary>
    private const string StaffKey = "Hunted.Staff";

    /// <summary>
    /// Set while a Spawn coroutine runs, so HostTick never starts a second one alongside it.
    /// </summary>
    private static bool _spawning;
    /// <summary>
    /// Becomes true after the first spawn attempt, even a failed one; from then on a missing staff
    /// must stay missing for two seconds before another spawn.
    /// </summary>
    private static bool _spawnedOnce;
    private static float _missingTimer;

    // Single-player has no replication; whatever the local client last spawned is the wand.
    private static GameObject _offline;

    /// <summary>
    /// The instance that Colour last ran on. Colour multiplies sound volumes in place, so it must
    /// run only once per staff object or the volume would shrink again each time.
    /// </summary>
    private static ItemStaffVoid _coloured;

    internal static ItemStaffVoid Staff { get; private set; }

    internal static void Reset()
    {
        Staff = null;
        _spawning = false;
        _spawnedOnce = false;
        _missingTimer = 0f;
        _offline = null;
        _coloured = null;
        _seenAt = -1f;
        _stowedOnce = false;
    }

    internal static bool IsStaff(GameObject obj) =>
        obj != null && Staff != null && obj == Staff.gameObject;

    /// <summary>
    /// Equipped here means put away in an inventory slot. The staff counts as in hand only when it
    /// is neither equipped nor moving into or out of a slot.
    /// </summary>
    internal static bool InHand
    {
        get
        {
            var equippable = Staff != null ? Staff.GetComponent<ItemEquippable>() : null;
            return equippable != null && !equippable.isEquipped && !equippable.isEquipping && !equippable.isUnequipping;
        }
    }

    /// <summary>Every client colours and renames it; the host spawns and charges it.</summary>
    internal static void Tick(float dt)
    {
        if (!Everseer.IsCurrent) return;
        Resolve();
        if (Staff != null && _coloured != Staff)
        {
            _coloured = Staff;
            Colour(Staff);
        }
        // Runs every tick, not only after colouring, and writes only the fields that differ from
        // Name.
        if (Staff != null) Rename(Staff);

        if (SemiFunc.IsMasterClientOrSingleplayer()) HostTick(dt);

        if (KillerRole.LocalIsKiller)
            KeepInHand();
        else if (Staff != null)
        {
            // Everyone else is kept from grabbing it.
            var phys = Staff.GetComponent<PhysGrabObject>();
            // Topped up to 0.3 s every tick, so the timer never runs out while this holds; a
            // longer timer already set is left alone.
            if (phys is not null && phys.grabDisableTimer < 0.3f) phys.grabDisableTimer = 0.3f;
        }
    }

    /// <summary>Puts the staff away into the local player's inventory.</summary>
    internal static void Stow()
    {
        var equippable = Staff != null ? Staff.GetComponent<ItemEquippable>() : null;
        if (equippable != null && InHand && PhysGrabber.instance != null)
            equippable.RequestEquip(1, PhysGrabber.instance.photonView.ViewID);
    }

    // ----- which object is the staff -----

    private static void Resolve()
    {
        // Keeps the staff already found; a new lookup happens only once Staff reads as null, for
        // example after the object is destroyed.
        if (Staff != null) return;
        if (!SemiFunc.IsMultiplayer())
        {
            Staff = _offline != null ? _offline.GetComponent<ItemStaffVoid>() : null;
            return;
        }
        // A view id of 0 counts as no staff. Spawn stores 0 when the instance has no PhotonView.
        var viewId = RoomSync.Get<int>(StaffKey);
        var view = viewId != 0 ? PhotonView.Find(viewId) : null;
        if (view != null) Staff = view.GetComponent<ItemStaffVoid>();
    }

    // ----- colour and tuning -----

    private static void Colour(ItemStaffVoid staff)
    {
        staff.loadedColor = Purple;

        var gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.black, 0f),
                new GradientColorKey(Purple, 0.6f),
                new GradientColorKey(new Color(0.9f, 0.7f, 1f), 1f)
            },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        staff.emissionGradient = gradient;

        foreach (var particles in staff.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.startColor = Purple;
        }
        foreach (var light in staff.GetComponentsInChildren<Light>(true))
            light.color = Purple;

        // One battery bar per use.
        var battery = staff.GetComponent<ItemBattery>();
        if (battery != null) battery.batteryBars = Tuning.Everseer.WandMaxUses;

        foreach (var sound in new[]
        {
            staff.chargeUpSound, staff.lightning01Sound, staff.castSound, staff.choir01Sound,
            staff.choir02Sound, staff.chargeUpSoundLoop, staff.loadedLowSoundLoop, staff.loadedHighSoundLoop,
            staff.denySound, staff.denySoundUI
        })
        {
            // Scales the clip's volume in place, so a second Colour call on the same staff would
            // lower it again.
            if (sound != null) sound.Volume *= Tuning.Everseer.WandVolume;
        }

        Rename(staff);

        KillerBody.AddItemSounds(staff);
    }

    /// <summary>Gives the staff its own item name.</summary>
    internal static void Rename(ItemStaffVoid staff)
    {
        var attributes = staff.GetComponent<ItemAttributes>();
        if (attributes == null) return;
        if (attributes.cachedItemName != Name) attributes.cachedItemName = Name;
        if (attributes.itemName != Name) attributes.itemName = Name;
    }

    // ----- the host's side of it -----

    private static PlayerAvatar Killer() =>
        SemiFunc.PlayerGetList().FirstOrDefault(p => p != null && KillerRole.IsKiller(p));

    private static void HostTick(float dt)
    {
        var killer = Killer();
        // Until a spawned killer and a generated level exist, the host neither spawns nor charges
        // the staff.
        if (killer == null || !killer.spawned || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return;

        if (Staff == null)
        {
            // The first one at once; a lost one only after it has been missing for two seconds.
            if (!_spawning && (!_spawnedOnce || (_missingTimer += dt) > 2f))
                Hunted.Instance.StartCoroutine(Spawn(killer));
            return;
        }
        _missingTimer = 0f;

        var battery = Staff.GetComponent<ItemBattery>();
        if (battery == null) return;
        // With auto-drain off, the battery changes only through this charge and through casting.
        battery.autoDrain = false;

        var tuning = Tuning.Everseer;
        // The result is percent per second. With 20 s per use and 5 uses: 100 / 20 / 5 = 1 %/s, so
        // each 20 % bar takes 20 s. The divisors are kept at 0.1 s and 1 use at least.
        var percentPerSecond = 100f / Mathf.Max(0.1f, HuntedConfig.StaffSecondsPerUse.Value) / Mathf.Max(1, tuning.WandMaxUses);
        var rate = percentPerSecond * (KillerRoom.Contains(killer.transform.position) ? tuning.WandRoomRechargeMultiplier : 1f);
        // Charging happens only below 100 %.
        if (battery.batteryLife < 100f) battery.ReceiveCharge(rate * dt);
    }

    private static System.Collections.IEnumerator Spawn(PlayerAvatar killer)
    {
        _spawning = true;

        // Takes the first catalogue item whose prefab carries an ItemStaffVoid.
        var staffItem = StatsManager.instance.itemDictionary.Values
            .FirstOrDefault(i => i != null && i.prefab != null && i.prefab.Prefab != null && i.prefab.Prefab.GetComponent<ItemStaffVoid>() != null);
        if (staffItem == null)
        {
            Hunted.Logger.LogError("The game's Void staff was not found, so the Everseer has no wand.");
            _spawning = false;
            // Marked as attempted, so the staff is requested again once it has been missing for
            // two more seconds.
            _spawnedOnce = true;
            yield break;
        }

        // The prefab is prepared before it is instantiated.
        yield return LevelGenerator.Instance.PrefabsPrepare(new[] { staffItem.prefab });

        // Just in front of him, at chest height.
        var spawnAt = killer.transform.position + killer.transform.forward + Vector3.up * 1.2f;
        // A Photon room object belongs to the room rather than to the host's player, so it stays
        // when he leaves.
        var instance = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(staffItem.prefab.ResourcePath, spawnAt, killer.transform.rotation)
            : Object.Instantiate(staffItem.prefab.Prefab, spawnAt, killer.transform.rotation);

        if (instance != null)
        {
            Staff = instance.GetComponent<ItemStaffVoid>();
            // Set in every mode, but Resolve reads it only in single-player.
            _offline = instance;
            RoomSync.Set(StaffKey, instance.GetComponent<PhotonView>()?.ViewID ?? 0);
            Hunted.Logger.LogInfo($"The Everseer's wand spawned: {staffItem.itemName}");

            // Asks a few times for it to go into his inventory, until it is equipped.
            var equippable = instance.GetComponent<ItemEquippable>();
            // Up to three equip requests, 1.5 s apart. They stop once the staff is equipped or
            // equipping, or once the item or the killer is gone.
            for (var attempt = 0; attempt < 3 && equippable != null && killer != null; attempt++)
            {
                yield return new WaitForSeconds(1.5f);
                if (equippable == null || equippable.isEquipped || equippable.isEquipping) break;
                equippable.RequestEquip(1, killer.photonView.ViewID);
            }
        }

        // Both flags are cleared only after the equip attempts, so no second spawn can start
        // during them.
        _spawning = false;
        _spawnedOnce = true;
    }

    // ----- holding it, once he has it -----

    private static float _seenAt = -1f;
    private static bool _stowedOnce;

    /// <summary>
    /// For the local killer, forces a grab of the staff whenever it is out of his inventory, after
    /// the grace period below.
    /// </summary>
    private static void KeepInHand()
    {
        if (Staff == null || PhysGrabber.instance == null) return;
        var equippable = Staff.GetComponent<ItemEquippable>();
        if (equippable == null) return;

        // Only once it has been equipped at least once, or eight seconds after it was first seen.
        if (equippable.isEquipped || equippable.isEquipping) _stowedOnce = true;
        if (_seenAt < 0f) _seenAt = Time.time;
        if (!_stowedOnce && Time.time - _seenAt < 8f) return;

        // A staff in the inventory is left there.
        if (!InHand) return;
        var physObject = Staff.GetComponent<PhysGrabObject>();
        if (physObject != null && PhysGrabber.instance.grabbedPhysGrabObject != physObject)
            PhysGrabber.instance.OverrideGrab(physObject, 0.2f, false);
    }

    // ----- the shot --------------------------------------------------------------------------

    private static readonly HashSet<SlowProjectile> Shots = new();

    /// <summary>
    /// Tells whether a projectile came from the staff. The first time, it strips the shot's explosion,
    /// area effect, hit prefab and hurt collider, and colours it purple.
    /// </summary>
    internal static bool IsShot(SlowProjectile shot)
    {
        if (shot.spawner == null || !IsStaff(shot.spawner)) return false;

        // Add is true only on the first call for a projectile, so the stripping runs once per
        // shot.
        if (Shots.Add(shot))
        {
            shot.useExplosion = false;
            shot.useAreaOfEffect = false;
            shot.prefabToInstantiateOnHit = new PrefabRef();
            if (shot.hurtCollider != null) shot.hurtCollider.gameObject.SetActive(false);
            foreach (var particles in shot.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                main.startColor = Purple;
            }
            foreach (var light in shot.GetComponentsInChildren<Light>(true)) light.color = Purple;
            // Destroyed shots are pruned only when a new shot is added.
            Shots.RemoveWhere(s => s == null);
        }
        return true;
    }

    /// <summary>
    /// Sweeps a ray from where the shot last was to where it is now, so it cannot pass through a thin
    /// wall between steps. On a hit it plants there and the shot is destroyed on every client.
    /// </summary>
    internal static void ShotMoved(SlowProjectile shot)
    {
        // Only the host sweeps. Other clients learn of the hit through the DestroyRPC.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || shot.destroyed) return;

        var from = shot.lastPosition;
        var to = shot.transform.position;
        var travel = to - from;
        // Moves under 1 cm (0.0001 squared) are skipped without advancing lastPosition, so small
        // steps add up until they cross that distance.
        if (travel.sqrMagnitude < 0.0001f) return;

        var mask = LayerMask.GetMask("Default");
        // The ray reaches 0.2 m beyond the step to catch a wall just ahead. Only the Default layer
        // is tested, and triggers are ignored.
        if (Physics.Raycast(from, travel.normalized, out var hit, travel.magnitude + 0.2f, mask, QueryTriggerInteraction.Ignore))
        {
            PlantedEyes.Plant(hit.point, hit.normal);
            if (SemiFunc.IsMultiplayer())
                shot.photonView.RPC("DestroyRPC", RpcTarget.All, hit.point, true);
            else
                shot.DestroyRPC(hit.point, true, default);
            return;
        }
        // Advanced only after a miss; a hit destroys the shot instead.
        shot.lastPosition = to;
    }
}

/// <summary>
/// Patches the game's void staff and its projectile for the killer's staff only: camera pitch,
/// charge shake and charge impact, light, screen arrow, the shot's collision and hurt checks,
/// and the killer's grabbing while the staff is out.
/// </summary>
[HarmonyPatch]
internal static class KillerStaffPatches
{
    /// <summary>Pitches the camera straight up, except while casting.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemStaffVoid), "SetCameraPitch")]
    private static void SetCameraPitch_Postfix(ItemStaffVoid __instance)
    {
        if (!KillerStaff.IsStaff(__instance.gameObject)) return;
        // Except while casting, pitch is -90 and look-up progress is 1.
        __instance.cameraPitch = __instance.currentState == ItemStaffVoid.State.Casting ? 0f : -90f;
        __instance.lookUpProgress = __instance.currentState == ItemStaffVoid.State.Casting ? 0f : 1f;
    }

    // No charge shake for this staff.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemStaffVoid), "UpdateChargeShake")]
    private static bool UpdateChargeShake_Prefix(ItemStaffVoid __instance) =>
        !KillerStaff.IsStaff(__instance.gameObject);

    // No charge impact for this staff.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemStaffVoid), "ChargeImpact")]
    private static bool ChargeImpact_Prefix(ItemStaffVoid __instance) =>
        !KillerStaff.IsStaff(__instance.gameObject);

    /// <summary>Scales the staff's light and turns its white light a soft purple.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemStaffVoid), "OverrideLightAndCrystal", [typeof(Color), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float)])]
    private static void OverrideLight_Prefix(ItemStaffVoid __instance, ref Color _color, ref float _intensity)
    {
        if (!KillerStaff.IsStaff(__instance.gameObject)) return;
        _intensity *= Tuning.Everseer.WandFlash;
        // Only exactly white is replaced; any other colour passes through unchanged.
        if (_color == Color.white) _color = new Color(0.85f, 0.7f, 1f);
    }

    /// <summary>Hides the staff's screen arrow.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemStaffVoid), "Update")]
    private static void StaffUpdate_Postfix(ItemStaffVoid __instance)
    {
        if (KillerStaff.IsStaff(__instance.gameObject) && __instance.screenArrow != null && __instance.screenArrow.gameObject.activeSelf)
            __instance.screenArrow.gameObject.SetActive(false);
    }

    /// <summary>Replaces the staff shot's own collision check with the swept one.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SlowProjectile), "CollisionCheck")]
    private static bool CollisionCheck_Prefix(SlowProjectile __instance)
    {
        // Returning false skips the game's own check for staff shots; every other projectile runs
        // it as usual.
        if (!KillerStaff.IsShot(__instance)) return true;
        KillerStaff.ShotMoved(__instance);
        return false;
    }

    /// <summary>
    /// Staff shots never run the game's hurt handling, for players or for anything else.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SlowProjectile), "OnHurtPlayer")]
    private static bool OnHurtPlayer_Prefix(SlowProjectile __instance) => !KillerStaff.IsShot(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SlowProjectile), "OnHurtOther")]
    private static bool OnHurtOther_Prefix(SlowProjectile __instance) => !KillerStaff.IsShot(__instance);

    /// <summary>While the staff is out, the local killer cannot let go of it.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.ReleaseObject))]
    private static bool ReleaseObject_Prefix(PhysGrabber __instance)
    {
        // Only the local killer's grabber is affected, and only while the staff is in hand.
        if (!__instance.isLocal || !KillerRole.IsKiller(__instance.playerAvatar)) return true;
        if (KillerStaff.Staff == null || !KillerStaff.InHand) return true;
        return __instance.grabbedPhysGrabObject != KillerStaff.Staff.GetComponent<PhysGrabObject>();
    }

    /// <summary>While the staff is out, the local killer can grab nothing but the staff.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.StartGrabbingPhysObject))]
    private static bool StartGrabbing_Prefix(PhysGrabber __instance, PhysGrabObject _physGrabObject)
    {
        if (!__instance.isLocal || !KillerRole.IsKiller(__instance.playerAvatar)) return true;
        if (KillerStaff.Staff == null || !KillerStaff.InHand) return true;
        // A null target is refused, so nothing but the staff can be grabbed.
        return _physGrabObject != null && _physGrabObject == KillerStaff.Staff.GetComponent<PhysGrabObject>();
    }
}
