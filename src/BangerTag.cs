/*
 * Gives the killer a stock of bomber heads that refills over time and is drawn in the second
 * inventory slot. On the killer's client, slot presses and the interact key go through
 * OnSlotPressed and LocalTick, which spend a use and ask the host to put a head in hand, or to let
 * it go, either by a direct call or by a reliable Photon event. The host finds or spawns the head
 * in Acquire, marks it through its BangerTag and broadcasts the held flag, so every client's tag
 * and the killer's _heldBang agree. Once released, each host Tick steers the head toward the
 * nearest player who is not the killer, through Drive and Think. Near that player it lights its
 * fuse; if it never does, it explodes after a time limit. All state is static, so Init must run
 * once for events to be heard, and Reset must run between rounds.
 */
using System.Linq;
using UnityEngine;

namespace Hunted
{
    /// <summary>Marks a bomber head and tracks its state, client side too.</summary>
    internal class BangerTag : MonoBehaviour
    {
        /// <summary>
        /// Set by the host in Acquire and never cleared there, so Acquire only reuses heads whose
        /// flag is still false.
        /// </summary>
        internal bool Summoned;               // it has been handed to the killer once
        /// <summary>
        /// Written on every client by ApplyHeld. HostTick, KeepOthersOff, CollectThreats and
        /// IsHeldBody all read it.
        /// </summary>
        internal bool Held;                   // the killer is holding it
        /// <summary>
        /// Set on the host only, in HostRelease. From then on HostTick hands the head to Drive each
        /// frame.
        /// </summary>
        internal bool Thrown;
        internal Vector3 SummonPosition;      // where it was put in the killer's hands
        /// <summary>
        /// The Time.time of the release. Drive measures the self-destruct limit from this value.
        /// </summary>
        internal float ThrownAt;
    }

    /// <summary>
    /// The killer's bomber heads, shown in the second inventory slot.
    ///
    /// Uses recharge over time and one is spent whenever a head is taken out. A taken-out head is
    /// held by the killer until it is dropped; from then on the host walks it toward the nearest
    /// player that is not the killer, lights its fuse close to them, and blows it up after a
    /// while if it never got there.
    /// </summary>
    internal static class Banger
    {
        /// <summary>
        /// Passed as Photon instantiation data when a head is spawned as a room object in
        /// multiplayer.
        /// </summary>
        internal const string Marker = "Hunted.Banger";
        /// <summary>
        /// Photon custom event codes for this feature. They must differ from every other event code
        /// raised in the same room, or OnEvent would act on foreign payloads.
        /// </summary>
        private const byte TakeOutEvent = 77;
        private const byte HeldEvent = 78;
        private const byte ReleaseEvent = 79;

        /// <summary>
        /// Every head seen this round, without duplicates. Destroyed entries are pruned at the
        /// start of each Tick.
        /// </summary>
        private static readonly System.Collections.Generic.List<EnemyBang> Known = new System.Collections.Generic.List<EnemyBang>();

        // Uses left, refilled over time. Starts full.
        private static float _uses;
        /// <summary>
        /// False until the killer's first LocalTick of a round. That tick fills _uses to the
        /// maximum, so Reset only has to clear this flag.
        /// </summary>
        private static bool _usesReady;
        private static bool _held;
        /// <summary>
        /// The head currently in the killer's hands as this client knows it. It stays null from
        /// TakeOut until the host's held announcement arrives through ApplyHeld.
        /// </summary>
        private static EnemyBang _heldBang;
        /// <summary>
        /// Debounce for slot presses, counted down in LocalTick. A press while it is above zero is
        /// swallowed.
        /// </summary>
        private static float _cooldown;
        private static Sprite _icon;
        // Set while a head is instantiated locally.
        internal static bool SpawningHead;

