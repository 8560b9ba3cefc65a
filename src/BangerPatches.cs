using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Harmony patches for the banger enemy. The banger rides EnemyBang: we let the vanilla FSM do its
/// job and bolt ours on. These hooks add a tunable fuse, hold off reactions while held, and send the
/// banger back to where it was summoned instead of where EnemyDirector would put it.
/// </summary>
[HarmonyPatch]
internal static class BangerPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyBang), "Awake")]
    static void BangAwake_Postfix(EnemyBang __instance)
    {
        // && binds tighter than ||. Either the local spawn flag is set, or the PhotonView's first
        // instantiation datum is the banger marker string.
        bool spawnedAsBanger = Banger.SpawningHead
            || __instance.GetComponent<PhotonView>() is { InstantiationData: { Length: > 0 } data }
            && data[0] is string s && s == Banger.Marker;

        if (!spawnedAsBanger)
            return;

        if (__instance.GetComponent<BangerTag>() == null)
            __instance.gameObject.AddComponent<BangerTag>();

        Banger.Register(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyParent), "Spawn")]
    static bool Spawn_Prefix(EnemyParent __instance)
    {
        // Runs for EVERY parent: only ours opts out.
        EnemyBang bang = __instance.GetComponentInChildren<EnemyBang>(true);
        BangerTag tag = bang != null ? bang.GetComponent<BangerTag>() : null;
        // Tagged bangers skip vanilla Spawn until Summoned is set; every other parent spawns as
        // usual.
        return tag == null || tag.Summoned;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    static void Despawn_Postfix(EnemyParent __instance)
    {
        EnemyBang bang = __instance.GetComponentInChildren<EnemyBang>(true);
        BangerTag tag = bang != null ? bang.GetComponent<BangerTag>() : null;
        if (tag == null) return;

        tag.Summoned = false;
        tag.Thrown = false;
        // Held must be read before it is cleared, or OnSleep would never run.
        if (tag.Held) Banger.OnSleep(bang);
        tag.Held    = false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SemiFunc), "EnemySpawn")]
    static bool EnemySpawn_Prefix(Enemy enemy, ref bool __result)
    {
        // Ours goes back exactly where it was summoned.
        EnemyBang bang = enemy.GetComponentInChildren<EnemyBang>(true);
        BangerTag tag = bang != null ? bang.GetComponent<BangerTag>() : null;
        if (tag == null) return true;

        // Returning false skips vanilla spawn-point selection, and __result reports the spawn as
        // done.
        enemy.TeleportPosition = tag.SummonPosition;
        enemy.EnemyTeleported(tag.SummonPosition);
        enemy.EnemyParent.firstSpawnPointUsed = true;
        __result = true;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyBang), "UpdateState")]
    static bool UpdateState_Prefix(EnemyBang __instance, EnemyBang.State _state)
    {
        BangerTag tag = __instance.GetComponent<BangerTag>();
        // While held, any switch to a state other than Attack, Idle or Investigate is dropped.
        return tag == null || !tag.Held
            || _state == EnemyBang.State.Attack || _state == EnemyBang.State.Idle || _state == EnemyBang.State.Investigate;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyBang), "OnVision")]
    static bool OnVision_Prefix(EnemyBang __instance)
    {
        BangerTag tag = __instance.GetComponent<BangerTag>();
        return tag == null || !tag.Held;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyBang), "Update")]
    static void Update_Prefix(EnemyBang __instance) => Banger.Think(__instance);

    /// <summary>
    /// Line of sight for banger attacks: from the head to the director's attack position,
    /// against the Default layer only, ignoring triggers.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyBang), "VisionBlocked")]
    static bool VisionBlocked_Prefix(EnemyBang __instance, ref bool __result)
    {
        if (!Banger.IsBanger(__instance) || EnemyBangDirector.instance == null)
            return true;

        var rb = __instance.enemy.Rigidbody;
        // Falls back to the transform when there is no Rigidbody. Both ends are raised by the same
        // 0.15.
        Vector3 head = (rb != null ? rb.transform.position : __instance.transform.position) + Vector3.up * 0.15f;
        Vector3 target = EnemyBangDirector.instance.attackPosition + Vector3.up * 0.15f;

        // Linecast is true on a hit, meaning sight is blocked.
        __result = Physics.Linecast(head, target, LayerMask.GetMask("Default"),
            QueryTriggerInteraction.Ignore);
        return false;
    }

    /// <summary>
    /// Drive the fuse from our timer: add the difference to vanilla's increment this frame,
    /// so the fuse runs out after Tuning.Banger.FuseSeconds.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyBang), "FuseLogic")]
    static void FuseLogic_Postfix(EnemyBang __instance)
    {
        if (!__instance.fuseActive || !Banger.IsBanger(__instance))
            return;

        // The 0.5 s floor caps the speed-up at 30x.
        float fuseSeconds = Mathf.Max(0.5f, Tuning.Banger.FuseSeconds);
        // Vanilla adds deltaTime/15 a frame, so adding deltaTime/15 * (15/F - 1) makes the total
        // deltaTime/F. For example, F = 30 gives -0.5, and the fuse fills in 30 s instead of 15 s.
        float deficit = 15f / fuseSeconds - 1f;             // < 0 when we're slower

        // Clamp01 keeps the lerp inside 0..1 when a large frame step overshoots.
        __instance.fuseLerp = Mathf.Clamp01(__instance.fuseLerp
                                            + Time.deltaTime / 15f * deficit);
    }

    /// <summary>
    /// Tune the blast only when it came from a banger.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ParticleScriptExplosion), "Spawn")]
    static void Explosion_Prefix(ParticleScriptExplosion __instance,
                                 Vector3 position, float size,
                                 ref int damage, ref int enemyDamage)
    {
        if (!Banger.IsBanger(__instance))
            return;

        // Rounds to whole damage. For example, 10 * 1.5 gives 15.
        damage      = Mathf.RoundToInt(damage      * Tuning.Banger.DamageMultiplier);
        enemyDamage = Mathf.RoundToInt(enemyDamage * Tuning.Banger.DamageMultiplier);
    }

    // ------------------------------------------------------------ inventory slot input

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventorySpot), "HandleInput")]
    static bool HandleInput_Prefix(InventorySpot __instance)
        => Banger.OnSlotPressed(__instance.inventorySpotIndex);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventorySpot), "Update")]
    static void SpotUpdate_Postfix(InventorySpot __instance) => Banger.DrawSlot(__instance);
}
