/*
 * Exercises the survivor side of the plugin through a simulated engine loop: health values the
 * host publishes in room properties, the boost at half health and its sync, sprint stamina
 * scaling, the killer's view of survivors in his room, and chase music with a heartbeat. Each test
 * resets the world, builds avatars and often a level, then advances frames with EngineLoop.Steps.
 * The tests treat 60 steps as one second, so durations are asserted as step counts. SurvivorClient
 * builds the common setup, where the local client is a survivor and another client is the killer,
 * and RoomsLevel and Is support the room and audio checks.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Hunted.Tests
{
    public class SurvivorTests
    {
        [Fact]
        public void HealthIsPublishedFilledOnceRegeneratedAndHalvedOnRevive()
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            World.Avatar("Host", "1", true);
            EngineLoop.Steps(31);
            World.Level();
            EngineLoop.Steps(30);
            // Health is published as maximum and regeneration per second joined by a bar, and the
            // boost as a length in seconds; without overrides these are 100, 0.5 and 5.
            Assert.Equal("100|0.5", PhotonNetwork.CurrentRoom.CustomProperties["Hunted.Health"]);
            Assert.Equal("5", PhotonNetwork.CurrentRoom.CustomProperties["Hunted.Boost"]);

            // A survivor's client applies the host's values to itself.
            var me = SurvivorClient(out _, new Hashtable { { "Hunted.Health", "80|2" } });
            // The host's "80|2" sets both current and maximum health to 80, and 2 becomes the
            // regeneration rate.
            Assert.Equal((80, 80), (me.playerHealth.health, me.playerHealth.maxHealth));

            // Once per level: a hit is not undone, only regenerated at 2 a second.
            me.playerHealth.Hurt(20, false);
            // After 20 steps the 20 damage is still there: the fill at level start is not run
            // again on a hit, and a third of a second at 2 a second gives under one whole point.
            EngineLoop.Steps(20);
            Assert.Equal(60, me.playerHealth.health);
            EngineLoop.Steps(20);
            // Forty steps are about 0.67 s, and at 2 a second that is 1.33, so exactly one point
            // comes back: 61.
            Assert.Equal(61, me.playerHealth.health);

            me.PlayerDeath(-1);
            // A further second after death leaves health at 0, so regeneration does not raise a
            // dead survivor.
            EngineLoop.Steps(60);
            Assert.Equal(0, me.playerHealth.health);
            me.ReviveRPC();
            // A revive gives half of the 80 maximum, 40.
            Assert.Equal(40, me.playerHealth.health);
            // ...and with the boost again.
            Assert.True((double)PhotonNetwork.LocalPlayer.CustomProperties["Hunted.BoostUntil"] > PhotonNetwork.Time);
        }

        [Fact]
        public void BoostAtHalfHealthKeepsStaminaRefusesTumblesTintsAndSyncs()
        {
            // The host's boost length, 2 s, wins over this client's own 5 s.
            var me = SurvivorClient(out _, new Hashtable { { "Hunted.Boost", "2" } });
            // Another client's view of this survivor.
            var copy = World.Avatar("Me (remote)", "1", false, PhotonNetwork.LocalPlayer);
            var controller = me.GetComponent<PlayerController>();

            // No health override is published here, so a hit of 40 leaves health above half and
            // the boost must not start yet.
            me.playerHealth.Hurt(40, false);
            EngineLoop.Steps(2);
            Assert.True(me.playerHealth.health > 50);  // not yet at half: no boost
            controller.EnergyCurrent = 1f;
            EngineLoop.Step();
            // Without the boost, stamina set low is not refilled.
            Assert.Equal(1f, controller.EnergyCurrent);

            // This second hit takes health to half or below, which starts the boost.
            me.playerHealth.Hurt(20, false);
            controller.EnergyCurrent = 1f;
            EngineLoop.Steps(10);
            // While boosted, stamina is refilled to EnergyStart.
            Assert.Equal(controller.EnergyStart, controller.EnergyCurrent);
            me.tumble.TumbleRequest(true, false);
            // While boosted, a tumble request is refused.
            Assert.False(me.isTumbling);
            // The overlay is found by name, so it must keep the name "Hunted Screen Tint".
            var tint = GameObject.Find("Hunted Screen Tint").GetComponent<Image>();
            Assert.True(tint.enabled && tint.color.a > 0f && tint.color.r == 1f && tint.color.b < 0.2f);
            Assert.True((double)PhotonNetwork.LocalPlayer.CustomProperties["Hunted.BoostUntil"] > PhotonNetwork.Time);
            // The remote copy shows the boost through its special material colour, so the state
            // reaches other clients.
            Assert.Equal(new Color(1f, 0.85f, 0.15f), copy.playerHealth.materialSpecialColor);

            // Two seconds, the host's boost length, end the boost: tumbling works again and
            // BoostUntil is reset to 0.
            EngineLoop.Steps(2 * 60);
            me.tumble.TumbleRequest(true, false);
            Assert.True(me.isTumbling);
            Assert.Equal(0d, PhotonNetwork.LocalPlayer.CustomProperties["Hunted.BoostUntil"]);
        }

        [Fact]
        public void SprintWidensStaminaAndSpeedOncePerControllerInALevel()
        {
            // Without a level the values stay at their base: 40 stamina and 4 sprint speed, even
            // with two stamina upgrades.
            var me = SurvivorClient(out _, level: false);
            // Upgrades are keyed by the avatar id "1", the local survivor.
            StatsManager.instance.playerUpgradeStamina["1"] = 2;
            var controller = me.GetComponent<PlayerController>();
            EngineLoop.Steps(10);
            Assert.Equal((40f, 4f), (controller.EnergyStart, controller.SprintSpeed));

            World.Level();
            EngineLoop.Steps(60);
            // 50 + 10 per stamina upgrade; sprint speed times 1.2, once.
            Assert.Equal((70f, 70f), (controller.EnergyStart, controller.EnergyCurrent));
            // The original sprint speed is widened as well, so a reset to the original keeps 4.8.
            // After 60 steps it is still 4.8 and not 5.76, so the factor of 1.2 is applied only
            // once.
            Assert.Equal(4.8f, controller.playerOriginalSprintSpeed, 3);
            Assert.Equal(4.8f, controller.SprintSpeed, 3);
        }

        [Fact]
        public void KillerSeesASurvivorInHisRoomUntilThreeSecondsAfterLeaving()
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            // The map, asset and audio managers give the marker, the x-ray mesh and the sounds a
            // place to be made.
            World.Make<Map>("Map").CustomObject = EngineLoop.MakePrefab(new GameObject("Map Custom"));
            World.Make<AssetManager>("Asset Manager");
            var audio = World.Make<AudioManager>("Audio Manager");
            audio.AudioDefault = new GameObject("Audio Default");
            audio.AudioDefault.AddComponent<AudioSource>();
            audio.SoundsParent = new GameObject("Sounds").transform;
            World.Avatar("Host", "1", true);
            var survivor = World.Avatar("Survivor", "2", false, World.RoomPlayer(2, "Survivor"));
            var body = new GameObject("Body");
            body.transform.SetParent(survivor.playerAvatarVisuals.transform, false);
            // The mesh on the body lets the reveal add a "Hunted Xray" renderer as a child of it.
            body.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            body.AddComponent<MeshRenderer>();
            EngineLoop.Steps(31);  // out of a level first: the last level's killer is cleared
            RoomsLevel();
            EngineLoop.Steps(30);
            var inRoom = World.KillerRoomCentre();
            // Three module widths along x puts the survivor well outside the killer's room.
            var outside = inRoom + new Vector3(3 * LevelGenerator.ModuleWidth * LevelGenerator.TileSize, 0f, 0f);
            survivor.transform.position = outside;
            EngineLoop.Steps(30);
            // No marker is added while the survivor is outside the room.
            Assert.Null(survivor.GetComponent<MapCustom>());

            survivor.transform.position = inRoom;
            EngineLoop.Steps(30);
            var marker = survivor.GetComponent<MapCustom>();
            // Inside the room, the survivor gets a yellow MapCustom marker with an entity, an
            // x-ray copy of the body, a one-shot room alert and a looping hum.
            Assert.True(marker.color == new Color(1f, 1f, 0f) && marker.mapCustomEntity != null);
            Assert.Contains(body.transform.Cast<Transform>(), t => t.name == "Hunted Xray" && t.GetComponent<MeshRenderer>() != null);
            var sounds = audio.SoundsParent.Cast<Transform>().Select(t => t.GetComponent<AudioSource>()).ToList();
            Assert.Contains(sounds, s => s.clip != null && s.clip.name == "Hunted room alert" && s.isPlaying);
            var hum = sounds.Single(s => s.name == "Hunted reveal hum");
            Assert.True(hum.isPlaying && hum.loop);

            // The hum stays on the survivor as he moves, swelling to its volume.
            survivor.transform.position = inRoom + Vector3.forward * 2f;
            // In 90 steps (1.5 s) the hum reaches its volume of 0.2 and follows the visuals to the
            // new position.
            EngineLoop.Steps(90);
            Assert.Equal(survivor.playerAvatarVisuals.transform.position, hum.transform.position);
            Assert.Equal(0.2f, hum.volume, 3);

            // Shown for 3 s after leaving, then gone; the hum fades out and is removed.
            survivor.transform.position = outside;
            // 150 steps (2.5 s) are still inside the 3 s grace. After 60 more (3.5 s in all) the
            // marker and the x-ray are removed.
            EngineLoop.Steps(150);
            Assert.NotNull(survivor.GetComponent<MapCustom>());
            EngineLoop.Steps(60);
            Assert.Null(survivor.GetComponent<MapCustom>());
            Assert.DoesNotContain(body.transform.Cast<Transform>(), t => t.name == "Hunted Xray");
            // Unity's overloaded null comparison stays false until the object is destroyed. The
            // hum is only fading here, and 120 more steps destroy it.
            Assert.True(hum != null && hum.volume < 0.2f);
            EngineLoop.Steps(120);
            Assert.True(hum == null);
        }

        [Fact]
        public void ChaseMusicPlaysWhileTheKillerLooksAndAHeartbeatQuickensAsHeNears()
        {
            var me = SurvivorClient(out var killer);
            var levelMusic = World.Make<LevelMusic>("Level Music").gameObject.AddComponent<AudioSource>();
            levelMusic.Play();
            me.transform.position = Vector3.zero;
            killer.transform.rotation = Quaternion.identity;  // looking away, along +z
            EngineLoop.Steps(30);
            // The three sources are the music track, the heartbeat and the sting, in that order.
            var sources = GameObject.Find("Hunted Chase Music").GetComponents<AudioSource>();
            var (music, beat, sting) = (sources[0], sources[1], sources[2]);
            var stings = sting.oneShots;

            // Places the killer at a distance along z and counts the heartbeats played over 240
            // steps, four seconds.
            int Beats(float distance)
            {
                killer.transform.position = new Vector3(0f, 0f, distance);
                var before = beat.oneShots;
                EngineLoop.Steps(240);
                return beat.oneShots - before;
            }
            // No beat at 30 m, some at 20 m and more at 3 m: the heartbeat has a range under 30 m
            // and quickens as the killer nears.
            Assert.Equal(0, Beats(30f));
            var far = Beats(20f);
            Assert.True(far > 0 && Beats(3f) > far);
            // While the killer looks away, no distance starts the music.
            Assert.False(music.isPlaying);

            // Seen from 5 m: the sting, then the looping track; the level music stops.
            killer.transform.rotation = Quaternion.LookRotation(Vector3.back);
            killer.transform.position = new Vector3(0f, 0f, 5f);
            EngineLoop.Steps(60);
            Assert.True(sting.oneShots == stings + 1 && Is(sting.lastOneShot, "ChaseSting.ogg"));
            Assert.True(music.isPlaying && music.loop && music.volume == 1f && Is(music.clip, "ChaseMusic.ogg"));
            Assert.False(levelMusic.isPlaying);

            // Sight lost: 6 s, then a 3 s fade; seen again, it resumes where it stopped.
            music.time = 0.6f;  // the track has played on
            killer.transform.rotation = Quaternion.identity;
            // Five seconds after sight is lost the music is still at full volume, inside the 6 s
            // hold. Five more, 10 s in all, pass the hold and the 3 s fade, and the music stops.
            EngineLoop.Steps(5 * 60);
            Assert.True(music.isPlaying && music.volume == 1f);
            EngineLoop.Steps(5 * 60);
            Assert.False(music.isPlaying);
            killer.transform.rotation = Quaternion.LookRotation(Vector3.back);
            EngineLoop.Steps(60);
            // Seen again, the track resumes at 0.6 s instead of restarting, and the sting plays a
            // second time.
            Assert.True(music.isPlaying && music.time == 0.6f && sting.oneShots == stings + 2);
        }

        /// <summary>The run's level built from a room module with a level point, generated.</summary>
        private static void RoomsLevel()
        {
            var level = new GameObject("Level").AddComponent<Level>();
            var room = new GameObject("Room");
            room.AddComponent<Module>();
            new GameObject("Level Point").AddComponent<LevelPoint>().transform.SetParent(room.transform, false);
            // The module is registered as a Photon prefab and as the level's module under the same
            // path, so the generator can instantiate it by that path.
            PhotonNetwork.Prefabs["Level/Room"] = EngineLoop.MakePrefab(room);
            level.Modules.Add(new PrefabRef { Prefab = room, ResourcePath = "Level/Room" });
            RunManager.instance.levels.Add(level);
            RunManager.instance.levelCurrent = level;
            var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            generator.Level = level;
            // Steps until the generator reports done. The cap of 600 steps ends the loop if
            // generation stalls instead of hanging the test.
            for (int i = 0; i < 600 && !generator.Generated; i++) EngineLoop.Step();
        }

        /// <summary>Whether the clip was read back from the plug-in's embedded file of that name.</summary>
        private static bool Is(AudioClip clip, string file)
        {
            // Compares the temp-folder file named after the clip plus ".ogg" with the embedded
            // resource "Hunted." plus the file name. A null clip gives false.
            using var resource = Plugin.Instance.GetType().Assembly.GetManifestResourceStream("Hunted." + file);
            var bytes = new MemoryStream();
            resource.CopyTo(bytes);
            return clip != null && File.ReadAllBytes(Path.Combine(Path.GetTempPath(), clip.name + ".ogg")).SequenceEqual(bytes.ToArray());
        }

        /// <summary>A survivor's client: the master (another client) is the killer; the local avatar is a survivor.</summary>
        private static PlayerAvatar SurvivorClient(out PlayerAvatar killer, Hashtable hostPublished = null, bool level = true)
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            // This client is not the master, so the master, player 2, is the killer and the local
            // avatar is a survivor.
            PhotonNetwork.IsMasterClient = false;
            killer = World.Avatar("Killer", "2", false, World.RoomPlayer(2, "Killer"));
            var me = World.Avatar("Me", "1", true);
            me.playerHealth.healthSet = true;
            // The killer's id is published first, then the host's optional overrides, so these
            // overrides take the place of the plugin's own values.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "Hunted.Killer", "2" } });
            PhotonNetwork.CurrentRoom.SetCustomProperties(hostPublished);
            EngineLoop.Steps(31);  // out of a level first: the last level's killer is cleared
            // Passing false for level keeps the client out of a level, so values can be checked
            // before level start.
            if (level)
            {
                World.Level();
                EngineLoop.Steps(30);
            }
            return me;
        }
    }
}
