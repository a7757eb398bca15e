using System;
using System.IO;
using Play;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Tests
{
    /// <summary>A run of the game through play's host, with its save folder in a fresh temporary directory.</summary>
    public abstract class GameRun : IDisposable
    {
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "fishing-tests", Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new StringWriter();
        protected Host Game;

        protected GameRun() { Application.persistentDataPath = Data; }

        protected Host Start(string scene = Scenes.Cover)
        {
            Directory.CreateDirectory(Data);
            Game = new Host(Data, Log);
            Game.Start(scene);
            return Game;
        }

        protected static string ActiveScene => SceneManager.GetActiveScene().path;
        protected string Screen => Game.Show();
        protected T Find<T>() where T : UnityEngine.Object => Game.Find<T>();

        public void Dispose()
        {
            Engine.Reset();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
