// Stand-in for the Unity engine: legacy Animation, AnimationState and AnimationClip. Nothing is
// sampled; what is kept is which clip plays since when, so isPlaying turns false once a one-shot
// clip has played out on the clock.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    // Clip lengths come from the importer (the glTF stand-in sets length).
    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; } = true;
    }

    public sealed class AnimationState
    {
        internal Animation owner;
        internal float startedAt;
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public float length => clip != null ? clip.length : 0f;
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public bool enabled { get; set; }

        public float time
        {
            get => enabled ? (Time.time - startedAt) * speed : 0f;
            set => startedAt = Time.time - value / (speed == 0f ? 1f : speed);
        }

        // A Loop, PingPong or ClampForever clip plays until stopped; a Once clip until its length at its speed.
        internal bool Playing
        {
            get
            {
                if (!enabled) return false;
                var mode = wrapMode == WrapMode.Default ? owner.wrapMode : wrapMode;
                if (mode == WrapMode.Loop || mode == WrapMode.PingPong || mode == WrapMode.ClampForever) return true;
                return speed != 0f && Time.time - startedAt < length / Math.Abs(speed);
            }
        }

        internal AnimationState CopyFor(Animation a) => new AnimationState
        {
            owner = a, clip = clip, name = name, speed = speed, wrapMode = wrapMode, enabled = enabled,
            startedAt = startedAt
        };
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> _states = new();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }

        public AnimationState this[string name] => _states.Find(s => s.name == name);

        public void AddClip(AnimationClip clip, string newName)
        {
            _states.RemoveAll(s => s.name == newName);
            _states.Add(new AnimationState { owner = this, clip = clip, name = newName, wrapMode = clip.wrapMode });
            if (this.clip == null) this.clip = clip;
        }

        public AnimationClip GetClip(string name) => this[name]?.clip;
        public int GetClipCount() => _states.Count;
        public IEnumerator GetEnumerator() => _states.ToArray().GetEnumerator();

        public bool isPlaying => _states.Exists(s => s.Playing);
        public bool IsPlaying(string name) => this[name]?.Playing == true;

        public bool Play() => clip != null && Play(_states.Find(s => s.clip == clip)?.name ?? "");
        public bool Play(string name)
        {
            var state = this[name];
            if (state == null) return false;
            foreach (var s in _states) s.enabled = false;
            state.enabled = true;
            state.startedAt = Time.time;
            return true;
        }

        // No blending here: the new clip takes over at once.
        public void CrossFade(string name, float fadeLength = 0.3f) => Play(name);

        public void Stop()
        {
            foreach (var s in _states) s.enabled = false;
        }

        public void Stop(string name)
        {
            var s = this[name];
            if (s != null) s.enabled = false;
        }

        internal override Object Copy()
        {
            var a = (Animation)base.Copy();
            a._states = _states.ConvertAll(s => s.CopyFor(a));
            return a;
        }
    }
}
