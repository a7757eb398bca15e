// Stand-in for the Unity engine: an Animator whose states the host gives (full path, clip length, loop,
// animation events, the state that follows). normalizedTime advances by time x speed / length.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullCompletely = 2 }
    public enum AnimatorUpdateMode { UnscaledTime = 2 }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    /// <summary>The states and parameters an animator plays. The host gives them (AddState, AddParameter).</summary>
    public class RuntimeAnimatorController : Object
    {
        internal sealed class State
        {
            public string FullPath, Next;
            public int Layer;
            public AnimationClip Clip;
            public bool Loop;
            public AnimationEvent[] Events;
        }

        internal readonly List<State> states = new List<State>();
        internal readonly List<string> layers = new List<string> { "Base Layer" };
        internal readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public AnimationClip[] animationClips => states.Select(s => s.Clip).ToArray();

        /// <summary>Host: a state by full path ("Layer.state", the layer made on first use), its clip length,
        /// whether it loops, the state that follows when a non-looping clip ends, and its animation events.</summary>
        public RuntimeAnimatorController AddState(string fullPath, float length, bool loop = false, string next = null, params AnimationEvent[] events)
        {
            int dot = fullPath.IndexOf('.');
            string layer = dot > 0 ? fullPath.Substring(0, dot) : "Base Layer";
            if (!layers.Contains(layer)) layers.Add(layer);
            var clip = new AnimationClip { name = fullPath.Substring(fullPath.LastIndexOf('.') + 1), length = length };
            states.Add(new State { FullPath = dot > 0 ? fullPath : "Base Layer." + fullPath, Layer = layers.IndexOf(layer), Clip = clip, Loop = loop, Next = next, Events = events ?? new AnimationEvent[0] });
            return this;
        }

        /// <summary>Host: declare a controller parameter.</summary>
        public RuntimeAnimatorController AddParameter(string parameterName, AnimatorControllerParameterType type)
        {
            parameters.Add(new AnimatorControllerParameter { name = parameterName, type = type });
            return this;
        }
    }

    /// <summary>An event in a state's clip: at time (seconds) the animator's object receives functionName.</summary>
    public sealed class AnimationEvent
    {
        public string functionName;
        public float time;
    }

    public class AnimatorControllerParameter
    {
        internal string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        internal int shortNameHash { get; set; }
        public float normalizedTime { get; internal set; }
        public bool loop { get; internal set; }
    }

    public class Animator : Behaviour
    {
        sealed class Playing { public RuntimeAnimatorController.State State; public float Seconds; }

        RuntimeAnimatorController controller;
        readonly Dictionary<int, Playing> layers = new Dictionary<int, Playing>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly HashSet<int> triggers = new HashSet<int>();

        public float speed { get; set; } = 1f;
        /// <summary>
        /// Root motion is only stored here; in Unity it moves the object's transform from the
        /// animation.
        /// </summary>
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get => controller; set { controller = value; Rebind(); } }
        public AnimatorControllerParameter[] parameters => controller != null ? controller.parameters.ToArray() : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        RuntimeAnimatorController.State Lookup(int hash) => controller?.states.FirstOrDefault(s => StringToHash(s.FullPath) == hash || StringToHash(s.Clip.name) == hash);
        public bool HasState(int layerIndex, int stateID) => Lookup(stateID) is RuntimeAnimatorController.State s && s.Layer == layerIndex;
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var s = Lookup(stateNameHash);
            if (s == null) { Debug.LogWarning("Animator on " + name + ": no state with hash " + stateNameHash + " to play.", this); return; }
            layers.TryGetValue(s.Layer, out Playing current);
            if (current != null && current.State == s && float.IsNegativeInfinity(normalizedTime)) return;
            layers[s.Layer] = new Playing { State = s, Seconds = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * s.Clip.length };
        }
        void OnEnable() { if (layers.Count == 0) Rebind(); }
        public void Rebind()
        {
            layers.Clear(); triggers.Clear();
            if (controller == null) return;
            foreach (var s in controller.states) if (!layers.ContainsKey(s.Layer)) layers[s.Layer] = new Playing { State = s };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!layers.TryGetValue(layerIndex, out Playing p)) return new AnimatorStateInfo();
            return new AnimatorStateInfo
            {
                fullPathHash = StringToHash(p.State.FullPath),
                shortNameHash = StringToHash(p.State.Clip.name),
                normalizedTime = p.Seconds / Math.Max(p.State.Clip.length, 1e-4f),
                loop = p.State.Loop,
            };
        }

        public int GetLayerIndex(string layerName) => controller != null ? controller.layers.IndexOf(layerName) : -1;
        /// <summary>
        /// Weights are stored but do not affect playback in this stub, unlike Unity, where they
        /// blend each layer over the ones below.
        /// </summary>
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        public void SetFloat(string parameterName, float value) => floats[StringToHash(parameterName)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(string parameterName) => floats.TryGetValue(StringToHash(parameterName), out float v) ? v : 0f;
        /// <summary>
        /// Triggers are only collected and never consumed here; in Unity they fire controller
        /// transitions. States change only through Play or a clip's Next state.
        /// </summary>
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(int id) => triggers.Remove(id);

        public void Update(float deltaTime)
        {
            foreach (int layer in layers.Keys.ToArray())
            {
                Playing p = layers[layer];
                var s = p.State;
                float len = Math.Max(s.Clip.length, 1e-4f);
                float before = p.Seconds;
                p.Seconds += deltaTime * speed;
                foreach (AnimationEvent e in s.Events)
                {
                    // An event fires each time the clip's time passes it (each loop for looping states).
                    for (float cycle = (float)Math.Floor(before / len); cycle * len <= p.Seconds && (s.Loop || cycle == 0); cycle++)
                    {
                        float at = cycle * len + e.time;
                        if (at > before && at <= p.Seconds) SendMessage(e.functionName, null, SendMessageOptions.DontRequireReceiver);
                    }
                    if (!layers.TryGetValue(layer, out var now) || now != p) break;
                }
                if (layers.TryGetValue(layer, out var still) && still == p && !s.Loop && s.Next != null && p.Seconds >= len)
                {
                    float over = p.Seconds - len;
                    Play(StringToHash(s.Next), layer, 0f);
                    layers[layer].Seconds = over;
                }
            }
        }

        internal static void UpdateAll()
        {
            foreach (Animator a in FindObjectsByType<Animator>(FindObjectsSortMode.None))
                if (a.isActiveAndEnabled && a.controller != null) a.Update(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }
    }

    public class AudioClip : Object
    {
        /// <summary>Host: a silent placeholder clip of the given length in seconds.</summary>
        public AudioClip(string name, float length) { this.name = name; this.length = length; }
        public float length { get; }
    }

    public static class AudioListener
    {
        /// <summary>
        /// Only a flag in this stub; in Unity setting it pauses every audio source that does not
        /// ignore listener pause, while here isPlaying ignores it.
        /// </summary>
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Follows unscaled game time here, while Unity's dspTime is the audio system's own clock.
        /// </summary>
        public static double dspTime => Time.unscaledTime;
    }

    public sealed class AudioSource : Behaviour
    {
        double startedAt = double.NaN;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        /// <summary>Host: how many one-shots were played.</summary>
        public int OneShotCount { get; private set; }
        public bool isPlaying
        {
            get
            {
                if (double.IsNaN(startedAt) || clip == null || AudioSettings.dspTime < startedAt) return false;
                return loop || AudioSettings.dspTime < startedAt + clip.length / Math.Max(Math.Abs(pitch), 0.01f);
            }
        }
        public void Play() => startedAt = AudioSettings.dspTime;
        public void PlayScheduled(double time) => startedAt = time;
        /// <summary>
        /// Only counts the call and plays nothing, unlike Unity, which plays the clip once over the
        /// source.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { if (oneShot != null) OneShotCount++; }
        public void Stop() => startedAt = double.NaN;
        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() => Stop();
    }
}
