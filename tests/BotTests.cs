using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Hunted.Tests
{
    public class BotTests : System.IDisposable
    {
        // Other tests' rounds have no bots, no walls and a Skelespawn.
        public void Dispose()
        {
            PhotonNetwork.IsMasterClient = true;
            World.Lobby("Bots", 0);
            World.Lobby("Killer", 0);
            Physics.Geometry.Clear();
        }

        [Fact]
        public void LobbyBotsSpawnAsAvatarsKeptOutOfRealPlayerLists()
        {
            var host = BotRound(2, out var ann);

            Assert.Contains(Plugin.Log, line => line == "Info: Spawned 2 bot avatar(s).");
            Assert.Equal(2, PhotonNetwork.CurrentRoom.CustomProperties["Hunted.Bots"]);
            var bots = Bots();
            Assert.Equal(new[] { "Bot 1", "Bot 2" }, bots.Select(b => b.playerName).OrderBy(n => n));
            Assert.All(bots, b => Assert.False(b.photonView.IsMine));
            Assert.All(bots, b => Assert.True(b.spawned));
            Assert.NotNull(GameObject.Find("Hunted Bot 1 Mind"));
            Assert.NotNull(GameObject.Find("Hunted Bot 2 Mind"));

            // The killer is a real player; the stats, the photon-player lookup and the camera,
            // throttle and voice lists see real players only.
            Assert.Equal(host.steamID, KillerRole.KillerSteamId);
            StatsManager.instance.PlayersAddAll();
            Assert.Equal(new[] { "1", "2" }, StatsManager.instance.playerNames.Keys.OrderBy(k => k));
            Assert.Null(SemiFunc.PlayerAvatarGetFromPhotonPlayer(null));
            Assert.Same(ann, SemiFunc.PlayerAvatarGetFromPhotonPlayer(ann.photonView.Owner));
            SemiFunc.NetworkThrottleViewpointsTick();
            Assert.Equal(2, SemiFunc.networkViewpoints.Count);
            var voice = host.gameObject.AddComponent<PlayerVoiceChat>();
            voice.playerAvatar = host;
            voice.VoiceTargetPlayersTick();
            Assert.Equal(new[] { ann }, voice.voiceTargets);
        }

        [Fact]
        public void BotHealthDamageDeathReviveAndBoostRunOnTheHost()
        {
            BotRound(1, out _);
            var bot = Bots().Single();
            var health = bot.playerHealth;
            var max = health.maxHealth;
            Assert.Equal(max, health.health);

            // The game's own Hurt would skip a view that is not ours.
            health.Hurt(10, false);
            Assert.Equal(max - 10, health.health);
            health.Heal(5);
            Assert.Equal(max - 5, health.health);

            // Down to the boost threshold: boosted.
            health.Hurt(max / 2, false);
            EngineLoop.Steps(5);
            Assert.Contains(Plugin.Log, line => line == "Debug: Boost seen on Bot 1 (local: False).");

            health.Hurt(max, false);
            Assert.True(bot.deadSet);
            Assert.Contains(Plugin.Log, line => line == $"Info: Bot 1 took {max} damage: 0/{max} left.");

            bot.ReviveRPC();
            Assert.Equal(max / 2, health.health);
            Assert.Contains(Plugin.Log, line => line == "Info: Bot 1 was revived.");
        }

        [Fact]
        public void BotStateReachesClientsThroughEvent82()
        {
            BotRound(1, out _);
            var bot = Bots().Single();
            PhotonNetwork.Sent.Clear();
            EngineLoop.Steps(10);
            var data = (object[])PhotonNetwork.Sent.Last(e => e.Code == 82).CustomData;
            // Slot, position, rotation, flags (32: grounded), velocity.
            Assert.Equal(5, data.Length);
            Assert.Equal(0, data[0]);
            Assert.Equal(bot.clientPosition, data[1]);
            Assert.IsType<Quaternion>(data[2]);
            Assert.Equal(32, (int)data[3] & 32);

            // A client applies a packet of that form to the bot with that slot.
            PhotonNetwork.IsMasterClient = false;
            data[1] = new Vector3(7f, 0f, 3f);
            data[3] = 1 | 16 | 32;
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 82, CustomData = data });
            Assert.Equal(new Vector3(7f, 0f, 3f), bot.clientPosition);
            Assert.True(bot.isCrouching && bot.isMoving && bot.isGrounded);
        }

        [Fact]
        public void BotScavengesAValuableAndBringsItToAnExtractionPoint()
        {
            var point = BotRound(1, out _, () =>
            {
                World.Make<RoundDirector>("Round Director");
                World.Valuable(new Vector3(8f, 0f, 0f), 1500f);
                World.Valuable(new Vector3(-8f, 0f, 0f), 1500f);
                return ExtractionPointAt(new Vector3(0f, 0f, 20f));
            });
            var valuables = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);

            EngineLoop.Steps(60 * 60);

            // The host opened the point; the load is extracted there.
            Assert.Contains(Plugin.Log, line => line.StartsWith("Info: Bot 1 brought a valuable ($1500) to an extraction point"));
            Assert.All(valuables, valuable => Assert.True(valuable == null));
            Assert.Equal(ExtractionPoint.State.Complete, point.currentState);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BotRunsFromTheKillerAndFromMonsters(bool monster)
        {
            BotRound(1, out _, () => LevelPoints(20f));
            var bot = Bots().Single();
            Transform danger;
            if (monster)
            {
                danger = World.Monster(Vector3.zero).transform;
            }
            else
            {
                danger = KillerEyes(Vector3.zero, Vector3.left);
            }
            danger.position = bot.clientPosition + new Vector3(4f, 1.5f, 0f);
            var logged = Plugin.Log.Count;

            // It runs, out of a monster's 7 m reach, and well away from the killer, within 3 s.
            EngineLoop.Steps(60 * 3);

            Assert.Contains(Plugin.Log.Skip(logged), line => line == (monster
                ? "Debug: Bot 1 runs from a bomber head or monster." : "Debug: Bot 1 was spotted and runs."));
            Assert.True(Vector3.Distance(bot.clientPosition, danger.position) > 8f);
        }

        [Fact]
        public void BotFetchesADeadPlayersHeadToAnExtractionPoint()
        {
            var point = BotRound(1, out var ann, () =>
            {
                World.Make<RoundDirector>("Round Director");
                return ExtractionPointAt(new Vector3(0f, 0f, 20f));
            });
            var head = ann.playerDeathHead;
            head.gameObject.AddComponent<Rigidbody>();
            head.physGrabObject = head.gameObject.AddComponent<PhysGrabObject>();
            head.roomVolumeCheck = head.gameObject.AddComponent<RoomVolumeCheck>();
            ann.transform.position = new Vector3(6f, 0f, 0f);
            ann.PlayerDeath(-1);

            EngineLoop.Steps(60 * 30);

            Assert.Contains(Plugin.Log, line => line == "Info: Bot 1 picked up the head of Ann.");
            Assert.Contains(Plugin.Log, line => line == "Info: Bot 1 brought the head of Ann to an extraction point.");
            Assert.True(ExtractionPatches.InZone(point, head.transform.position));
        }

        [Fact]
        public void BotEscapesToTheTruckOnceThePointsAreDone()
        {
            var truck = BotRound(1, out _, () =>
            {
                World.Make<RoundDirector>("Round Director");
                ExtractionPointAt(new Vector3(0f, 0f, 20f));
                return TruckAt(new Vector3(-15f, 0f, 0f));
            });
            var bot = Bots().Single();
            EngineLoop.Steps(60);
            Assert.False(bot.RoomVolumeCheck.inTruck);

            RoundDirector.instance.extractionPointsCompleted = 1;
            EngineLoop.Steps(60 * 20);

            Assert.True(bot.RoomVolumeCheck.inTruck);
        }

        [Fact]
        public void BotHidesInTheGamesHidingPlaceWhenItHearsTheKillerComingUnseen()
        {
            // A floor, the game's hide trigger over it 4 m behind the bot, a nearer one 1.5 m behind
            // with a post where a hider would lie, a wall in front, the killer 16 m off behind the wall.
            var killer = BotRound(1, out _, () =>
            {
                Solid(new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
                Solid(new Vector3(0f, 1.5f, 5f), new Vector3(6f, 3f, 0.3f));
                foreach (var z in new[] { -4f, -1.5f })
                {
                    var trigger = new GameObject("Hide Trigger") { layer = LayerMask.NameToLayer("HideTriggers") }.AddComponent<BoxCollider>();
                    trigger.isTrigger = true;
                    trigger.transform.position = new Vector3(0f, 0.4f, z);
                    trigger.size = new Vector3(1.5f, 0.8f, 1.5f);
                }
                Solid(new Vector3(0.2f, 0.5f, -1.5f), new Vector3(0.2f, 1f, 0.2f));
                return KillerEyes(new Vector3(0f, 1.5f, 16f), Vector3.back);
            });
            var bot = Bots().Single();

            // The killer walks up to 9 m at 3 m/s, then stands.
            while (killer.position.z > 9f)
            {
                killer.position += Vector3.back * (3f * Time.deltaTime);
                EngineLoop.Step();
            }
            EngineLoop.Steps(60 * 4);

            Assert.True(Vector3.Distance(bot.clientPosition, new Vector3(0f, 0.03f, -4f)) < 0.3f);
            Assert.True(bot.isCrawling);
        }

        [Fact]
        public void BotDestroysAPlantedEyeInFrontOfIt()
        {
            // The Everseer stands 25 m off, turned away, so the bot faces it; a pillar 6 m ahead, off that line.
            BotRound(1, out _, () =>
            {
                World.Lobby("Killer", 1);
                World.EnemySetups();
                World.Items();
                Solid(new Vector3(1.5f, 1.5f, 6f), new Vector3(0.5f, 3f, 0.5f));
                return KillerEyes(new Vector3(0f, 1.5f, 25f), Vector3.forward);
            });
            // The staff's shot hits the pillar and plants an eye there.
            var shot = new GameObject("Shot");
            shot.transform.position = new Vector3(1.5f, 1.5f, 3f);
            shot.AddComponent<PhotonView>();
            var projectile = shot.AddComponent<SlowProjectile>();
            projectile.spawner = Object.FindObjectsByType<ItemStaffVoid>(FindObjectsSortMode.None).Single().gameObject;
            for (int i = 0; i < 20 && projectile != null; i++)
            {
                projectile.transform.position += Vector3.forward * 0.5f;
                EngineLoop.Step();
            }
            var eye = GameObject.Find("Hunted Planted Eye 1");
            Assert.NotNull(eye);
            PhotonNetwork.Sent.Clear();

            EngineLoop.Steps(60 * 12);

            Assert.True(eye == null);
            Assert.Contains(PhotonNetwork.Sent, e => e.Code == 84);
        }

        // ---- helpers ----

        /// <summary>
        /// A round of the host and Ann with the lobby's Bots slider set to <paramref name="bots"/> and
        /// the game's player prefab, a generated level, then a second.
        /// </summary>
        private static PlayerAvatar BotRound(int bots, out PlayerAvatar ann) => BotRound(bots, out ann, () => PlayerAvatar.instance);

        /// <summary>... with <paramref name="scene"/> built before the level generates; returns what it returns.</summary>
        private static T BotRound<T>(int bots, out PlayerAvatar ann, System.Func<T> scene)
        {
            (_, ann) = World.Round(players: 2);
            World.Lobby("Bots", bots);
            World.PlayerPrefab();
            var built = scene();
            World.Level();
            EngineLoop.Steps(60);
            return built;
        }

        /// <summary>An extraction point with its area and its room volume, a 4 m box.</summary>
        private static ExtractionPoint ExtractionPointAt(Vector3 at)
        {
            var go = new GameObject("Extraction Point");
            go.transform.position = at;
            var point = go.AddComponent<ExtractionPoint>();
            point.extractionArea = new GameObject("Extraction Area");
            point.extractionArea.transform.SetParent(go.transform, false);
            var room = new GameObject("Room Volume");
            room.transform.SetParent(go.transform, false);
            room.AddComponent<RoomVolume>().Extraction = true;
            room.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
            point.roomVolume = room;
            return point;
        }

        /// <summary>Level path points on a ring around the origin.</summary>
        private static int LevelPoints(float radius)
        {
            for (var angle = 0; angle < 360; angle += 45)
            {
                var point = World.Make<LevelPoint>("Level Point");
                point.transform.position = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
            }
            return 8;
        }

        /// <summary>A truck room, a 6 m box, with its level point.</summary>
        private static RoomVolume TruckAt(Vector3 at)
        {
            var room = World.Make<RoomVolume>("Truck Room");
            room.Truck = true;
            room.transform.position = at;
            room.gameObject.AddComponent<BoxCollider>().size = new Vector3(6f, 4f, 6f);
            var point = World.Make<LevelPoint>("Truck Point");
            point.Truck = true;
            point.transform.position = at;
            return room;
        }

        /// <summary>The killer (the host) sees through the main camera, here placed and turned.</summary>
        private static Transform KillerEyes(Vector3 at, Vector3 look)
        {
            var eyes = World.Make<Camera>("Main Camera");
            World.Make<CameraUtils>("Camera Utils").MainCamera = eyes;
            eyes.transform.SetPositionAndRotation(at, Quaternion.LookRotation(look));
            return eyes.transform;
        }

        /// <summary>A solid box that rays hit.</summary>
        private static void Solid(Vector3 at, Vector3 size)
        {
            var box = new GameObject("Solid").AddComponent<BoxCollider>();
            box.transform.position = at;
            box.size = size;
            Physics.Geometry.Add(box);
        }

        private static PlayerAvatar[] Bots() =>
            GameDirector.instance.PlayerList.Where(p => p != null && p.playerName.StartsWith("Bot ")).ToArray();
    }
}