        // The host's side.
        private static EnemyBang _hostHeld;       // the one in the killer's hands
        /// <summary>
        /// True while the Acquire coroutine runs. It stops a second take-out from starting a
        /// parallel acquisition.
        /// </summary>
        private static bool _acquiring;
        /// <summary>
        /// Records a release that arrived while a head was still being acquired, so Acquire can
        /// release it as soon as it is placed.
        /// </summary>
        private static bool _releaseRequested;
        /// <summary>
        /// Makes the missing-prefab error appear once per round, because Reset clears it.
        /// </summary>
        private static bool _loggedMissing;

        internal static bool Holding
        {
            get { return _held; }
        }

        internal static void Init()
        {
            // Subscribes once to all Photon events. Calling this twice would run OnEvent twice for
            // each event.
            Photon.Pun.PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        // Drops whatever a previous round left behind.
        internal static void Reset()
        {
            _usesReady = false;
            _held = false;
            _heldBang = null;
            _cooldown = 0;
            Known.Clear();
            _hostHeld = null;
            _acquiring = false;
            _releaseRequested = false;
            _loggedMissing = false;
        }

        /// <summary>
        /// Ignores duplicates, so it may be called more than once for the same head.
        /// </summary>
        internal static void Register(EnemyBang bang)
        {
            if (!Known.Contains(bang))
            {
                Known.Add(bang);
            }
        }

        // --- Meter and hold (local) --------------------------------------------------------------

        internal static void Tick(float dt)
        {
            // Does nothing unless the mode is on, a killer is known and the current killer kind is
            // Skelespawn.
            if (!KillerRole.ModeActive || KillerRole.KillerSteamId == null || KillerKinds.Current != KillerKind.Skelespawn)
            {
                return;
            }

            // Destroyed Unity objects compare equal to null, so this removes heads that were
            // destroyed since the last tick.
            Known.RemoveAll(b => b == null);

            // Thrown bangs are the host's to move
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Runs before the local part, so on a host that is also the killer the carried
                // head is held fast before the grab is renewed.
                HostTick();
            }

            if (KillerRole.LocalIsKiller)
            {
                LocalTick(dt);
            }
            else
            {
                // Nobody else may grab a head the killer is holding
                KeepOthersOff();
            }
        }

        private static void LocalTick(float dt)
        {
            // The meter is a float. Whole units are spendable, and the fraction is shown as
            // recharge.
            int max = Tuning.Banger.MaxUses;
            if (!_usesReady)
            {
                _usesReady = true;
                _uses = max;
            }

            PlayerController player = PlayerController.instance;
            if (player == null)
            {
                return;
            }

            // The seconds-per-use setting is clamped to at least 0.1, which caps the refill at 10
            // uses per second before the room multiplier. For example, 20 seconds per use outside
            // the killer's room gives 0.05 uses per second, so an empty use refills in 20 seconds.
            float rate = (1f / Mathf.Max(0.1f, HuntedConfig.BomberSecondsPerUse.Value)) * (KillerRoom.Contains(player.transform.position) ? Tuning.Banger.RoomRechargeMultiplier : 1f);
            // The refill is clamped at the maximum, so idle time never banks extra uses.
            _uses = Mathf.Min(max, _uses + (rate * dt));
            _cooldown -= dt;

            if (!_held)
            {
                return;
            }

            // Interact drops the held head. The return skips the grab override for this frame
            // because the head is no longer held locally.
            if (SemiFunc.InputDown(InputKey.Interact))
            {
                Drop();
                return;
            }

            // Keeps the held head in the killer's grab
            EnemyRigidbody rb = _heldBang != null && _heldBang.enemy != null ? _heldBang.enemy.Rigidbody : null;
            // The grab is renewed for only 0.1 seconds at a time, so it lapses on its own once
            // this stops running, for example after a drop or a despawn.
            if (rb != null && rb.physGrabObject != null && PhysGrabber.instance != null && _heldBang.enemy.EnemyParent.Spawned)
            {
                PhysGrabber.instance.OverrideGrab(rb.physGrabObject, 0.1f, false);
            }
        }

        // --- Inventory slot (capturing patch) ---------------------------------------------------

