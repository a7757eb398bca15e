/*
 * Drives the game without a player: the constructor resets the engine, picks the persistent data
 * folder, echoes engine log messages to the output and registers the scenes, and Start then loads
 * one scene and runs a frame. Run parses each command line and turns it into keyboard state or
 * event-system pointer actions, and each action is followed by fixed 1/60 s frames through Step.
 * QuitRequested is set either by the engine or by the quit command, and once set, Step runs no
 * further frames. Objects are found by name or slash path, and ties go to the frontmost root
 * canvas. Show lists the visible text from top to bottom, then left to right.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Play
{
    /// <summary>Does the engine's part: registers the scenes, runs frames at 60 per simulated second and turns
    /// commands (wait, press, hold, click, rclick, hover, drag, show, quit) into input.</summary>
    public sealed class Host
    {
        public const string CoverScene = "Assets/Scenes/scene0.unity";
        /// <summary>
        /// Every simulated frame advances the engine by this step, and Wait turns seconds into a
        /// count of these frames.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        readonly TextWriter output;

        public Host(string dataPath, TextWriter output)
        {
            // A null writer becomes TextWriter.Null, so every later WriteLine runs without a null
            // check.
            this.output = output ?? TextWriter.Null;
            Engine.Reset();
            // Without a data directory, saves go to a ".fishing-game" folder in the user's home
            // folder.
            Application.persistentDataPath = dataPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fishing-game");
            GameSaveProfiles.ValidationRoot = null;
            GamePreferences.ValidationPath = null;
            // Plain Log messages get the prefix "log: ", and other types get their lowercased
            // name, so a Warning prints as "warning: text".
            Engine.Log += (type, text) => this.output.WriteLine((type == LogType.Log ? "log: " : type.ToString().ToLowerInvariant() + ": ") + text);
            Scenes.Register();
        }

        /// <summary>
        /// Program's read loop also checks this flag, so setting it stops both the frames and the
        /// reading of further commands.
        /// </summary>
        public bool QuitRequested { get; private set; }

        public void Start(string scene = CoverScene)
        {
            // An unknown path throws here, before the sceneLoaded handler is attached, so no frame
            // runs.
            if (!Application.CanStreamedLevelBeLoaded(scene)) throw new ArgumentException("unknown scene " + scene);
            SceneManager.sceneLoaded += (s, mode) => output.WriteLine("scene: " + s.path);
            Engine.Start(scene, typeof(GameFrontEnd).Assembly);
            // One frame runs so that the first scene has been stepped before the first command is
            // read.
            Step(1);
        }

        public void Step(int frames)
        {
            // With zero or negative frames nothing runs, and the loop ends at the first frame
            // after which the engine asks to quit.
            for (int i = 0; i < frames && !QuitRequested; i++)
            {
                Engine.Step(FrameTime);
                // "quit" is printed once, because the loop condition stops any later frame.
                if (Engine.QuitRequested) { QuitRequested = true; output.WriteLine("quit"); }
            }
        }

        /// <summary>
        /// The time is rounded to whole frames, with at least one: 0.5 s gives 30 frames, and both
        /// 0.01 s and 0 give 1 frame.
        /// </summary>
        public void Wait(float seconds) => Step(Math.Max(1, (int)Math.Round(seconds / FrameTime)));

        /// <summary>
        /// All keys go down in the same frame and up in the next, so "w+right" presses both
        /// together and a press always takes two frames.
        /// </summary>
        public void Press(params Key[] keys)
        {
            foreach (Key key in keys) Keyboard.current.SetKey(key, true);
            Step(1);
            foreach (Key key in keys) Keyboard.current.SetKey(key, false);
            Step(1);
        }

        public void Hold(Key key, float seconds) => Hold(new[] { key }, seconds);
        // The keys go up at the next frame, so a following hold of the same key keeps it down throughout.
        public void Hold(Key[] keys, float seconds)
        {
            // A hold of 1 s keeps the keys down for 60 frames.
            foreach (Key key in keys) Keyboard.current.SetKey(key, true);
            Wait(seconds);
            foreach (Key key in keys) Keyboard.current.SetKey(key, false);
        }

        /// <summary>
        /// Pointed throws if the object can't take pointer input now, and then one frame runs so
        /// the click takes effect; rclick passes the right button.
        /// </summary>
        public void Click(string name, PointerEventData.InputButton button = PointerEventData.InputButton.Left) { EventSystem.Click(Pointed(name), button); Step(1); }
        public void Hover(string name) { EventSystem.Hover(Pointed(name)); Step(1); }
        /// <summary>
        /// Only the source must take pointer input, and the target is looked up by Find alone.
        /// </summary>
        public void Drag(string source, string target) { EventSystem.Drag(Pointed(source), Find(target)); Step(1); }

        GameObject Pointed(string name)
        {
            GameObject go = Find(name);
            if (!EventSystem.TakesPointer(go)) throw new InvalidOperationException(name + " does not take pointer input now");
            return go;
        }

        /// <summary>The active object of that name (or path A/B); the one on the frontmost canvas wins.</summary>
        public GameObject Find(string name)
        {
            // The last part is the object's own name, and each earlier part must be the next
            // parent up, so "Panel/Ok" matches an Ok whose direct parent is Panel, anywhere in the
            // hierarchy.
            string[] parts = name.Split('/');
            // The candidates are ordered by the root canvas sorting order, highest first, and any
            // remaining tie goes to the higher hash code.
            var found = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => t.name == parts[parts.Length - 1] && Matches(t, parts))
                .OrderByDescending(t => SortingOrder(t)).ThenByDescending(t => t.GetHashCode()).FirstOrDefault();
            // Program reports this ArgumentException as "? message" and goes on reading.
            if (found == null) throw new ArgumentException("no active object named " + name);
            return found.gameObject;
        }

        static bool Matches(Transform t, string[] parts)
        {
            // The loop walks up from the object and compares parts from right to left; for a
            // single name it does not run, and the method returns true.
            for (int i = parts.Length - 2; i >= 0; i--)
            {
                t = t.parent;
                if (t == null || t.name != parts[i]) return false;
            }
            return true;
        }

        static int SortingOrder(Transform t)
        {
            Canvas canvas = t.GetComponentInParent<Canvas>();
            // The root canvas decides the order, so nested canvases rank by their outermost one,
            // and objects outside any canvas get int.MinValue, which loses to any canvas.
            return canvas != null ? canvas.rootCanvas.sortingOrder : int.MinValue;
        }

        public T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        /// <summary>The active scene and the text of every visible TMP_Text and Text, top to bottom.</summary>
        public string Show()
        {
            var lines = new List<(float y, float x, string text)>();
            foreach (var graphic in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Graphic>(FindObjectsSortMode.None))
            {
                // Only TMP_Text and legacy Text carry text; every other graphic gets null and is
                // then skipped by the blank check.
                string text = graphic is TMP_Text tmp ? tmp.text : graphic is UnityEngine.UI.Text ui ? ui.text : null;
                if (graphic is TMP_Text withSprites && withSprites.spriteAsset != null && text != null)
                    text = System.Text.RegularExpressions.Regex.Replace(text, "<sprite=\\d+>", "[" + withSprites.spriteAsset.name + "]");
                // A text is skipped if it is blank, inactive or disabled, if its colour is fully
                // transparent, if a CanvasGroup hides it, or if its centre lies outside a
                // RectMask2D.
                if (string.IsNullOrWhiteSpace(text) || !graphic.isActiveAndEnabled || graphic.color.a <= 0f || Hidden(graphic.transform) || Clipped(graphic)) continue;
                Vector2 p = ScreenPosition(graphic);
                lines.Add((p.y, p.x, text.Replace("\n", " / ")));
            }
            var sb = new StringBuilder();
            sb.AppendLine("[" + SceneManager.GetActiveScene().path + "]");
            // Screen y grows upward, so a descending y puts the top first; y is rounded, so 500.3
            // and 499.8 both become 500 and form one row ordered by x.
            foreach (var line in lines.OrderByDescending(l => Math.Round(l.y)).ThenBy(l => l.x)) sb.AppendLine("  " + line.text);
            return sb.ToString();
        }

        static bool Hidden(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>()) if (g.enabled && g.alpha <= 0f) return true;
            return false;
        }

        // Outside the rect of a RectMask2D above it (a scroll view's viewport).
        static bool Clipped(UnityEngine.UI.Graphic graphic)
        {
            var corners = new Vector3[4];
            graphic.rectTransform.GetWorldCorners(corners);
            // Corner 0 is the bottom-left and corner 2 the top-right, so their midpoint is the
            // rect's centre.
            Vector3 mid = (corners[0] + corners[2]) * 0.5f;
            // Every RectMask2D ancestor is checked, not only the nearest. Only the centre is
            // tested, so a text that lies half outside still counts as visible.
            for (Transform t = graphic.transform.parent; t != null; t = t.parent)
                if (t.GetComponent<UnityEngine.UI.RectMask2D>() != null && t is RectTransform mask)
                {
                    Vector2 local = mask.InverseTransformPoint(mid);
                    if (!mask.rect.Contains(local)) return true;
                }
            return false;
        }

        static Vector2 ScreenPosition(UnityEngine.UI.Graphic graphic)
        {
            Canvas canvas = graphic.GetComponentInParent<Canvas>();
            var corners = new Vector3[4];
            graphic.rectTransform.GetWorldCorners(corners);
            Vector3 mid = (corners[0] + corners[2]) * 0.5f;
            // On an overlay canvas the world coordinates are already screen pixels, so no camera
            // is needed.
            if (canvas == null || canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay) return mid;
            Camera cam = canvas.rootCanvas.worldCamera != null ? canvas.rootCanvas.worldCamera : Camera.main;
            // With neither a canvas camera nor a main camera, the world centre itself is used as
            // the position.
            return cam != null ? (Vector2)cam.WorldToScreenPoint(mid) : (Vector2)mid;
        }

        static Key ParseKey(string name)
        {
            // Names are matched case-insensitively, "esc" and "escape" both give Escape, and any
            // key not listed throws.
            switch (name.ToLowerInvariant())
            {
                case "space": return Key.Space;
                case "esc": case "escape": return Key.Escape;
                case "tab": return Key.Tab;
                case "a": return Key.A;
                case "d": return Key.D;
                case "s": return Key.S;
                case "w": return Key.W;
                case "up": return Key.UpArrow;
                case "down": return Key.DownArrow;
                case "left": return Key.LeftArrow;
                case "right": return Key.RightArrow;
                default: throw new ArgumentException("unknown key " + name);
            }
        }

        // Keys pressed together are joined by '+', as in "w+right".
        static Key[] ParseKeys(string names) => names.Split('+').Select(ParseKey).ToArray();

        /// <summary>
        /// The invariant culture makes "0.5" parse the same way in every locale; malformed text
        /// throws FormatException, which Program catches.
        /// </summary>
        static float Seconds(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Runs one command line.</summary>
        public void Run(string line)
        {
            // A null separator splits on any whitespace, and removing empty entries lets words be
            // separated by several spaces.
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are ignored.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            // A missing word throws with the command's name, so "hold w" reports "missing argument
            // to hold".
            string Arg(int i) => i < words.Length ? words[i] : throw new ArgumentException("missing argument to " + words[0]);
            switch (words[0])
            {
                case "wait": Wait(Seconds(Arg(1))); break;
                case "press": Press(ParseKeys(Arg(1))); break;
                // "hold w+right 2" keeps both keys down for 120 frames.
                case "hold": Hold(ParseKeys(Arg(1)), Seconds(Arg(2))); break;
                case "click": Click(Arg(1)); break;
                case "rclick": Click(Arg(1), PointerEventData.InputButton.Right); break;
                case "hover": Hover(Arg(1)); break;
                case "drag": Drag(Arg(1), Arg(2)); break;
                case "show": output.Write(Show()); break;
                // Quit only sets the flag and runs no frame.
                case "quit": QuitRequested = true; break;
                default: throw new ArgumentException("unknown command " + words[0]);
            }
        }
    }
}
