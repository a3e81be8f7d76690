// Stands in for the engine's animation, sound, particles, lights and lines: nothing is played or drawn; the
// components keep the values they are given.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<string, int> integers = new Dictionary<string, int>();
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public float speed { get; set; } = 1;

        public int GetInteger(string name)
        {
            int value;
            return integers.TryGetValue(name, out value) ? value : 0;
        }

        public void SetInteger(string name, int value) { integers[name] = value; }
        public void SetBool(string name, bool value) { bools[name] = value; }
        public void Play(string stateName) { }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop, while in Unity it turns false when a clip that does not
        /// loop ends.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public class ParticleSystem : Component
    {
        public float emissionRate { get; set; }
        public bool enableEmission { get; set; } = true;
        public Color startColor { get; set; }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1;
    }

    public class LineRenderer : Component
    {
        Vector3[] positions = new Vector3[2];
        float startWidth = 1, endWidth = 1;

        public Material material { get; set; }
        public bool useWorldSpace { get; set; } = true;

        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        public void SetVertexCount(int count) { System.Array.Resize(ref positions, count); }
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
    }
}
