using System;
using System.IO;
using Fishing.Shop;
using Play;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Tests
{
    /// <summary>A run of the game through play's host, with its save folder in a fresh temporary directory.</summary>
    public abstract class GameRun : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder under the temp path, named by a new Guid, so tests never
        /// share saves.
        /// </summary>
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "fishing-tests", Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new StringWriter();
        protected Host Game;

        protected GameRun()
        {
            Directory.CreateDirectory(Data);
            Game = new Host(Data, Log);
        }

        protected Host Start(string scene = Scenes.Cover)
        {
            Game.Start(scene);
            return Game;
        }

        /// <summary>A fresh start of the program on the same save folder.</summary>
        protected Host Restart(string scene = Scenes.Cover)
        {
            // A new host on the same save folder and log, so the log covers both runs.
            Game = new Host(Data, Log);
            return Start(scene);
        }

        /// <summary>The selected slot's ledger, as the game reads it (a new save is created on first use).</summary>
        protected static Scene4Ledger Ledger() => new Scene4Ledger(Scenes.Catalog, Scenes.Config, Scene4Ledger.DefaultSavePath);

        /// <summary>Changes the saved ledger file directly, as an earlier session would have left it.</summary>
        protected static void EditSave(Action<Scene4LedgerState> change)
        {
            // Called first only so the save file exists before it is read.
            Ledger();
            string path = Scene4Ledger.DefaultSavePath;
            var state = JsonUtility.FromJson<Scene4LedgerState>(File.ReadAllText(path));
            change(state);
            File.WriteAllText(path, JsonUtility.ToJson(state, true));
        }

        protected static string ActiveScene => SceneManager.GetActiveScene().path;
        protected string Screen => Game.Show();
        protected T Find<T>() where T : UnityEngine.Object => Game.Find<T>();

        public void Dispose()
        {
            // The engine is reset before the folder is deleted. An IOException is ignored so a
            // leftover file does not fail the test.
            Engine.Reset();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
