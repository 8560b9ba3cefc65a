/*
 * Checks the plugin's settings and menus. Settings take their defaults from the embedded
 * Defaults.json, are clamped on reload, and tuning values are read from Tuning.json. A client
 * adopts the host's published settings only while in the room, and the host checks the build each
 * player publishes. On the menu side, it checks the main menu's buttons, look and music, hosting
 * straight into a lobby, and the host-only lobby panel and start rule. Static state is shared
 * through Plugin.Instance, its config file, LobbyOptions and Photon, so each test restores what it
 * changes, inside finally blocks where an assertion could fail first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using MenuLib.MonoBehaviors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Hunted.Tests
{
    public class SettingsAndMenuTests
    {
        [Fact]
        public void SettingsTakeDefaultsClampAndAreWritten()
        {
            var config = Plugin.Instance.Config;
            var defaults = Resource("Hunted.Defaults.json");
            var written = File.ReadAllText(Path.Combine(Plugin.ConfigFolder, "Fernwood.Hunted.cfg"));

            // Every bound setting has its default from Defaults.json, and the file holds it.
            Assert.Equal(defaults.Properties().Sum(section => ((JObject)section.Value).Count), config.Keys.Count);
            foreach (var section in defaults.Properties())
                foreach (var key in ((JObject)section.Value).Properties())
                {
                    var entry = config[new ConfigDefinition(section.Name, key.Name)];
                    // ToObject converts the JSON value to the setting's own type, so the boxed
                    // values compare equal; a JSON integer would otherwise not equal an int.
                    Assert.Equal(key.Value.ToObject(entry.SettingType), entry.BoxedValue);
                    // The written file holds each key as "name = serialized value".
                    Assert.Contains(key.Name + " = " + entry.GetSerializedValue(), written);
                }

            // A value out of its range in the file is clamped when the file is read.
            var maxHealth = config[new ConfigDefinition("Survivor", "MaxHealth")];
            var minutes = config[new ConfigDefinition("Extraction", "TimeLimitMinutes")];
            try
            {
                // 9999 lies above MaxHealth's range and 0 below TimeLimitMinutes' range; on reload
                // they become 500 and 2.
                File.WriteAllText(config.ConfigFilePath, "[Survivor]\nMaxHealth = 9999\n[Extraction]\nTimeLimitMinutes = 0\n");
                config.Reload();
                Assert.Equal(500, maxHealth.BoxedValue);
                Assert.Equal(2, minutes.BoxedValue);
            }
            finally
            {
                // The original text is restored and reloaded even if an assertion fails, so later
                // tests see the defaults again.
                File.WriteAllText(config.ConfigFilePath, written);
                config.Reload();
            }

            // A setting without a default stops the start loudly.
            Assert.Throws<InvalidOperationException>(() => ConfigDefaults.Get<int>("Survivor", "NoSuchSetting"));
            Assert.Contains("Error: Defaults.json has no default for the setting [Survivor] NoSuchSetting.", Plugin.Log);
        }

        [Fact]
        public void TuningTakesTheFileAndKeepsDefaultsForTheRest()
        {
            _ = Plugin.Instance;
            var file = Resource("Hunted.Tuning.json");
            int fromFile = 0;
            // Each static non-public property of Tuning is one section, and its type's public
            // fields are the values.
            foreach (var section in typeof(Tuning).GetProperties(BindingFlags.Static | BindingFlags.NonPublic))
            {
                var values = section.GetValue(null);
                // A freshly created instance holds the built-in values to compare against.
                var builtIn = Activator.CreateInstance(section.PropertyType);
                foreach (var field in section.PropertyType.GetFields())
                {
                    var given = file[section.Name]?[field.Name];
                    // Each field must equal the file's value where the file gives one, and the
                    // built-in value otherwise.
                    Assert.Equal(given != null ? given.ToObject(field.FieldType) : field.GetValue(builtIn), field.GetValue(values));
                    if (given != null && !Equals(field.GetValue(builtIn), field.GetValue(values))) fromFile++;
                }
            }
            Assert.True(fromFile > 0);
            Assert.Contains(Plugin.Log, line => line.StartsWith("Info: Tuning values loaded (killer scale x1.7,"));

            // A file that cannot be read leaves the values as they were.
            var monsters = Tuning.Monsters.MonstersPerTier;
            var settings = JsonConvert.DefaultSettings;
            // A maximum depth of 1 makes reading the nested file fail. The previous settings are
            // put back in finally, because DefaultSettings is global.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings { MaxDepth = 1 };
            try
            {
                Tuning.Load();
            }
            finally
            {
                JsonConvert.DefaultSettings = settings;
            }
            Assert.Contains(Plugin.Log, line => line.StartsWith("Error: Could not read Tuning.json, using the built-in defaults: "));
            Assert.Equal(monsters, Tuning.Monsters.MonstersPerTier);
            Assert.Equal(new Tuning.KillerValues().Scale, Tuning.Killer.Scale);
        }

        [Fact]
        public void ClientUsesTheHostsSettingsOnlyInTheRoom()
        {
            var config = Plugin.Instance.Config;
            var maxHealth = config[new ConfigDefinition("Survivor", "MaxHealth")];
            var own = maxHealth.GetSerializedValue();
            var file = File.ReadAllText(config.ConfigFilePath);
            World.Clear();
            World.Game();
            EngineLoop.Steps(40);
            // The host publishes its settings as "Section.Key=value" entries joined with '|'.
            var published = (string)PhotonNetwork.CurrentRoom.CustomProperties["Hunted.Config"];
            Assert.Contains("Survivor.MaxHealth=" + own, published.Split('|'));

            // Edited out of a room, then in another host's room, this client takes the host's values.
            PhotonNetwork.InRoom = false;
            maxHealth.SetSerializedValue("150");
            World.Clear();
            World.Game();
            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                { "Hunted.Config", published.Replace("Survivor.MaxHealth=" + own, "Survivor.MaxHealth=250") }
            });
            EngineLoop.Steps(40);
            Assert.Equal("250", maxHealth.GetSerializedValue());
            Assert.Contains("Info: Using the host's settings (1 differ from this game's own).", Plugin.Log);
            // The host's value is used live but never written to disk: the file only has the own
            // edit to 150.
            Assert.Equal(file.Replace("MaxHealth = " + own, "MaxHealth = 150"), File.ReadAllText(config.ConfigFilePath));

            // Out of the room, its own values, the edit included, are back.
            PhotonNetwork.InRoom = false;
            EngineLoop.Steps(40);
            Assert.Equal("150", maxHealth.GetSerializedValue());
            // The original value is restored and saved so later tests read the file as it was.
            maxHealth.SetSerializedValue(own);
            config.Save();
        }

        [Fact]
        public void MasterWarnsOfPlayersWithoutTheModOrOnAnotherBuild()
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            // A random nickname suffix keeps this test from matching log lines left by earlier
            // tests.
            var guest = World.RoomPlayer(2, "Guest" + Guid.NewGuid().ToString("N")[..6]);
            // Only log lines after this index are searched.
            int from = Plugin.Log.Count;
            EngineLoop.Steps(40);
            var build = PhotonNetwork.LocalPlayer.CustomProperties["Hunted.Build"] as string;
            Assert.StartsWith("0.3.1+", build);
            // The roster lists each player's name and published build, starting with the host.
            var roster = "Players in the room: Host: " + build + ", " + guest.NickName + ": ";
            // The guest has not published a build, so it is marked as missing Hunted and a warning
            // is logged.
            Assert.Contains(Plugin.Log.Skip(from), line => line.StartsWith("Warning: " + roster + "NO HUNTED (somebody has no Hunted"));

            guest.SetCustomProperties(new Hashtable { { "Hunted.Build", build } });
            EngineLoop.Steps(40);
            Assert.Contains("Info: " + roster + build, Plugin.Log.Skip(from));

            // A build different from the host's triggers the mismatch warning.
            guest.SetCustomProperties(new Hashtable { { "Hunted.Build", "0.3.0+00000000" } });
            EngineLoop.Steps(40);
            Assert.Contains("Warning: " + roster + "0.3.0+00000000 (not everybody runs the same build)", Plugin.Log.Skip(from));
        }

        [Fact]
        public void MainMenuKeepsHostAndJoinWithItsOwnLookAndMusic()
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            var run = RunManager.instance;
            run.levelMainMenu = run.levelCurrent = World.Make<Level>("Main Menu");
            World.Make<AudioManager>("Audio Manager");
            // Both game music sources start playing so the test can check the menu stops them.
            var constantMusic = Music<ConstantMusic>();
            var levelMusic = Music<LevelMusic>();
            var truck = World.Make<TruckMenuAnimated>("Menu Truck");
            var canvas = World.Make<Canvas>("Canvas");
            var holder = new GameObject("Menu Holder", typeof(RectTransform));
            holder.transform.SetParent(canvas.transform, false);
            holder.AddComponent<MenuHolder>();
            var page = new GameObject("Menu Page Main", typeof(RectTransform));
            page.transform.SetParent(holder.transform, false);
            page.AddComponent<MenuPageMain>();
            // A button wired in the editor is known by its click handler, whatever its name.
            var join = page.transform.Find("Menu Button - Join Friend").gameObject;
            join.name = "Menu Button - Friends";
            // The button is renamed and given the join handler. It must still be treated as Join,
            // recognised by its click handler.
            join.GetComponent<Button>().onClick.persistentMethodNames.Add("ButtonEventJoinGame");
            EngineLoop.Steps(10);

            var shown = page.GetComponentsInChildren<MenuButton>(true).Where(b => b.gameObject.activeSelf).Select(b => b.buttonText.text);
            // Only these buttons stay visible, in this order.
            Assert.Equal(new[] { "Host Hunted", "Join Hunted", "Settings", "Quit" }, shown);
            var background = canvas.transform.Find("Hunted Menu Background");
            // A lower sibling index draws the background behind the menu.
            Assert.True(background.GetSiblingIndex() < holder.transform.GetSiblingIndex());
            Assert.True(background.GetComponent<RawImage>().texture.width > 0);
            var title = page.GetComponentInChildren<MenuLogoHalloweenOverlay>().transform.Find("Hunted Title");
            Assert.Equal("HUNTED", title.GetComponent<TextMeshProUGUI>().text);
            var menuMusic = background.GetComponent<AudioSource>();
            Assert.True(menuMusic.isPlaying && menuMusic.loop && menuMusic.clip != null);
            Assert.False(constantMusic.isPlaying || levelMusic.isPlaying || truck.gameObject.activeSelf);

            // Off the main menu the game's music plays and the menu music is gone.
            run.levelCurrent = World.Make<Level>("Level");
            constantMusic.Play();
            EngineLoop.Steps(2);
            Assert.True(constantMusic.isPlaying);
            // Unity's == reports the destroyed background as null.
            Assert.True(background == null);
        }

        [Fact]
        public void HostGoesStraightToALobby()
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            GameManager.instance.gameMode = 0;
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
            // The region is preset so the test can check that hosting clears it.
            World.Make<DataDirector>("Data Director").networkRegion = "eu";
            ServerSettings.BestRegionCodeInPreferences = "eu";
            World.Make<MenuManager>("Menu Manager");
            var page = World.Make<MenuPageMain>("Menu Page Main");

            page.ButtonEventHostGame();

            // Hosting skips the region page and ends in a multiplayer room as master, with both
            // region values cleared.
            Assert.False(page.regionPageOpened);
            Assert.True(PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && SemiFunc.IsMultiplayer());
            Assert.Equal("", DataDirector.instance.networkRegion);
            Assert.Null(ServerSettings.BestRegionCodeInPreferences);
        }

        [Fact]
        public void LobbyPanelSetsKillerAndBotsForTheHostOnly()
        {
            var lobby = Lobby();
            var panel = lobby.transform.Find("Hunted Lobby Options").gameObject;
            Assert.True(panel.activeSelf);
            try
            {
                var killer = Slider(lobby, "Killer");
                Assert.Equal(new[] { "Skelespawn", "Everseer" }, killer.stringOptions);
                // Index 1 of the options chooses Everseer as the host's pick.
                killer.SetValue(1);
                Assert.Equal(KillerKind.Everseer, KillerKinds.HostPick);
                var bots = Slider(lobby, "Bots");
                // A bot count of 9 is capped at 5.
                bots.SetValue(9);
                Assert.Equal(5, LobbyOptions.BotCount);

                PhotonNetwork.IsMasterClient = false;
                // One frame after losing master status, the panel is hidden.
                EngineLoop.Step();
                Assert.False(panel.activeSelf);
            }
            finally
            {
                // The static killer pick and bot count are reset so later tests start from index
                // 0.
                Slider(lobby, "Killer").SetValue(0);
                Slider(lobby, "Bots").SetValue(0);
            }
        }

        [Fact]
        public void LoneHostWithoutBotsCannotStart()
        {
            var lobby = Lobby();
            var menus = MenuManager.instance;
            lobby.ButtonStart();
            // Alone and with no bots, starting is refused with a popup and nothing starts.
            Assert.Equal("Nobody to hunt", menus.popUpHeader);
            Assert.Equal(0, lobby.starts);

            // With a bot, or with a second player, the game starts.
            menus.PageCloseAll();
            Slider(lobby, "Bots").SetValue(1);
            lobby.ButtonStart();
            // Bots go back to 0 right after the start, so the next start depends on the second
            // player alone.
            Slider(lobby, "Bots").SetValue(0);
            World.RoomPlayer(2, "Guest");
            lobby.ButtonStart();
            Assert.Null(menus.popUpHeader);
            // Two starts: one with a bot and one with a guest.
            Assert.Equal(2, lobby.starts);
        }

        /// <summary>
        /// Reads an embedded JSON resource from the plugin's assembly by its manifest name, such as
        /// "Hunted.Defaults.json".
        /// </summary>
        private static JObject Resource(string name)
        {
            using var stream = Plugin.Instance.GetType().Assembly.GetManifestResourceStream(name);
            using var reader = new StreamReader(stream);
            return JObject.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// Creates a playing audio source on a new object carrying component T.
        /// </summary>
        private static AudioSource Music<T>() where T : MonoBehaviour
        {
            var source = World.Make<T>(typeof(T).Name).gameObject.AddComponent<AudioSource>();
            source.Play();
            return source;
        }

        /// <summary>A host in a room with the lobby page open.</summary>
        private static MenuPageLobby Lobby()
        {
            _ = Plugin.Instance;
            World.Clear();
            World.Game();
            World.Make<MenuManager>("Menu Manager");
            var lobby = World.Make<MenuPageLobby>("Menu Page Lobby");
            EngineLoop.Step();
            return lobby;
        }

        /// <summary>
        /// Single throws unless exactly one slider has this label.
        /// </summary>
        private static REPOSlider Slider(MenuPageLobby lobby, string text) =>
            lobby.GetComponentsInChildren<REPOSlider>(true).Single(slider => slider.text == text);
    }
}
