// Stand-in for the Unity engine: the player loop the host drives. Messages by name in
// DefaultExecutionOrder, coroutines, deferred Destroy, Instantiate, scenes and the simulated clock.
// Host members: Engine.Step, Engine.RegisterScene, Engine.Start, Engine.MakePrefab, Engine.Reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> live = new List<Component>();
        static List<Component> ordered;
        static readonly HashSet<Component> awoken = new HashSet<Component>();
        static readonly List<Component> startPending = new List<Component>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<int, string> scenePaths = new Dictionary<int, string>();
        static int nextSceneHandle = 1;
        static bool building;
        static string pendingLoad;
        static float loadReadyAt;
        /// <summary>How long an asynchronous scene load takes, in unscaled seconds.</summary>
        const float LoadSeconds = 0.25f;
        internal static int ActiveSceneHandle;
        internal static int NewObjectScene => building ? buildHandle : ActiveSceneHandle;
        static int buildHandle;

        /// <summary>Host: raised for every Debug line (level, text).</summary>
        public static event Action<LogType, string> Log;
        /// <summary>Host: set when the game calls Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        internal static void Write(LogType type, string text)
        {
            if (Log != null) Log(type, text);
            else Console.WriteLine((type == LogType.Log ? "" : type + ": ") + text);
        }

        /// <summary>Host: forget every object, scene and clock value (one fresh run).</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects) { go.destroyed = true; foreach (Component c in go.components) c.destroyed = true; }
            objects.Clear(); live.Clear(); ordered = null; awoken.Clear(); startPending.Clear();
            destroyQueue.Clear(); scenes.Clear(); scenePaths.Clear();
            pendingLoad = null; building = false; ActiveSceneHandle = 0; nextSceneHandle = 1;
            QuitRequested = false; Log = null;
            Time.Reset(); InputSystem.Keyboard.ResetAll(); Resources.Clear(); Random.Seed(12345);
            SceneManager.ClearEvents(); Physics2D.Reset(); EventSystems.EventSystem.current = null;
            Time.timeScale = 1f; AudioListener.pause = false; AudioListener.volume = 1f;
        }

        /// <summary>Host: register a scene path with the code that builds it.</summary>
        public static void RegisterScene(string path, Action build) => scenes[path] = build;
        internal static bool HasScene(string path) => path != null && scenes.ContainsKey(path);
        internal static string ScenePath(int handle) => scenePaths.TryGetValue(handle, out var p) ? p : "";

        /// <summary>Host: run the RuntimeInitializeOnLoadMethod methods of the given assemblies, then load the first scene.</summary>
        public static void Start(string firstScene, params Assembly[] game)
        {
            var methods = game.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null && x.method.GetParameters().Length == 0).ToList();
            foreach (var x in methods.Where(x => x.attribute.loadType != RuntimeInitializeLoadType.AfterSceneLoad)) x.method.Invoke(null, null);
            LoadNow(firstScene);
            foreach (var x in methods.Where(x => x.attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad)) x.method.Invoke(null, null);
        }

        /// <summary>Host: mark an object built by a scene builder as a prefab asset (no messages, not found, cloned by Instantiate).</summary>
        public static T MakePrefab<T>(T prefab) where T : Object
        {
            GameObject go = prefab as GameObject ?? (prefab as Component)?.gameObject;
            go.transform.root.gameObject.sceneHandle = Scene.AssetHandle;
            return prefab;
        }

        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> SceneObjects() => objects.Where(g => !g.destroyed && !g.IsAsset).ToArray();

        internal static object Create(Type type)
        {
            var o = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (o is ScriptableObject so) so.name = type.Name;
            return o;
        }

        internal static void Attach(GameObject go, Component c)
        {
            c.owner = go;
            go.components.Add(c);
            live.Add(c);
            ordered = null;
        }

        internal static void ReplaceTransform(GameObject go)
        {
            Transform old = go.transform;
            var rt = new RectTransform();
            rt.owner = go;
            rt.CopyPose(old);
            go.components[0] = rt;
            live.Remove(old); live.Add(rt); ordered = null;
            if (old.parent != null) { int i = old.parent.children.IndexOf(old); old.parent.children[i] = rt; }
            foreach (Transform child in old.children) child.parentTransform = rt;
            old.destroyed = true;
        }

        static bool Suspended(GameObject go) => building || go.IsAsset;

        internal static void ComponentAdded(Component c)
        {
            if (Suspended(c.gameObject) || !c.gameObject.activeInHierarchy) return;
            Wake(c);
        }

        static void Wake(Component c)
        {
            if (c.destroyed || !awoken.Add(c)) return;
            Invoke(c, "Awake", null);
            if (!c.destroyed && c is Behaviour b && b.isActiveAndEnabled) Enable(b);
        }

        static void Enable(Behaviour b)
        {
            Invoke(b, "OnEnable", null);
            if (!startPending.Contains(b) && !started.Contains(b)) startPending.Add(b);
        }
        static readonly HashSet<Component> started = new HashSet<Component>();

        internal static HashSet<Behaviour> ActiveBehaviours(GameObject go)
            => new HashSet<Behaviour>(Subtree(go).SelectMany(g => g.components).OfType<Behaviour>().Where(b => b.isActiveAndEnabled && awoken.Contains(b)));

        static List<GameObject> Subtree(GameObject go)
        {
            var list = new List<GameObject> { go };
            for (int i = 0; i < list.Count; i++) list.AddRange(list[i].transform.children.Select(t => t.gameObject));
            return list;
        }

        internal static void ActivationChanged(GameObject go, HashSet<Behaviour> before)
        {
            if (Suspended(go)) return;
            var comps = Order(Subtree(go).SelectMany(g => g.components).ToList());
            foreach (Behaviour b in before)
                if (!b.isActiveAndEnabled) { Invoke(b, "OnDisable", null); if (b is MonoBehaviour mb) mb.StopAllCoroutines(); }
            foreach (Component c in comps)
            {
                if (c.destroyed || !c.gameObject.activeInHierarchy) continue;
                if (!awoken.Contains(c)) Wake(c);
                else if (c is Behaviour b && b.isActiveAndEnabled && !before.Contains(b)) Enable(b);
            }
        }

        internal static void EnabledChanged(Behaviour b, bool was)
        {
            if (Suspended(b.gameObject) || !awoken.Contains(b)) return;
            bool now = b.isActiveAndEnabled;
            if (was && !now) Invoke(b, "OnDisable", null);
            else if (!was && now) Enable(b);
        }

        static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();
        static int OrderOf(Type t)
        {
            if (!executionOrder.TryGetValue(t, out int o))
                executionOrder[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        static List<Component> Order(IEnumerable<Component> comps) => comps.OrderBy(c => OrderOf(c.GetType())).ThenBy(c => c.id).ToList();

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return methods[(type, name)] = m;
        }

        internal static bool Invoke(Component c, string name, object arg)
        {
            MethodInfo m = Find(c.GetType(), name);
            if (m == null) return false;
            try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, c); }
            return true;
        }

        static void Broadcast(string message)
        {
            ordered ??= Order(live.Where(c => !c.destroyed));
            foreach (Component c in ordered.ToArray())
                if (c is Behaviour b && b.isActiveAndEnabled && awoken.Contains(b) && started.Contains(b) && !b.gameObject.IsAsset)
                    Invoke(b, message, null);
        }

        /// <summary>Host: run one frame of dt seconds of real time.</summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            InputSystem.Keyboard.BeginFrame();
            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.BeginFixed();
                Broadcast("FixedUpdate");
                Physics2D.Simulate(Time.fixedDeltaTime);
                Time.EndFixed();
                RunStarts();
            }
            Broadcast("Update");
            RunCoroutines();
            Animator.UpdateAll();
            Broadcast("LateUpdate");
            EndOfFrame();
        }

        static void RunStarts()
        {
            while (startPending.Count > 0)
            {
                var batch = Order(startPending.ToArray());
                startPending.Clear();
                foreach (Component c in batch)
                {
                    if (c.destroyed || !(c is Behaviour b) || !b.isActiveAndEnabled) { if (!c.destroyed) startPending.Add(c); continue; }
                    started.Add(c);
                    Invoke(c, "Start", null);
                }
                if (batch.All(c => !started.Contains(c))) break;
            }
        }

        static void RunCoroutines()
        {
            foreach (Component c in (ordered ?? live).ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed && mb.coroutines.Count > 0 && mb.gameObject.activeInHierarchy)
                    foreach (Coroutine co in mb.coroutines.ToArray())
                    {
                        if (co.done || co.stepFrame == Time.frameCount || !co.Ready()) continue;
                        co.Step();
                    }
        }

        internal static void ScheduleDestroy(Object o)
        {
            if (!destroyQueue.Contains(o)) destroyQueue.Add(o);
        }

        static void EndOfFrame()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) if (o) DestroyNow(o);
            }
            if (pendingLoad != null && Time.unscaledTime >= loadReadyAt) { string path = pendingLoad; pendingLoad = null; LoadNow(path); }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is GameObject go)
            {
                var tree = Subtree(go);
                foreach (GameObject g in tree)
                    foreach (Component c in Order(g.components))
                        if (c is Behaviour b && b.isActiveAndEnabled && awoken.Contains(b) && !Suspended(g)) Invoke(b, "OnDisable", null);
                foreach (GameObject g in tree)
                    foreach (Component c in Order(g.components))
                        if (awoken.Contains(c)) Invoke(c, "OnDestroy", null);
                go.transform.Detach();
                foreach (GameObject g in tree) { foreach (Component c in g.components) Forget(c); g.destroyed = true; objects.Remove(g); }
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                if (c is Behaviour b && b.isActiveAndEnabled && awoken.Contains(b)) Invoke(b, "OnDisable", null);
                if (awoken.Contains(c)) Invoke(c, "OnDestroy", null);
                c.owner?.components.Remove(c);
                Forget(c);
            }
            else o.destroyed = true;
        }

        static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            live.Remove(c); awoken.Remove(c); started.Remove(c); startPending.Remove(c);
            ordered = null;
        }

        internal static AsyncOperation RequestLoad(string path)
        {
            if (!HasScene(path)) { Debug.LogError("LoadSceneAsync: no scene is registered at " + path + ".", null); return null; }
            pendingLoad = path;
            loadReadyAt = Time.unscaledTime + LoadSeconds;
            return new AsyncOperation();
        }

        static void LoadNow(string path)
        {
            Scene old = SceneManager.GetActiveScene();
            foreach (GameObject go in objects.Where(g => !g.destroyed && g.transform.parent == null && g.sceneHandle > 0).ToArray()) DestroyNow(go);
            if (old.IsValid()) SceneManager.RaiseUnloaded(old);
            int handle = nextSceneHandle++;
            scenePaths[handle] = path;
            buildHandle = handle;
            building = true;
            try { scenes[path](); }
            finally { building = false; }
            ActiveSceneHandle = handle;
            foreach (Component c in Order(live.Where(c => !c.destroyed && c.gameObject.scene.handle.value == handle && !c.gameObject.IsAsset).ToArray()))
                if (c.gameObject.activeInHierarchy) Wake(c);
            SceneManager.RaiseLoaded(SceneManager.GetActiveScene());
        }

        // Instantiate: clone a hierarchy (or a ScriptableObject) with its components' fields.
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Create(so.GetType());
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return (T)(Object)copy;
            }
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            bool wasBuilding = building;
            building = true;
            GameObject root;
            try
            {
                root = CloneTree(source, map);
                root.name = source.name + "(Clone)";
                root.sceneHandle = parent != null ? parent.root.gameObject.sceneHandle : (wasBuilding ? buildHandle : ActiveSceneHandle);
                foreach (var pair in map) if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
                if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            }
            finally { building = wasBuilding; }
            if (!Suspended(root) && root.activeInHierarchy)
                foreach (Component c in Order(Subtree(root).SelectMany(g => g.components).ToList()))
                    if (c.gameObject.activeInHierarchy) Wake(c);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.active = source.active;
            go.layer = source.layer;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.CopyPose(source.transform);
            foreach (Component c in source.components.Skip(1))
            {
                if (c.destroyed) continue;
                var copy = (Component)Create(c.GetType());
                Attach(go, copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject clone = CloneTree(child.gameObject, map);
                clone.transform.SetParent(go.transform, false);
                clone.transform.CopyPose(child);
            }
            return go;
        }

        static bool IsStandIn(Type t) => t.Assembly == typeof(Engine).Assembly;

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsStandIn(t) && !JsonUtility.IsSerialized(f) && !typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    if (f.IsInitOnly) continue;
                    // UnityEvent fields are not copied, so a clone's events keep whatever its new
                    // instance holds, unlike Unity's Instantiate, which copies their persistent
                    // listeners.
                    if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            if (from is Behaviour b) ((Behaviour)to).isEnabled = b.isEnabled;
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var l = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) l.Add(CopyValue(item, map));
                    return l;
            }
            Type t = value.GetType();
            if (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !(value is Delegate))
            {
                object copy = Create(t);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }
    }

    /// <summary>
    /// Empty here, with none of the isDone, progress, allowSceneActivation or completed members of
    /// Unity's AsyncOperation, so callers can only hold the reference.
    /// </summary>
    public class AsyncOperation { }

    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        internal bool done;
        internal int stepFrame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready()
        {
            // Anything yielded besides a Coroutine or an IEnumerator counts as ready, so the
            // routine resumes on the next frame's coroutine pass, whereas Unity holds it for yield
            // instructions such as WaitForFixedUpdate or WaitForEndOfFrame.
            if (waiting is Coroutine co) return co.done;
            return true;
        }

        internal void Step()
        {
            stepFrame = Time.frameCount;
            waiting = null;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); done = true; break; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = y;
                return;
            }
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    /// <summary>Runs as a nested routine that keeps waiting until the real-time clock passes its end.</summary>
    public class WaitForSecondsRealtime : IEnumerator
    {
        readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; }
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => Time.realtimeSinceStartup < until;
        void IEnumerator.Reset() { }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        /// <summary>
        /// Only the host can set this here, while Unity lets game code set fixedDeltaTime.
        /// </summary>
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// This moves only by the host's dt in Advance rather than reading a real clock as Unity
        /// does, so two runs with the same steps give the same values.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;
        static float frameDelta;

        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = realtimeSinceStartup = 0f; frameCount = 0; timeScale = 1f; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            // No maximumDeltaTime cap applies here, unlike Unity, so a large dt goes straight into
            // deltaTime, and Step then runs as many fixed steps as fit into it.
            frameDelta = deltaTime = dt * timeScale;
            time += deltaTime;
        }
        static float savedTime;
        internal static void BeginFixed() { savedTime = time; fixedTime += fixedDeltaTime; time = fixedTime; deltaTime = fixedDeltaTime; }
        internal static void EndFixed() { time = savedTime; deltaTime = frameDelta; }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>
        /// The context object is ignored by every log method here, whereas Unity uses it to link
        /// the message to that object in the editor.
        /// </summary>
        static string Text(object message, Object context) => message?.ToString() ?? "Null";
        public static void LogWarning(object message) => Engine.Write(LogType.Warning, Text(message, null));
        public static void LogWarning(object message, Object context) => Engine.Write(LogType.Warning, Text(message, context));
        public static void LogError(object message, Object context) => Engine.Write(LogType.Error, Text(message, context));
        public static void LogException(Exception exception, Object context) => Engine.Write(LogType.Exception, exception.ToString());
    }

    public static class Application
    {
        /// <summary>
        /// Both values are fixed at true, while Unity's isPlaying is false outside play mode in the
        /// editor and isFocused follows the window's focus.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused => true;
        /// <summary>Host: set to the save folder.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fishing-game");
        public static bool CanStreamedLevelBeLoaded(string path) => Engine.HasScene(path);
        /// <summary>
        /// This only raises the flag for the host, whereas a built Unity player shuts down.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The size stays 1920 by 1080 unless the host sets it, unlike Unity, which reports the
        /// real window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        internal static void Clear() => loaded.Clear();
        /// <summary>
        /// Assets come from a JSON file in a Resources folder beside the executable, filled by
        /// JsonUtility into a fresh instance, unlike Unity, which loads assets imported into the
        /// build; a missing one gives null in both.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue(path, out var o)) return o as T;
            string file = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!System.IO.File.Exists(file)) return null;
            var asset = (T)Engine.Create(typeof(T));
            JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(file), asset);
            asset.name = System.IO.Path.GetFileName(path);
            loaded[path] = asset;
            return asset;
        }
    }
}
