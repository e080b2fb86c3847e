// Stand-in for Unity's drawing calls and their settings: Graphics, GL, Shader, Material and
// QualitySettings. Nothing is rendered: the calls are accepted and draw nothing. A material keeps
// the values set on it; Shader.Find knows every name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1,
    }

    public static class QualitySettings
    {
        // The game renders in linear colour space.
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();

        private Shader(string name) { this.name = name; }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_found)
            {
                if (!s_found.TryGetValue(name, out var shader) || shader == null)
                    s_found[name] = shader = new Shader(name) { hideFlags = HideFlags.DontSave };
                return shader;
            }
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            name = shader.name;
        }

        internal Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        // The stand-in's shaders declare whatever is asked of them.
        public bool HasProperty(string name) => !string.IsNullOrEmpty(name);
        public void SetFloat(string name, float value) { floats[name] = value; }
        public void SetVector(string name, Vector4 value) { vectors[name] = value; }

        // Makes the material current for DrawMeshNow; there is always a pass 0.
        public bool SetPass(int pass) => pass == 0 && shader != null;
    }

    public static class Graphics
    {
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        }
    }

    public static class GL
    {
        private static int s_depth;

        public static void PushMatrix() { s_depth++; }

        public static void PopMatrix()
        {
            if (s_depth == 0) Debug.LogError("Matrix stack empty");
            else s_depth--;
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
