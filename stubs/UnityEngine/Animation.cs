// Stand-in for the Unity engine: an Animator whose states the host gives (full path, clip length, loop,
// animation events, the state that follows). normalizedTime advances by time x speed / length.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, Fixed, UnscaledTime }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimationClip> clips = new List<AnimationClip>();
        public AnimationClip[] animationClips => clips.ToArray();
    }

    /// <summary>An event in a state's clip: at time (seconds) the animator's object receives functionName.</summary>
    public sealed class AnimationEvent
    {
        public string functionName;
        public float time;
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }
        public bool IsName(string name) => Animator.StringToHash(name) == fullPathHash || Animator.StringToHash(name) == shortNameHash;
    }

    public class Animator : Behaviour
    {
        sealed class State
        {
            public string FullPath, Next;
            public AnimationClip Clip;
            public bool Loop;
            public AnimationEvent[] Events;
        }

        readonly List<State> states = new List<State>();
        readonly List<string> layers = new List<string> { "Base Layer" };
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        readonly List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly HashSet<int> triggers = new HashSet<int>();
        State current;
        float seconds;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters => parameterList.ToArray();

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        /// <summary>Host: give the controller a state (full path such as "Base Layer.idle"); the first one is the default.</summary>
        public void AddState(string fullPath, float length, bool loop = false, string next = null, params AnimationEvent[] events)
        {
            runtimeAnimatorController ??= new RuntimeAnimatorController { name = name };
            var clip = new AnimationClip { name = fullPath.Substring(fullPath.LastIndexOf('.') + 1), length = length };
            runtimeAnimatorController.clips.Add(clip);
            states.Add(new State { FullPath = fullPath, Clip = clip, Loop = loop, Next = next, Events = events ?? new AnimationEvent[0] });
            if (current == null) current = states[0];
        }
        /// <summary>Host: declare a controller parameter.</summary>
        public void AddParameter(string parameterName, AnimatorControllerParameterType type) => parameterList.Add(new AnimatorControllerParameter { name = parameterName, type = type });

        State Lookup(int hash) => states.FirstOrDefault(s => StringToHash(s.FullPath) == hash || StringToHash(s.Clip.name) == hash);
        public bool HasState(int layerIndex, int stateID) => Lookup(stateID) != null;
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            State s = Lookup(stateNameHash);
            if (s == null) { Debug.LogWarning("Animator.GotoState: State could not be found", this); return; }
            if (s == current && float.IsNegativeInfinity(normalizedTime)) return;
            current = s;
            seconds = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * s.Clip.length;
        }
        public void Rebind() { current = states.FirstOrDefault(); seconds = 0f; triggers.Clear(); }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (current == null) return new AnimatorStateInfo();
            float len = Math.Max(current.Clip.length, 1e-4f);
            return new AnimatorStateInfo
            {
                fullPathHash = StringToHash(current.FullPath),
                shortNameHash = StringToHash(current.Clip.name),
                normalizedTime = seconds / len,
                length = current.Clip.length,
                loop = current.Loop,
            };
        }

        public int GetLayerIndex(string layerName) => layers.IndexOf(layerName);
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        public void SetFloat(string parameterName, float value) => floats[StringToHash(parameterName)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(string parameterName) => floats.TryGetValue(StringToHash(parameterName), out float v) ? v : 0f;
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(int id) => triggers.Remove(id);

        public void Update(float deltaTime)
        {
            if (current == null) return;
            State s = current;
            float len = Math.Max(s.Clip.length, 1e-4f);
            float before = seconds;
            seconds += deltaTime * speed;
            foreach (AnimationEvent e in s.Events)
            {
                // An event fires once each time the clip's time passes it (each loop for looping states).
                for (float cycle = (float)Math.Floor(before / len); cycle * len <= seconds; cycle++)
                {
                    float at = cycle * len + e.time;
                    if (!s.Loop && cycle > 0) break;
                    if (at > before && at <= seconds) SendMessage(e.functionName, null, SendMessageOptions.DontRequireReceiver);
                }
                if (current != s) return;
            }
            if (!s.Loop && s.Next != null && seconds >= len)
            {
                float over = seconds - len;
                Play(StringToHash(s.Next), 0, 0f);
                seconds = over;
            }
        }

        internal static void UpdateAll()
        {
            foreach (Animator a in FindObjectsByType<Animator>(FindObjectsSortMode.None))
                if (a.isActiveAndEnabled) a.Update(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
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
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public static class AudioSettings
    {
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
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { if (oneShot != null) OneShotCount++; }
        public void Stop() => startedAt = double.NaN;
        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() => Stop();
    }
}
