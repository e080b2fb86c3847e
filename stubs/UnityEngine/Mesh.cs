// Stand-in for Unity's Mesh and Bounds. Nothing is uploaded or drawn: the mesh keeps the
// vertices, colours, UVs and sub-mesh index lists the code sets, so they can be read back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Unity's MeshTopology also has Quads, Lines, LineStrip and Points; this stub has only
    /// Triangles.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0,
    }

    public struct Bounds
    {
        private Vector3 _center, _size;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _size = size;
        }

        /// <summary>
        /// Unity's Bounds has public, settable center and size, plus extents, min and max. Here
        /// only center and size exist, and they are internal and read-only, so code outside this
        /// assembly can read nothing back from a Bounds.
        /// </summary>
        internal Vector3 center => _center;
        internal Vector3 size => _size;
    }

    public sealed class Mesh : Object
    {
        internal readonly List<Vector3> vertices = new List<Vector3>();
        internal readonly List<Color> colors = new List<Color>();
        // UV channels by index.
        internal readonly Dictionary<int, List<Vector2>> uvs = new Dictionary<int, List<Vector2>>();
        internal readonly List<(int[] indices, MeshTopology topology)> subMeshes = new List<(int[], MeshTopology)>();
        internal bool dynamic;
        private Bounds _bounds;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
            }
        }

        public Bounds bounds { get => _bounds; set => _bounds = value; }

        public void MarkDynamic() { dynamic = true; }

        /// <summary>
        /// Unity's Clear takes an optional keepVertexLayout argument; this stub's Clear takes none.
        /// </summary>
        public void Clear()
        {
            vertices.Clear();
            colors.Clear();
            uvs.Clear();
            subMeshes.Clear();
            _bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices.Clear();
            vertices.AddRange(inVertices);
        }

        public void SetColors(List<Color> inColors)
        {
            if (inColors.Count != 0 && inColors.Count != vertices.Count)
                throw new ArgumentException("Mesh.colors is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            colors.Clear();
            colors.AddRange(inColors);
        }

        public void SetUVs(int channel, List<Vector2> inUVs)
        {
            if (inUVs.Count != 0 && inUVs.Count != vertices.Count)
                throw new ArgumentException("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            uvs[channel] = new List<Vector2>(inUVs);
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) =>
            SetIndices(indices.ToArray(), topology, submesh, calculateBounds);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            // Bad indices are refused with an error in the log, and the sub-mesh is left as it was.
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            int limit = indexFormat == IndexFormat.UInt16 ? 65536 : int.MaxValue;
            foreach (int i in indices)
                if (i < 0 || i >= vertices.Count || i >= limit)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + vertices.Count);
                    return;
                }
            subMeshes[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) _bounds = BoundsOf(vertices);
        }

        private static Bounds BoundsOf(List<Vector3> points)
        {
            if (points.Count == 0) return default;
            Vector3 min = points[0], max = points[0];
            foreach (var p in points)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return new Bounds(new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, (min.z + max.z) / 2f),
                new Vector3(max.x - min.x, max.y - min.y, max.z - min.z));
        }
    }
}
