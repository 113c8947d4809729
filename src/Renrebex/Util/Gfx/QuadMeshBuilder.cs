/*
 * Keeps vertices, UVs and triangle indices in three parallel lists that AddQuad extends and Build
 * copies into a new Mesh. Nothing is ever cleared, so each Build includes every quad added so far.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Renrebex.Util.Gfx
{
    /// <summary>
    /// Collects axis-aligned quads in the XY plane and builds them into one mesh, each quad with
    /// the whole texture mapped onto it.
    /// </summary>
    public class QuadMeshBuilder
    {
        private readonly List<Vector3> Vertices = new List<Vector3>();
        private readonly List<Vector2> Uvs = new List<Vector2>();
        private readonly List<int> Triangles = new List<int>();

        public void AddQuad(Vector2 min, Vector2 max)
        {
            // Indices start after the vertices already present, so the second quad uses vertices 4
            // to 7.
            int first = Vertices.Count;
            Vertices.Add(new Vector3(min.x, min.y, 0f));
            Vertices.Add(new Vector3(min.x, max.y, 0f));
            Vertices.Add(new Vector3(max.x, max.y, 0f));
            Vertices.Add(new Vector3(max.x, min.y, 0f));
            Uvs.Add(new Vector2(0f, 0f));
            Uvs.Add(new Vector2(0f, 1f));
            Uvs.Add(new Vector2(1f, 1f));
            Uvs.Add(new Vector2(1f, 0f));
            // Two triangles, 0-1-2 and 0-2-3, wind clockwise as seen with x right and y up.
            Triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        public Mesh Build()
        {
            Mesh mesh = new Mesh();
            // Vertices are set before triangles because Unity checks triangle indices against the
            // vertex count.
            mesh.vertices = Vertices.ToArray();
            mesh.uv = Uvs.ToArray();
            mesh.triangles = Triangles.ToArray();
            return mesh;
        }
    }
}
