/*
 * Drives the cover scene, the save-slot dialog and the in-game menu through the Host from GameRun,
 * then checks on-screen text, the active scene, time scale, audio state and the files written
 * under the temporary save folder. Tests that need existing saves write them before or right after
 * Start, through WriteLedger or raw files at GameSaveProfiles.LedgerPath. Any click that starts a
 * scene change is followed by Game.Wait(0.5f) before the new scene is asserted. One test instead
 * runs Program.Main with redirected console streams to check how the command reader handles
 * incomplete commands.
 */
using System.IO;
using Fishing.Shop;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class CoverTests : GameRun
    {
        /// <summary>
        /// Creates the slot's folder first, because File.WriteAllText throws when the directory is
        /// missing. The state is serialised with JsonUtility, the same serializer GameRun.EditSave
        /// reads saves back with.
        /// </summary>
        void WriteLedger(int slot, int day, int coins, bool traded)
        {
            string path = GameSaveProfiles.LedgerPath(slot);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtility.ToJson(new Scene4LedgerState { Day = day, Coins = coins, Traded = traded }));
        }

        [Fact]
        public void StartingANewVoyageShowsTheLoadingOverlayAndOpensTheHarbour()
        {
            Start();
            Assert.Contains("存档 1 · 新的旅程", Screen);
            Game.Click("StartButton");
            // While the transition runs, IsLoading is set, the overlay caption is on screen and
            // the start button is disabled, so the load cannot be started a second time.
            Assert.True(GameSceneFlow.IsLoading);
            Assert.Contains("新的一天，即将启航", Screen);
            Assert.False(Find<Scene0Cover>().StartButton.interactable);
            Game.Wait(0.5f);
            // After half a second of game time the harbour is active and the overlay flag and its
            // caption are both gone.
            Assert.Equal(Scenes.Harbour, ActiveScene);
            Assert.False(GameSceneFlow.IsLoading);
            Assert.DoesNotContain("新的一天，即将启航", Screen);
        }

        [Fact]
        public void TheStartAnswersACommandMissingItsArgumentAndReadsOn()
        {
            // Main reads its commands from standard input. Both streams are restored in the
            // finally block, so a failing Main cannot leave later tests writing into this
            // StringWriter.
            TextWriter stdout = System.Console.Out;
            TextReader stdin = System.Console.In;
            var output = new StringWriter();
            System.Console.SetOut(output);
            // The first three commands lack their argument. Main must answer each with a "?
            // missing argument to" line and keep reading, so the final show still prints the cover
            // and Main returns 0.
            System.Console.SetIn(new StringReader("hold w\ndrag SaveButton\nclick\nshow\n"));
            try { Assert.Equal(0, Program.Main(new[] { "--data", Data })); }
            finally { System.Console.SetOut(stdout); System.Console.SetIn(stdin); }
            Assert.Contains("? missing argument to hold", output.ToString());
            Assert.Contains("? missing argument to drag", output.ToString());
            Assert.Contains("? missing argument to click", output.ToString());
            Assert.Contains("存档 1 · 新的旅程", output.ToString());
        }

        [Fact]
        public void ContinuingASaveResumesInTheShopWhenTheDaysTradeIsDone()
        {
            Start();
            // Slot 1 is set to day 3 with 750 coins and the day's trade done. RefreshSelection is
            // called because the cover already read the slot during Start.
            WriteLedger(1, 3, 750, true);
            Find<Scene0Cover>().RefreshSelection();
            Assert.Contains("存档 1 · 第 3 天 · 金币 750", Screen);
            Game.Click("StartButton");
            // With Traded true, starting heads for the shop instead of the harbour, as the caption
            // and the scene after the wait show.
            Assert.Contains("正在前往海上餐厅", Screen);
            Game.Wait(0.5f);
            Assert.Equal(Scenes.Shop, ActiveScene);
        }

        [Fact]
        public void TheSaveDialogShowsEachSlotAndChoosingOneIsRemembered()
        {
            // The files are written before Start so the dialog reads them: slot 2 holds a valid
            // ledger, slot 3 holds text that is not JSON, and slot 1 stays empty.
            WriteLedger(2, 4, 820, false);
            string unreadable = GameSaveProfiles.LedgerPath(3);
            Directory.CreateDirectory(Path.GetDirectoryName(unreadable));
            File.WriteAllText(unreadable, "{ not json");
            Start();
            Game.Click("SaveButton");
            string dialog = Screen;
            Assert.Contains("存档 1 / 空存档 · 开始新旅程", dialog);
            Assert.Contains("存档 2 / 第 4 天   金币 820", dialog);
            Assert.Contains("存档 3 / 无法读取，文件已保留", dialog);
            // An unreadable slot is listed as kept and its button is disabled, so the click on
            // Slot3 leaves the remembered slot at 1.
            Assert.False(Game.Find("Slot3").GetComponent<Button>().interactable);
            Game.Click("Slot3");
            Assert.Equal(1, GamePreferences.Current.Slot);
            Game.Click("Slot2");
            // Choosing slot 2 closes the dialog, updates the cover caption and writes the choice
            // into the preferences file on disk.
            Assert.DoesNotContain("选择存档 ", Screen);
            Assert.Contains("存档 2 · 第 4 天 · 金币 820", Screen);
            Assert.Contains("\"Slot\": 2", File.ReadAllText(GamePreferences.PathName));
            Game.Click("SaveButton");
            Game.Click("Back");
            // After Back the dialog object no longer exists, so Game.Find throws
            // ArgumentException.
            Assert.Throws<System.ArgumentException>(() => Game.Find("SaveSlots"));
        }

        [Fact]
        public void TheMenuPausesTranslatesAndKeepsTheVolumes()
        {
            Start(Scenes.Harbour);
            // A non-default scale of 0.5 proves that Resume restores the value in force before
            // pausing, rather than setting it to 1.
            Time.timeScale = 0.5f;
            Game.Press(Key.Escape);
            Assert.True(GameFrontEnd.IsMenuOpen);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            Game.Click("Settings");
            Game.Click("English");
            Assert.Contains("Master volume", Screen);
            Assert.Contains("Resume", Screen);
            Game.Click("Chinese");
            Assert.Contains("总音量", Screen);
            // Switching back to Chinese replaces every English label, so no English text is left
            // on the menu.
            Assert.DoesNotContain("Resume", Screen);
            Game.Click("MasterDown");
            Game.Click("EffectsDown");
            Game.Click("MusicUp");
            Game.Click("Back");
            Game.Click("Resume");
            Assert.False(GameFrontEnd.IsMenuOpen);
            Assert.Equal(0.5f, Time.timeScale);
            Assert.False(AudioListener.pause);

            // Restart builds a new Host on the same save folder, so the volumes checked below must
            // have been read back from disk. AudioListener.volume follows the master volume.
            Restart();
            Assert.Equal(0.9f, GamePreferences.Current.Master, 3);
            Assert.Equal(0.8f, GamePreferences.Current.Music, 3);
            Assert.Equal(0.9f, GamePreferences.Current.Effects, 3);
            Assert.Equal(0.9f, AudioListener.volume, 3);
        }

        [Fact]
        public void TheMenuReturnsToTheCoverWithACheckpointAndQuitEndsTheGame()
        {
            Start(Scenes.Harbour);
            Game.Press(Key.Escape);
            Game.Click("MainMenu");
            Assert.Contains("正在返回封面", Screen);
            Game.Wait(0.5f);
            Assert.Equal(Scenes.Cover, ActiveScene);
            // Returning to the cover writes a checkpoint into slot 1 that names SampleScene, and
            // clears the wallet and loadout panel statics.
            Assert.Contains("SampleScene", File.ReadAllText(Path.Combine(Data, "SaveSlots", "slot-1", "checkpoint.json")));
            Assert.Null(PersistentWallet.Active);
            Assert.Null(Scene4EquipmentLoadoutPanel.Active);
            Game.Click("SaveButton");
            Game.Click("Slot3");
            Game.Wait(0.1f);
            // Choosing an empty slot from the cover does not create a save file for it.
            Assert.False(GameSaveProfiles.Exists(3));
            Game.Press(Key.Escape);
            // On the cover, Escape no longer offers the return-to-cover entry. Quit only raises
            // Game.QuitRequested in the host.
            Assert.DoesNotContain("返回封面", Screen);
            Game.Click("Quit");
            Assert.True(Game.QuitRequested);
        }

        [Fact]
        public void TheMenuDoesNotOpenWhileLoadingOrBankrupt()
        {
            Start();
            Game.Click("StartButton");
            // Escape is pressed while the load is still running, and again while the bankruptcy
            // screen is up; the menu must stay closed both times.
            Game.Press(Key.Escape);
            Assert.False(GameFrontEnd.IsMenuOpen);
            Game.Wait(0.5f);
            BankruptcyScreen.Show(null);
            Game.Press(Key.Escape);
            Assert.False(GameFrontEnd.IsMenuOpen);
        }
    }
}
