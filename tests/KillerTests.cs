// The killer's body, limits, sword, vision, look, map, rescue and inventory, from the plug-in's start.
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Xunit;

namespace Hunted.Tests
{
    /// <summary>
    /// Tests that drive a simulated multiplayer round and check what the plug-in does to the killer
    /// and to the people around him. Each test calls Game() first, which clears the static World
    /// and sets the lobby's killer kind. It then creates avatars and objects, calls World.Level()
    /// to start the round, and advances frames with EngineLoop.Steps, where 60 steps make one
    /// second. The role is read from the room property "Hunted.Killer", which holds a steamID, and
    /// ClientOf changes which player it names. StatsManager's item dictionary, Photon's prefab
    /// table and SemiFunc's input sets are static, so tests write to them directly.
    /// </summary>
    public class KillerTests
    {
        // ---- helpers ----

        /// <summary>A fresh multiplayer game whose lobby picked this kind of killer.</summary>
        private static void Game(KillerKind kind = KillerKind.Skelespawn)
        {
            // World is static, so clearing it first keeps objects and room properties from an
            // earlier test out of this one. The lobby's "Killer" value is the KillerKind cast to
            // int.
            World.Clear();
            World.Game();
            World.Lobby("Killer", (int)kind);
        }

        /// <summary>
        /// Passing false makes the avatar remote, and the room player gives it the actor number
        /// other games would see.
        /// </summary>
        private static PlayerAvatar Remote(string name, string steamId, int actor) =>
            World.Avatar(name, steamId, false, World.RoomPlayer(actor, name));

