// Stand-in for the game engine (UnityEngine): materials, property blocks and shaders holding the values set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>
        /// Returns a new shader even for an unknown name in this stub, unlike Unity, which gives
        /// null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = ids.Count + 1;
                    ids[name] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        /// <summary>
        /// True only once a value is set here; Unity asks the shader.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
        public Color GetColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color color ? color : default;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other == null)
            {
                return;
            }
            foreach (KeyValuePair<int, object> entry in other.values)
            {
                values[entry.Key] = entry.Value;
            }
        }
    }
}