        internal static bool OnSlotPressed(int index)
        {
            // Returns true for presses it leaves alone and false for presses it handles itself.
            if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller || KillerKinds.Current != KillerKind.Skelespawn)
            {
                return true;
            }
            // Pressing any other slot while holding a head drops it, and the press still goes
            // through.
            if (index != 1)
            {
                if (_held)
                {
                    Drop();
                }
                return true;
            }

            if (_cooldown > 0)
            {
                return false;
            }
            // For example, a second press 0.1 seconds after the first finds _cooldown still at
            // about 0.15 and is ignored.
            _cooldown = 0.25f;

            if (_held)
            {
                Drop();
            }
            else if (_uses >= 1f)
            {
                TakeOut();
            }
            else
            {
                // Out of uses: the slot is pinged as feedback and nothing is spent.
                InventorySpot spot = Inventory.instance?.GetSpotByIndex(1);
                spot?.Ping(10f, 20f, 0.2f);
            }
            return false;
        }

        private static void TakeOut()
        {
            // Without a main camera there is no spawn point, so no use is spent.
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            // The use is spent here on the client, before the host has placed anything.
            _uses -= 1f;
            _held = true;
            // Cleared until the host's held announcement names the new head.
            _heldBang = null;

            // Puts a weapon in hand away into the first slot
            ItemEquippable weapon = KillerWeapon.Weapon != null ? KillerWeapon.Weapon.GetComponent<ItemEquippable>() : null;
            if (KillerWeapon.Held && weapon != null && !weapon.isEquipped && PhysGrabber.instance != null)
            {
                // Stows an unequipped weapon the killer is holding into slot 0, so the hands are
                // free for the head.
                weapon.RequestEquip(0, PhysGrabber.instance.photonView.ViewID);
            }

            // The head is asked for 2 units in front of the camera.
            Vector3 position = cam.transform.position + (cam.transform.forward * 2.0f);
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HostTakeOut(position);
            }
            else
            {
                // Sent reliably and only to the master client, which handles it in OnEvent.
                Photon.Pun.PhotonNetwork.RaiseEvent(TakeOutEvent, new object[] { position }, new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.MasterClient }, ExitGames.Client.Photon.SendOptions.SendReliable);
            }
        }

        private static void Drop()
        {
            // Local state is cleared at once. The host later announces the release, and ApplyHeld
            // then clears the same fields again.
            _held = false;
            _heldBang = null;

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HostRelease();
            }
            else
            {
                // The release carries no payload. The host knows which head it holds from
                // _hostHeld.
                Photon.Pun.PhotonNetwork.RaiseEvent(ReleaseEvent, null, new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.MasterClient }, ExitGames.Client.Photon.SendOptions.SendReliable);
            }
        }

        // --- Threat reflex (detector tick) -------------------------------------------------------

        // Held heads are left out
        internal static void CollectThreats(System.Collections.Generic.List<(Vector3 position, bool imminent)> into)
        {
            // Clears the list first, so the caller can reuse one list every tick.
            into.Clear();
            foreach (EnemyBang bang in Known)
            {
                if (bang == null || bang.enemy == null || bang.enemy.EnemyParent == null || !bang.enemy.EnemyParent.Spawned)
                {
                    continue;
                }
                BangerTag tag = bang.GetComponent<BangerTag>();
                if (tag != null && tag.Held)
                {
                    continue;
                }
                // A head counts as imminent when its fuse is lit or it is in the Fuse or Inspect
                // state, the same test Drive uses for lit.
                into.Add((bang.transform.position, bang.fuseActive || bang.currentState == EnemyBang.State.Fuse || bang.currentState == EnemyBang.State.Inspect));
            }
        }

        /// <summary>
        /// Runs on every client except the killer's. Topping up the grab-disable timer to 0.3 each
        /// tick keeps a held head ungrabbable for as long as it stays held.
        /// </summary>
        private static void KeepOthersOff()
        {
            foreach (EnemyBang bang in Known)
            {
                BangerTag tag = bang != null ? bang.GetComponent<BangerTag>() : null;
                PhysGrabObject grab = tag != null && tag.Held && bang.enemy != null && bang.enemy.Rigidbody != null ? bang.enemy.Rigidbody.physGrabObject : null;
                if (grab != null && grab.grabDisableTimer < 0.3f)
                {
                    grab.grabDisableTimer = 0.3f;
                }
            }
        }

        // --- The little head ---------------------------------------------------------------------

        internal static void DrawSlot(InventorySpot spot)
        {
            // Only the killer's slot at index 1, and only while that slot holds no real item,
            // shows the head meter.
            if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller || KillerKinds.Current != KillerKind.Skelespawn
                || spot.inventorySpotIndex != 1 || spot.CurrentItem != null)
            {
                return;
            }

            if (!spot.IsOccupied())
            {
                // The empty slot is marked Occupied so the icon and bars show.
                spot.currentState = InventorySpot.SpotState.Occupied;
            }

            Sprite icon = Icon();
            // The sprite is set only when it differs or the icon is hidden, which avoids resetting
            // it every call.
            if (icon != null && spot.inventoryIcon != null && (spot.inventoryIcon.sprite != icon || !spot.inventoryIcon.enabled))
            {
                spot.SetEmoji(icon);
            }

            BatteryVisualLogic logic = spot.batteryVisualLogic;
            if (logic == null)
            {
                return;
            }

            int max = Tuning.Banger.MaxUses;
            if (!logic.gameObject.activeSelf)
            {
                logic.gameObject.SetActive(true);
            }
            // Cancels a running or finished outro so the bars stay visible.
            if (logic.doOutro || logic.targetScale == 0)
            {
                logic.ResetOutro();
            }

            // With no item battery, the bar count is rebuilt to the maximum number of uses
            // whenever it differs. Otherwise the bars are updated only when the ready count
            // changes.
            if (logic.itemBattery == null && logic.bars.Count != max)
            {
                logic.batteryBars = max;
                logic.BatteryBarsSet();
                logic.BatteryBarsUpdate(Ready(), true);
            }
            else if (logic.currentBars != Ready())
            {
                logic.BatteryBarsUpdate(Ready(), true);
            }

            // Shows that it is still recharging
            if (_uses < max)
            {
                // While the meter is below the maximum, the battery charge is overridden to 0.2 to
                // show that it is still recharging.
                logic.OverrideBatteryCharge(0.2f);
            }
        }

        private static int Ready()
        {
            // Counts whole uses. The 0.0001 absorbs float error, so 1.99995 reads as 2, while 2.7
            // floors to 2. The clamp keeps the result between 0 and the maximum.
            return Mathf.Clamp(Mathf.FloorToInt(_uses + 0.0001f), 0, Tuning.Banger.MaxUses);
        }

        private static Sprite Icon()
        {
            // The sprite is cached after the first successful load. A failed load leaves _icon
            // null, so the next call tries again.
            if (_icon != null)
            {
                return _icon;
            }
            try
            {
                // Reads the PNG embedded in this assembly's resources.
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Hunted.BangerIcon.png"))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // image.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.filterMode = FilterMode.Bilinear;
                    if (!ImageConversion.LoadImage(texture, bytes))
                    {
                        return null;
                    }
                    // A center pivot with 100 pixels per unit.
                    _icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (System.Exception ex)
            {
                // A failure is logged and the method returns null, so the slot simply shows no
                // icon.
                Hunted.Logger.LogWarning("Could not load the bomber head icon: " + ex.Message);
            }
            return _icon;
        }

        // --- Carrying it (host side) -------------------------------------------------------------

        private static void OnEvent(ExitGames.Client.Photon.EventData data)
        {
            // Take-out and release are acted on only by the master client. The held event is
            // applied on every client.
            switch (data.Code)
            {
                case TakeOutEvent:
                    // The payload must be an object array whose first item is the Vector3 spawn
                    // position. Anything else is ignored.
                    if (SemiFunc.IsMasterClientOrSingleplayer() && data.CustomData is object[] takeOut && takeOut.Length > 0 && takeOut[0] is Vector3 position)
                    {
                        HostTakeOut(position);
                    }
                    break;
                case ReleaseEvent:
                    if (SemiFunc.IsMasterClientOrSingleplayer())
                    {
                        HostRelease();
                    }
                    break;
                case HeldEvent:
                    // The payload is the head's PhotonView ID and the held flag. Views that are
                    // not found, or that carry no EnemyBang, are ignored.
                    if (data.CustomData is object[] held && held.Length > 1 && held[0] is int viewId && held[1] is bool isHeld)
                    {
                        Photon.Pun.PhotonView view = Photon.Pun.PhotonView.Find(viewId);
                        EnemyBang banger = view != null ? view.GetComponent<EnemyBang>() : null;
                        if (banger != null)
                        {
                            ApplyHeld(banger, isHeld);
                        }
                    }
                    break;
            }
        }

        private static void Announce(EnemyBang bang, bool held)
        {
            if (SemiFunc.IsMultiplayer())
            {
                // In multiplayer the event goes to all clients, the sender included, so the host's
                // own tag is also updated through OnEvent.
                Photon.Pun.PhotonNetwork.RaiseEvent(HeldEvent, new object[] { bang.photonView.ViewID, held }, new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.All }, ExitGames.Client.Photon.SendOptions.SendReliable);
            }
            else
            {
                // In single player there is no network, so the change is applied directly.
                ApplyHeld(bang, held);
            }
        }

        private static void ApplyHeld(EnemyBang bang, bool held)
        {
            // The tag is updated on every client so KeepOthersOff and CollectThreats see the same
            // state.
            BangerTag tag = bang.GetComponent<BangerTag>();
            if (tag != null)
            {
                tag.Held = held;
            }
            // Only the killer's client tracks which head is in hand.
            if (!KillerRole.LocalIsKiller)
            {
                return;
            }
            if (held)
            {
                _heldBang = bang;
            }
            else if (_heldBang == bang)
            {
                _heldBang = null;
                _held = false;
            }
        }

        // Per frame: carried ones are held fast, thrown ones hunt
        private static void HostTick()
        {
            foreach (EnemyBang bang in Known)
            {
                BangerTag tag = bang != null ? bang.GetComponent<BangerTag>() : null;
                if (bang == null || tag == null || !bang.enemy.EnemyParent.Spawned)
                {
                    continue;
                }
                if (tag.Held)
                {
                    EnemyRigidbody rb = bang.enemy.Rigidbody;
                    // The overrides last only 0.2 seconds and are renewed each host frame, so they
                    // lapse soon after the head is released.
                    rb.OverrideMountedGrab(0.2f);
                    if (rb.physGrabObject != null)
                    {
                        rb.physGrabObject.OverrideGrabStrength(Tuning.Banger.HoldStrength, 0.2f);
                        rb.physGrabObject.OverrideTorqueStrength(Tuning.Banger.HoldTorque, 0.2f);
                    }
                }
                else if (tag.Thrown)
                {
                    Drive(bang, tag);
                }
            }
        }

        private static void HostTakeOut(Vector3 position)
        {
            // At most one head can be held or being acquired at a time. Later requests are
            // ignored.
            if (_hostHeld != null || _acquiring)
            {
                return;
            }
            _acquiring = true;
            _releaseRequested = false;
            // The coroutine runs on the plugin instance, so it needs frames to finish. _acquiring
            // stays true until it ends.
            Hunted.Instance.StartCoroutine(Acquire(position));
        }

        // Puts one in the killer's hands, spawning one first if the round has none to reuse.
        private static System.Collections.IEnumerator Acquire(Vector3 position)
        {
            // Reuses a head from this round that has never been summoned and is not currently
            // spawned before spawning a new one.
            EnemyBang banger = Known.FirstOrDefault(b => b != null && b.GetComponent<BangerTag>() is BangerTag tag && !tag.Summoned && !b.enemy.EnemyParent.Spawned);

            if (banger == null)
            {
                // Spawning a new head needs the game's Bang enemy prefab, found through the enemy
                // director's tiers.
                PrefabRef bangRef = FindRef("Enemy - Bang");
                if (bangRef == null)
                {
                    if (!_loggedMissing)
                    {
                        // The flag is set just after, so this error appears once per round.
                        Hunted.Logger.LogError("Bomber heads: the game's Bang monster was not found, so the killer has none.");
                    }
                    _loggedMissing = true;
                    _acquiring = false;
                    yield break;
                }
                // The director prefab is looked up only when no director exists yet.
                PrefabRef directorRef = EnemyBangDirector.instance == null ? FindRef("Enemy - Bang Director") : null;

                // Prepares the needed prefabs before any instantiation and waits for that to
                // finish.
                yield return LevelGenerator.Instance.PrefabsPrepare(directorRef != null ? new[] { directorRef, bangRef } : new[] { bangRef }, null, null);

                if (directorRef != null && EnemyBangDirector.instance == null)
                {
                    Spawn(directorRef, position);
                }
                GameObject clone = Spawn(bangRef, position);
                banger = clone != null ? clone.GetComponentInChildren<EnemyBang>(true) : null;
                EnemyParent parent = clone != null ? clone.GetComponent<EnemyParent>() : null;
                if (banger == null || parent == null)
                {
                    _acquiring = false;
                    yield break;
                }

                // Marks setup as done on the new parent, and EnemyTeleported places the enemy at
                // the requested position.
                parent.SetupDone = true;
                Enemy enemy = clone.GetComponentInChildren<Enemy>();
                if (enemy != null)
                {
                    enemy.EnemyTeleported(position);
                }

                float wait = 0f;
                // Waits for the parent to stop reporting Spawned, giving up after about five
                // seconds of frames.
                while (parent.Spawned && wait < 5f)
                {
                    yield return null;
                    wait += Time.deltaTime;
                }

                // Wait for the director to exist too
                while (EnemyBangDirector.instance == null || !EnemyBangDirector.instance.setup)
                {
                    yield return null;
                }
            }

            BangerTag tag = banger.GetComponent<BangerTag>();
            if (tag == null)
            {
                _acquiring = false;
                yield break;
            }
            tag.SummonPosition = position;
            tag.Summoned = true;
            tag.Held = true;
            tag.Thrown = false;
            // Resets the parent's despawn timer to 0.
            banger.enemy.EnemyParent.DespawnedTimer = 0;
            _hostHeld = banger;
            _acquiring = false;
            // The killer's client, and every other client, learn of the held head only through
            // this announcement.
            Announce(banger, true);
            Hunted.Logger.LogDebug($"Bomber head in the killer's hands at {position}");

            // A drop that came in while acquiring is applied now, so the head arrives already
            // thrown.
            if (_releaseRequested)
            {
                HostRelease();
            }
        }

        private static void HostRelease()
        {
            if (_hostHeld == null)
            {
                // Thrown before the head arrived - it still comes, and then it is loose
                if (_acquiring)
                {
                    _releaseRequested = true;
                }
                return;
            }
            BangerTag tag = _hostHeld.GetComponent<BangerTag>();
            if (tag != null)
            {
                // Moves the head from held to thrown and starts the self-destruct clock.
                tag.Held = false;
                tag.Thrown = true;
                tag.ThrownAt = Time.time;
            }
            // Announces the release before clearing _hostHeld, because Announce needs the head's
            // view.
            Announce(_hostHeld, false);
            _hostHeld = null;
        }

        internal static void OnSleep(EnemyBang bang)
        {
            // Only the host's currently held head is affected. It is let go and announced as
            // released but not marked as thrown, so Drive does not pick it up.
            if (bang == _hostHeld)
            {
                _hostHeld = null;
                Announce(bang, false);
            }
        }

        // --- The game's monster ------------------------------------------------------------------

        private static PrefabRef FindRef(string name)
        {
            EnemyDirector director = EnemyDirector.instance;
            if (director == null)
            {
                return null;
            }
            // Scans all three difficulty tiers and returns the first match.
            foreach (System.Collections.Generic.List<EnemySetup> tier in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
            {
                foreach (EnemySetup setup in tier)
                {
                    if (setup == null || setup.spawnObjects == null)
                    {
                        continue;
                    }
                    foreach (PrefabRef prefab in setup.spawnObjects)
                    {
                        // Matches the final path segment, so "Enemy - Bang" does not match a path
                        // ending in "/Enemy - Bang Director".
                        if (prefab != null && prefab.ResourcePath != null && prefab.ResourcePath.EndsWith("/" + name))
                        {
                            return prefab;
                        }
                    }
                }
            }
            return null;
        }

        private static GameObject Spawn(PrefabRef prefab, Vector3 position)
        {
            if (SemiFunc.IsMultiplayer())
            {
                // In multiplayer the head is a room object carrying Marker as instantiation data,
                // so it is not tied to the host's player.
                return Photon.Pun.PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, Quaternion.identity, 0, new object[] { Marker });
            }
            // SpawningHead is true only during the local Instantiate call. The finally block
            // clears it even if Instantiate throws.
            SpawningHead = true;
            try
            {
                return Object.Instantiate(prefab.Prefab, position, Quaternion.identity);
            }
            finally
            {
                SpawningHead = false;
            }
        }

        private static bool Closest(Vector3 from, out Quarry quarry)
        {
            quarry = default;
            // Compares squared distances to avoid square roots. Because of the >= test, a tie
            // keeps the player found first.
            float best = float.MaxValue;
            bool found = false;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                // Disabled players and the killer are never chosen.
                if (player == null || player.isDisabled || KillerRole.IsKiller(player))
                {
                    continue;
                }
                float squared = (player.transform.position - from).sqrMagnitude;
                if (squared >= best)
                {
                    continue;
                }
                best = squared;
                found = true;
                // The vision point is raised 0.25 units for a standing player and left as is for a
                // crawling one.
                quarry = new Quarry(player.transform.position, player.PlayerVisionTarget.VisionTransform.position + (player.isCrawling ? Vector3.zero : Vector3.up * 0.25f), player.isCrawling);
            }
            return found;
        }

        /// <summary>
        /// The chosen player: the feet position that Drive and Think measure against, the eye-level
        /// point, and whether the player is crawling.
        /// </summary>
        private readonly struct Quarry
        {
            internal readonly Vector3 Position;
            internal readonly Vector3 Vision;
            internal readonly bool Crawling;
            internal Quarry(Vector3 position, Vector3 vision, bool crawling)
            {
                Position = position;
                Vision = vision;
                Crawling = crawling;
            }
        }

        // Steers the director for a head: a held one keeps its destination where it is, a thrown
        // one sends the director after the nearest player.
        internal static void Think(EnemyBang bang)
        {
            EnemyBangDirector director = EnemyBangDirector.instance;
            BangerTag tag = bang.GetComponent<BangerTag>();
            // Runs only on the host, with a director that exists and is set up, and only for a
            // spawned head that has a tag.
            if (director == null || tag == null || !director.setup || !SemiFunc.IsMasterClientOrSingleplayer() || !bang.enemy.EnemyParent.Spawned)
            {
                return;
            }

            // The body is where the head really is
            EnemyRigidbody rb = bang.enemy.Rigidbody;
            Vector3 position = rb != null ? rb.transform.position : bang.transform.position;

            // A head that is held or not yet thrown keeps the director idle and pins its
            // destination slot to the body, so it is not sent anywhere. The index check guards
            // against a slot the director does not have.
            if (!tag.Thrown)
            {
                director.currentState = EnemyBangDirector.State.Nothing;
                if (bang.directorIndex >= 0 && bang.directorIndex < director.destinations.Count)
                {
                    director.destinations[bang.directorIndex] = position;
                }
                return;
            }

            if (!Closest(position, out Quarry quarry))
            {
                return;
            }
            // A target off the walkable mesh is treated like a crawling one
            bool crawling = quarry.Crawling || !UnityEngine.AI.NavMesh.SamplePosition(quarry.Position, out _, 0.5f, -1);

            // Sets the director to its Retreat state with the quarry's position and vision point
            // as the attack targets.
            director.currentState = EnemyBangDirector.State.Retreat;
            director.attackPosition = quarry.Position;
            director.attackVisionPosition = quarry.Vision;
            director.playerTargetCrawling = crawling;
        }

        // Walks a thrown head toward its quarry at the killer's pace.
        private static void Drive(EnemyBang banger, BangerTag tag)
        {
            EnemyRigidbody rb = banger.enemy.Rigidbody;
            Vector3 position = rb != null ? rb.transform.position : banger.transform.position;
            if (!Closest(position, out Quarry quarry))
            {
                return;
            }

            // Came to rest somewhere off the walkable mesh
            UnityEngine.AI.NavMeshAgent agent = banger.enemy.NavMeshAgent.Agent;
            // A head that has landed off the mesh is warped to the nearest walkable point within
            // 1.5 units. If none is that close, it is left where it is.
            if (agent != null && !agent.isOnNavMesh && UnityEngine.AI.NavMesh.SamplePosition(position, out UnityEngine.AI.NavMeshHit hit, 1.5f, -1))
            {
                agent.Warp(hit.position);
            }

            PlayerController killer = PlayerController.instance;
            // Uses the killer's base move speed, or 2 if that is unknown, scaled by the walk-speed
            // setting. For example, 3 × 1.0 gives a speed of 3 and an acceleration of 12, renewed
            // for 0.25 seconds each frame.
            float speed = (killer != null && killer.playerOriginalMoveSpeed > 0f ? killer.playerOriginalMoveSpeed : 2f) * HuntedConfig.KillerWalkSpeed;
            banger.enemy.NavMeshAgent.OverrideAgent(speed, speed * 4f, 0.25f);

            // Lights its fuse once close to its quarry
            bool lit = banger.fuseActive || banger.currentState == EnemyBang.State.Fuse || banger.currentState == EnemyBang.State.Inspect;
            // The fuse is lit only from Idle or Patrol, and only within the ignite distance of the
            // quarry. The return keeps the same frame from also checking the self-destruct timer.
            if (!lit && (banger.currentState == EnemyBang.State.Idle || banger.currentState == EnemyBang.State.Patrol)
                && Vector3.Distance(position, quarry.Position) <= Tuning.Banger.IgniteDistance)
            {
                banger.UpdateState(EnemyBang.State.Fuse);
                return;
            }

            // A head that was never lit explodes once the self-destruct time since release has
            // passed. A lit head is left to its own fuse.
            if (!lit && Time.time - tag.ThrownAt >= Tuning.Banger.SelfDestructSeconds)
            {
                Explode(banger);
            }
        }

        private static void Explode(EnemyBang banger)
        {
            if (SemiFunc.IsMultiplayer())
            {
                // The explosion is shown on every client through the RPC. The state change and
                // despawn then run only on the host.
                banger.photonView.RPC("ExplodeRPC", Photon.Pun.RpcTarget.All);
            }
            else
            {
                banger.ExplodeRPC();
            }
            banger.UpdateState(EnemyBang.State.Destroy);
            banger.stateImpulse = false;
            banger.enemy.EnemyParent.Despawn();
        }

        // Any head, carried or loose
        internal static bool IsBanger(Component component)
        {
            return component != null && component.GetComponent<BangerTag>() != null;
        }

        // Whether a grabbed body is a carried head
        internal static bool IsHeldBody(PhysGrabObject grab)
        {
            // Walks up to the enemy parent and then down to its EnemyBang, so a grab on any body
            // part of the head is recognised.
            EnemyParent parent = grab.GetComponentInParent<EnemyParent>();
            EnemyBang banger = parent != null ? parent.GetComponentInChildren<EnemyBang>(true) : null;
            BangerTag tag = banger != null ? banger.GetComponent<BangerTag>() : null;
            return tag != null && tag.Held;
        }
    }
}