        /// <summary>Makes this game a client whose room names <paramref name="killer"/> the killer.</summary>
        private static void ClientOf(PlayerAvatar killer)
        {
            // Turning off master client makes this game a client. It then takes the role from the
            // room property set next, which names the killer by steamID rather than by actor
            // number.
            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "Hunted.Killer", killer.steamID } });
        }

        /// <summary>
        /// A single one-channel clip is enough, because the tests only read the pitch, volume and
        /// range of the AudioSource that Play returns.
        /// </summary>
        private static Sound Footsteps() => new Sound { Sounds = new[] { AudioClip.Create("step", 10, 1, 10, false) } };

        /// <summary>The game's melee item, as its item data holds it: a battery sword registered as a room prefab.</summary>
        private static Item SwordItem()
        {
            // Each component here is one the tests read later: the PhotonView for the published
            // ViewID, ItemEquippable for the slot, ItemBattery for energy, ItemAttributes for the
            // icon and ItemMelee for the hurt collider.
            var sword = new GameObject("Item Melee Sword");
            sword.AddComponent<PhotonView>();
            sword.AddComponent<BoxCollider>();
            sword.AddComponent<PhysGrabObject>();
            sword.AddComponent<ItemEquippable>();
            sword.AddComponent<ItemBattery>();
            sword.AddComponent<ItemAttributes>().icon = new Sprite();
            var melee = sword.AddComponent<ItemMelee>();
            melee.hurtCollider = World.Part<HurtCollider>(melee, "Hurt Collider");
            // playerKill starts out true so the energy test can show that the plug-in turns it
            // off.
            melee.hurtCollider.playerKill = true;
            var item = World.Make<Item>("Sword");
            item.itemName = "Sword";
            item.prefab = new PrefabRef { Prefab = sword, ResourcePath = "Items/Item Melee Sword" };
            // The item dictionary entry and the Photon prefab under the same resource path let the
            // plug-in find the melee item and instantiate it as a room object. The test without a
            // sword leaves both out.
            StatsManager.instance.itemDictionary[item.itemName] = item;
            PhotonNetwork.Prefabs[item.prefab.ResourcePath] = EngineLoop.MakePrefab(sword);
            return item;
        }

        /// <summary>
        /// Single throws unless exactly one ItemMelee exists, so every caller also checks that the
        /// sword was spawned once and only once.
        /// </summary>
        private static ItemMelee Weapon() =>
            Object.FindObjectsByType<ItemMelee>(FindObjectsSortMode.None).Single();

        /// <summary>
        /// Spots are numbered from 0 and each gets an icon and a battery part. The Inventory is
        /// made alongside them so that Inventory.instance resolves in the assertions.
        /// </summary>
        private static InventoryUI Slots(int count)
        {
            World.Make<Inventory>("Inventory");
            var ui = World.Make<InventoryUI>("Inventory UI");
            for (int i = 0; i < count; i++)
            {
                var spot = World.Part<InventorySpot>(ui, "Spot " + i);
                spot.inventorySpotIndex = i;
                spot.inventoryIcon = World.Part<Image>(spot, "Icon");
                spot.batteryVisualLogic = World.Part<BatteryVisualLogic>(spot, "Battery");
            }
            return ui;
        }

        private static Camera MainCamera()
        {
            var camera = World.Make<Camera>("Main Camera");
            // The plug-in is given the camera through CameraUtils.MainCamera, so this helper sets
            // that field and needs no camera tag.
            World.Make<CameraUtils>("Camera Utils").MainCamera = camera;
            return camera;
        }

        // ---- body ----

        [Fact]
        public void KillerBodyIsScaledEyesRaisedSoundsPitchedColliderScaledAndMonstersPassed()
        {
            Game();
            World.Make<CameraPosition>("Camera Position");
            var collision = World.Make<PlayerCollision>("Player Collision");
            var killer = World.Avatar("Killer", "26k", true);
            killer.footstepSound = Footsteps();
            var body = World.Part<MeshRenderer>(killer.playerAvatarVisuals, "Body");
            var survivor = Remote("Survivor", "26s", 2);
            var monster = World.Make<EnemyParent>("Monster");
            var monsterBody = monster.gameObject.AddComponent<BoxCollider>();
            World.Level();
            // 90 steps is 1.5 s of game time, long enough for the body changes made after the
            // level starts.
            EngineLoop.Steps(90);

            var scale = Tuning.Killer.Scale;
            Assert.Equal(Vector3.one * scale, killer.playerAvatarVisuals.transform.localScale);
            Assert.Equal(Vector3.one, survivor.playerAvatarVisuals.transform.localScale);
            // The eye offset is the extra height times 1.7. For example, a scale of 1.5 gives 0.5
            // × 1.7 = 0.85.
            Assert.Equal((scale - 1f) * 1.7f, CameraPosition.instance.playerOffset.y, 3);
            Assert.Equal(Vector3.one * scale, collision.transform.localScale);
            var source = killer.footstepSound.Play(killer.transform.position);
            Assert.Equal(Tuning.Killer.SoundPitchMultiplier, source.pitch, 3);
            Assert.Equal(0.5f, source.volume, 3); // his own game hears it at its own volume
            // The Sound's own Pitch stays at 1. The multiplier is applied to each played source
            // and not written back, so it cannot build up over repeated plays.
            Assert.Equal(1f, killer.footstepSound.Pitch);
            // Only the killer's pair with the monster's collider is ignored. Monsters pass through
            // him but still collide with the survivor.
            Assert.Contains((killer.GetComponent<Collider>(), (Collider)monsterBody), Physics.IgnoredPairs);
            Assert.DoesNotContain((survivor.GetComponent<Collider>(), (Collider)monsterBody), Physics.IgnoredPairs);
            // With shadows off, his own game does not show his enlarged body as a shadow; passing
            // the role on must turn them back on.
            Assert.Equal(ShadowCastingMode.Off, body.shadowCastingMode);

            // The role passes to the survivor: this game's camera and body are its own again.
            ClientOf(survivor);
            // 40 steps let the plug-in notice that the room property now names someone else.
            EngineLoop.Steps(40);
            Assert.Equal(Vector3.one, killer.playerAvatarVisuals.transform.localScale);
            // The offset goes back to exactly 0. It is reset, not reduced by the amount it was
            // raised.
            Assert.Equal(0f, CameraPosition.instance.playerOffset.y);
            Assert.Equal(ShadowCastingMode.On, body.shadowCastingMode);
        }

        // ---- what the other players get of a remote killer ----

        [Fact]
        public void SurvivorsHearHimLouderSeeHisAuraAndEyesAndHaveNoSlots()
        {
            Game();
            var ui = World.Make<InventoryUI>("Inventory UI");
            // The three spots have no icons. The assertions below show that for a survivor they
            // are dropped from the list and their groups are faded out.
            for (int i = 0; i < 3; i++) World.Part<InventorySpot>(ui, "Spot " + i).inventorySpotIndex = i;
            var survivor = World.Avatar("Survivor", "2626s", true);
            var killer = Remote("Killer", "2626k", 2);
            killer.footstepSound = Footsteps();
            killer.localCamera = World.Part<PlayerLocalCamera>(killer, "Camera");
            var eyes = killer.playerAvatarVisuals.playerEyes = World.Part<PlayerEyes>(killer.playerAvatarVisuals, "Eyes");
            eyes.eyeLeft = World.Part<MeshRenderer>(eyes, "Eye").transform;
            ClientOf(killer);
            World.Level();
            EngineLoop.Steps(90);

            var source = killer.footstepSound.Play(killer.transform.position);
            Assert.Equal(Tuning.Killer.SoundPitchMultiplier, source.pitch, 3);
            // Both values are the game's base times the plug-in's multipliers: volume 0.5 ×
            // SoundVolumeMultiplier and range 500 × SoundRangeMultiplier. Only other players get
            // these boosts.
            Assert.Equal(0.5f * Tuning.Killer.SoundVolumeMultiplier, source.volume, 3);
            Assert.Equal(500f * Tuning.Killer.SoundRangeMultiplier, source.maxDistance, 3);
            // The aura is a red Light under the remote killer's camera. It is enabled only in
            // other players' games; the look test shows it is off in his own.
            var aura = killer.localCamera.GetComponentInChildren<Light>();
            Assert.True(aura.enabled);
            Assert.Equal(new Color(1f, 0f, 0f), aura.color);
            // A light object is added as a child of his left eye, so survivors also see his eyes.
            Assert.NotNull(eyes.eyeLeft.Find("Hunted Eye Light"));
            Assert.Empty(ui.inventorySpots);
            // All groups, including any the plug-in adds, must end at alpha 0.
            Assert.All(ui.GetComponentsInChildren<CanvasGroup>(), group => Assert.Equal(0f, group.alpha));
        }
    
        // ---- limits ----

        [Fact]
        public void KillerCannotSprintCrouchBeHurtTumbleOrGrabLootCartsMonstersAndHeads()
        {
            Game();
            var killer = World.Avatar("Killer", "27k", true);
            var survivor = Remote("Survivor", "27s", 2);
            World.Level();
            EngineLoop.Steps(30);

            // All three keys are held at once. The assertions show that sprint and crouch are
            // masked for the killer while grab still passes through.
            SemiFunc.inputHeld.UnionWith(new[] { InputKey.Sprint, InputKey.Crouch, InputKey.Grab });
            Assert.False(SemiFunc.InputHold(InputKey.Sprint));
            Assert.False(SemiFunc.InputHold(InputKey.Crouch));
            Assert.True(SemiFunc.InputHold(InputKey.Grab));
            // Neither a 500-point hit nor a direct Death call changes his health of 100 or marks
            // him dead.
            killer.playerHealth.Hurt(500, false);
            killer.playerHealth.Death();
            Assert.Equal(100, killer.playerHealth.health);
            Assert.False(killer.deadSet);
            killer.tumble.TumbleRequest(true, false);
            Assert.False(killer.isTumbling);
            // Sprint held, he walks a second at his pace times a survivor's; his speed is put back after each step.
            var controller = killer.GetComponent<PlayerController>();
            // MoveSpeed is captured before moving, because the plug-in changes it only during each
            // step and restores it afterwards.
            var (from, pace) = (killer.transform.position, controller.MoveSpeed);
            controller.InputDirection = Vector3.forward;
            EngineLoop.Steps(60);
            controller.InputDirection = Vector3.zero;
            // In 60 steps he covers pace × SkelespawnWalkSpeed metres. For example, a pace of 5
            // and a setting of 0.8 give 4 m, within 0.1 m.
            Assert.Equal(pace * HuntedConfig.SkelespawnWalkSpeed.Value, Vector3.Distance(from, killer.transform.position), 0.1f);
            Assert.Equal(pace, controller.MoveSpeed);

            // Each blocked object is put under the kind of parent that should block the grab, so
            // the plug-in must judge an object by where it sits.
            PhysGrabObject Thing(Component under) => World.Part<PhysGrabObject>(under, "Thing");
            var valuable = World.Make<ValuableObject>("Valuable").gameObject.AddComponent<PhysGrabObject>();
            var blocked = new[] { valuable, Thing(World.Make<PhysGrabCart>("Cart")), Thing(World.Make<EnemyRigidbody>("Monster")), Thing(survivor.playerDeathHead) };
            var grabber = killer.GetComponent<PhysGrabber>();
            foreach (var thing in blocked)
            {
                grabber.StartGrabbingPhysObject(thing);
                // The failure message names the parent (or the object itself), so a failure shows
                // which kind was grabbed.
                Assert.False(thing.grabbed, thing.transform.parent?.name ?? thing.name);
            }
            // A plain box is still grabbed, which shows the block applies only to the listed
            // kinds.
            var box = World.Make<PhysGrabObject>("Box");
            grabber.StartGrabbingPhysObject(box);
            Assert.True(box.grabbed);
        }

        // ---- sword ----

        [Fact]
        public void SwordIsSpawnedPublishedEquippedInSlotZeroAndKeptAtItsSize()
        {
            Game();
            SwordItem();
            World.Avatar("Killer", "28k", true);
            World.Level();
            EngineLoop.Steps(20);

            Assert.Contains("Info: Killer weapon spawned: Sword", Plugin.Log);
            var weapon = Weapon();
            // The sword's ViewID is published in the "Hunted.Weapon" room property so other games
            // can find the same object.
            Assert.Equal(weapon.GetComponent<PhotonView>().ViewID, PhotonNetwork.CurrentRoom.CustomProperties["Hunted.Weapon"]);
            Assert.Equal(Vector3.one * Tuning.Sword.Scale, weapon.transform.localScale);
            // Equipping happens later than spawning, so another two seconds pass before the slot
            // is checked.
            EngineLoop.Steps(120);
            var equippable = weapon.GetComponent<ItemEquippable>();
            Assert.True(equippable.isEquipped);
            Assert.Equal(0, equippable.equipSpot);
        }

        [Fact]
        public void WithNoMeleeItemTheSwordIsTriedAgainEveryTwoSeconds()
        {
            Game();
            World.Avatar("Killer", "282k", true);
            World.Level();
            // Counting starts at the current log length, so errors logged by earlier steps are not
            // counted.
            int from = Plugin.Log.Count;
            EngineLoop.Steps(300);

            // 300 steps is five seconds. With retries two seconds apart, three attempts fit in
            // that time, each logging the same error.
            Assert.Equal(3, Plugin.Log.Skip(from).Count(line => line == "Error: No melee item found for the killer's weapon."));
        }

        [Fact]
        public void SwordEnergyDrainsRechargesInTheKillerRoomAndAHitCostsEnergyButNeverKills()
        {
            Game();
            SwordItem();
            var killer = World.Avatar("Killer", "2828k", true);
            World.Level(rooms: true);
            // This point is far from the killer room, so the sword only drains here.
            killer.transform.position = new Vector3(1000f, 0f, 1000f);
            EngineLoop.Steps(20);
            var weapon = Weapon();
            var battery = weapon.GetComponent<ItemBattery>();
            // autoDrain is off because the plug-in drains the battery itself rather than leaving
            // it to the item.
            Assert.False(battery.autoDrain);

            var full = battery.batteryLife;
            EngineLoop.Steps(120);
            var drained = battery.batteryLife;
            Assert.InRange(full - drained, 0.5f, 1.5f); // half the configured rate for 2 s
            // KillerSpawn lies inside the killer room, where the battery recharges.
            killer.transform.position = KillerRoom.KillerSpawn.Value;
            EngineLoop.Steps(30);
            Assert.True(battery.batteryLife > drained);

            var life = battery.batteryLife;
            weapon.StateSwinging();
            // A PvP hit costs exactly EnergyPerSurvivorHit, and playerKill stays false, so the
            // sword cannot kill.
            weapon.EnemyOrPVPSwingHitRPC(true);
            Assert.False(weapon.hurtCollider.playerKill);
            Assert.Equal(life - HuntedConfig.EnergyPerSurvivorHit.Value, battery.batteryLife, 3);
        }

        // ---- vision ----

        [Fact]
        public void KillerSeesOnlySurvivorsInSightAndAHurtOneIsRevealed()
        {
            Game();
            var camera = MainCamera();
            var killer = World.Avatar("Killer", "29k", true);
            var flashlight = World.Part<FlashlightController>(killer, "Flashlight");
            flashlight.PlayerAvatar = killer;
            var seen = Remote("Seen", "29a", 2);
            var unseen = Remote("Unseen", "29b", 3);
            Renderer Body(PlayerAvatar player) => World.Part<MeshRenderer>(player.playerAvatarVisuals, "Body");
            // Label builds a name tag or subtitle wired to a player, and returns the text whose
            // alpha shows whether the killer can see it.
            TextMeshProUGUI Label<T>(PlayerAvatar player) where T : Component
            {
                var label = World.Make<T>(typeof(T).Name + " " + player.playerName);
                var text = label.gameObject.AddComponent<TextMeshProUGUI>();
                if (label is WorldSpaceUIPlayerName name) { name.playerAvatar = player; name.text = text; }
                if (label is WorldSpaceUITTS tts) { tts.playerAvatar = player; tts.text = text; }
                return text;
            }
            var (seenBody, unseenBody) = (Body(seen), Body(unseen));
            var (seenName, unseenName, unseenSubtitle) = (Label<WorldSpaceUIPlayerName>(seen), Label<WorldSpaceUIPlayerName>(unseen), Label<WorldSpaceUITTS>(unseen));
            var killerName = Label<WorldSpaceUIPlayerName>(killer);
            World.Level();
            camera.transform.position = Vector3.up * 1.5f; // looking along +z
            // The seen survivor is 5 m in front of the camera; the unseen one is 5 m behind it.
            seen.transform.position = new Vector3(0f, 0f, 5f);
            unseen.transform.position = new Vector3(0f, 0f, -5f);
            // Both crouch so that standing does not reveal them; only being in sight decides.
            seen.isCrouching = unseen.isCrouching = true;
            EngineLoop.Steps(120); // past the linger of having been seen standing

            // His flashlight is hidden, and his own name stays visible.
            Assert.True(flashlight.hideFlashlight);
            Assert.False(seenBody.forceRenderingOff);
            Assert.True(unseenBody.forceRenderingOff);
            Assert.Equal(1f, seenName.color.a);
            Assert.Equal(0f, unseenName.color.a);
            Assert.Equal(0f, unseenSubtitle.color.a);
            Assert.Equal(1f, killerName.color.a);
            // Dropping health to 60 of 100 marks the survivor as hurt. Within two steps, the one
            // behind him is drawn again and named.
            unseen.playerHealth.UpdateHealthRPC(60, 100, true, false);
            EngineLoop.Steps(2);
            Assert.False(unseenBody.forceRenderingOff);
            Assert.Equal(1f, unseenName.color.a);
        }

        [Fact]
        public void KillersFogFollowsTheSettingsAndHisPictureIsBrightened()
        {
            Game();
            MainCamera();
            var environment = World.Make<EnvironmentDirector>("Environment Director");
            var post = World.Make<PostProcessing>("Post Processing");
            post.colorGrading = new ColorGrading();
            World.Avatar("Killer", "2929k", true);
            World.Level();
            EngineLoop.Steps(10);

            var end = HuntedConfig.KillerFogEnd.Value;
            // The fog start is capped at one metre before the end. For example, a start of 40 with
            // an end of 30 gives (29, 30). The far clip sits one metre past the end.
            Assert.Equal(new Vector2(Mathf.Min(HuntedConfig.KillerFogStart.Value, end - 1), end), environment.fogDistanceOverride);
            Assert.Equal(end + 1f, environment.farClipPlaneOverride);
            Assert.Equal(Tuning.Killer.ExposureBoost, post.colorGrading.postExposure.value);
            Assert.Equal(Tuning.Killer.BrightnessBoost, post.colorGrading.brightness.value);
        }

        // ---- look ----

        [Fact]
        public void KillerWearsTheOutfitWithGlowingEyesHisAuraIsForOthersAndHisHudBarsHidden()
        {
            Game();
            var meta = World.Make<MetaManager>("Meta Manager");
            // Of the two cosmetics offered, only the skeleton ribs remain equipped, even though
            // his own choice was the top hat at index 0.
            meta.cosmeticAssets.Add(World.Make<CosmeticAsset>("Cosmetic - Hat - Top Hat"));
            meta.cosmeticAssets.Add(World.Make<CosmeticAsset>("Cosmetic - Body - Skeleton Ribs"));
            var health = World.Make<HealthUI>("Health UI");
            var energy = World.Make<EnergyUI>("Energy UI");
            var killer = World.Avatar("Killer", "30k", true);
            killer.localCamera = World.Part<PlayerLocalCamera>(killer, "Camera");
            var eyes = killer.playerAvatarVisuals.playerEyes = World.Part<PlayerEyes>(killer.playerAvatarVisuals, "Eyes");
            var eye = World.Part<MeshRenderer>(eyes, "Eye");
            eyes.eyeLeft = eye.transform;
            var material = new Material(Shader.Find("Standard"));
            // The emission starts black, so any red seen afterwards comes from the plug-in.
            material.colors["_EmissionColor"] = Color.black;
            eye.sharedMaterials = new[] { material };
            killer.playerCosmetics.cosmeticEquippedRaw.Add(0);
            killer.playerCosmetics.SetupCosmeticsLogic(new[] { 0 }, false);
            World.Level();
            EngineLoop.Steps(60);

            Assert.Equal(new[] { "Cosmetic - Body - Skeleton Ribs" }, killer.playerCosmetics.cosmeticEquipped.Select(c => c.cosmeticAsset.name));
            // The instanced materials are checked, not the shared ones, for red times EyeGlow.
            Assert.Equal(Color.red * Tuning.Killer.EyeGlow, eye.materials[0].GetColor("_EmissionColor"));
            // His own aura light is off in his game; only others see it.
            Assert.False(killer.localCamera.GetComponentInChildren<Light>().enabled);
            Assert.False(health.gameObject.activeSelf);
            Assert.False(energy.gameObject.activeSelf);
        }

        // ---- map ----

        [Fact]
        public void KillersMapShowsEveryRoomNoValuablesFallenHeadsAndHisZoom()
        {
            Game();
            var map = World.Make<Map>("Map");
            var mapCamera = World.Make<Camera>("Map Camera");
            // The map camera is orthographic, and its size is checked against a base of 5 times
            // KillerZoomOut.
            mapCamera.cullingMask = LayerMask.GetMask("DirtFinderMap");
            mapCamera.orthographic = true;
            var room = World.Make<RoomVolume>("Room");
            room.MapModule = World.Make<MapModule>("Map Module");
            var valuable = World.Make<ValuableObject>("Valuable");
            // A valuable registered before the round leaves no MapValuable after it, and
            // registering it again adds none either.
            map.AddValuable(valuable);
            World.Avatar("Killer", "31k", true);
            var survivor = Remote("Survivor", "31s", 2);
            World.Level();
            EngineLoop.Steps(90);

            Assert.True(room.Explored);
            Assert.Empty(Object.FindObjectsByType<MapValuable>(FindObjectsSortMode.None));
            map.AddValuable(valuable);
            Assert.Empty(Object.FindObjectsByType<MapValuable>(FindObjectsSortMode.None));
            // After the survivor dies, the fallen head is marked seen on the killer's map within
            // one step.
            survivor.PlayerDeath(-1);
            EngineLoop.Step();
            Assert.True(survivor.playerDeathHead.localSeen);
            Assert.Equal(5f * Tuning.Map.KillerZoomOut, mapCamera.orthographicSize, 3);
        }

        // ---- rescue ----

        [Fact]
        public void KillerFloatsBackAfterFallingIntoAHole()
        {
            Game();
            var killer = World.Avatar("Killer", "32k", true);
            var controller = killer.GetComponent<PlayerController>();
            var ground = controller.CollisionController = killer.gameObject.AddComponent<PlayerCollisionController>();
            // Four grounded seconds come before the fall, so a floor position exists to return him
            // to.
            ground.Grounded = true;
            World.Level();
            var floor = killer.transform.position;
            EngineLoop.Steps(240);
            ground.Grounded = false;
            // He is dropped 10 m below that floor and no longer grounded.
            killer.transform.position = floor + Vector3.down * 10f;
            EngineLoop.Steps(300);

            Assert.Contains(Plugin.Log, line => line.StartsWith("Info: The killer fell into a hole"));
            // Within five seconds he ends up within 0.6 m of a point 1.2 m above the floor.
            Assert.InRange(Vector3.Distance(killer.transform.position, floor + Vector3.up * 1.2f), 0f, 0.6f);
        }

        // ---- inventory ----

        [Fact]
        public void KillerHasTwoSlotsAndTheSwordsIconShowsWhileItIsOut()
        {
            Game();
            SwordItem();
            var ui = Slots(3);
            World.Avatar("Killer", "35k", true);
            World.Level();
            EngineLoop.Steps(30);

            // Three spots become two. The third stays in the scene but its group is faded to alpha
            // 0.
            Assert.Equal(2, ui.inventorySpots.Length);
            Assert.Equal(new[] { 1f, 1f, 0f }, ui.GetComponentsInChildren<InventorySpot>().Select(s => s.GetComponent<CanvasGroup>().alpha));
            var icon = Inventory.instance.GetSpotByIndex(0).inventoryIcon;
            // The slot-0 icon is the same sprite object as the sword's icon, drawn in white.
            Assert.Same(Weapon().GetComponent<ItemAttributes>().icon, icon.sprite);
            Assert.Equal(Color.white, icon.color);
        }

        [Fact]
        public void EverseersMaskSlotDrawsItsIconWithItsChargeBars()
        {
            Game(KillerKind.Everseer);
            Slots(2);
            World.Avatar("Killer", "3535k", true);
            World.Level();
            EngineLoop.Steps(30);

            var spot = Inventory.instance.GetSpotByIndex(0);
            Assert.NotNull(spot.inventoryIcon.sprite);
            Assert.True(spot.inventoryIcon.enabled);
            // The mask's slot shows one charge bar per LaserShots and counts as occupied.
            Assert.Equal(HuntedConfig.LaserShots.Value, spot.batteryVisualLogic.bars.Count);
            Assert.Equal(InventorySpot.SpotState.Occupied, spot.currentState);
        }
    }
}
