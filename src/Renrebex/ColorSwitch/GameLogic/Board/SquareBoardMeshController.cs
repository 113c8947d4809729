using Renrebex.Util.Gfx;
using UnityEngine;

namespace Renrebex.ColorSwitch.GameLogic.Board
{
    /// <summary>
    /// A board background mesh built from a fill map: one quad per filled cell, optionally an edge
    /// mesh along the rim of the filled area, and a box collider over it. Cell (row, column) is
    /// centred at ((column + 1) * blockSize, (row + 1) * blockSize), which BoardController's
    /// placement of this object turns into the cell's tile position.
    /// </summary>
    public class SquareBoardMeshController : MonoBehaviour
    {
        /// <summary>
        /// Edge width as a fraction of the block size.
        /// </summary>
        private const float EdgeWidth = 0.1f;

        public GameObject EdgeMeshGO { get; private set; }

        private BoxCollider MeshCollider;

        public void GenerateBoardMesh(int[][] fillMap, float blockSize, bool generateEdge)
        {
            QuadMeshBuilder board = new QuadMeshBuilder();
            QuadMeshBuilder edge = new QuadMeshBuilder();
            float half = blockSize * 0.5f;
            float width = blockSize * EdgeWidth;

            for (int row = 0; row < fillMap.Length; row++)
            {
                for (int col = 0; col < fillMap[row].Length; col++)
                {
                    if (!IsFilled(fillMap, row, col))
                    {
                        continue;
                    }
                    float x = (col + 1) * blockSize;
                    float y = (row + 1) * blockSize;
                    board.AddQuad(new Vector2(x - half, y - half), new Vector2(x + half, y + half));

                    // The edge runs outside every side that borders an empty cell or the map's rim.
                    if (!IsFilled(fillMap, row, col - 1))
                        edge.AddQuad(new Vector2(x - half - width, y - half), new Vector2(x - half, y + half));
                    if (!IsFilled(fillMap, row, col + 1))
                        edge.AddQuad(new Vector2(x + half, y - half), new Vector2(x + half + width, y + half));
                    if (!IsFilled(fillMap, row - 1, col))
                        edge.AddQuad(new Vector2(x - half, y - half - width), new Vector2(x + half, y - half));
                    if (!IsFilled(fillMap, row + 1, col))
                        edge.AddQuad(new Vector2(x - half, y + half), new Vector2(x + half, y + half + width));
                }
            }

            Mesh mesh = board.Build();
            GetOrAdd<MeshFilter>(gameObject).mesh = mesh;
            MeshCollider = GetOrAdd<BoxCollider>(gameObject);
            MeshCollider.center = mesh.bounds.center;
            MeshCollider.size = mesh.bounds.size;

            if (generateEdge)
            {
                if (EdgeMeshGO == null)
                {
                    EdgeMeshGO = new GameObject("EdgeMesh");
                    EdgeMeshGO.transform.SetParent(transform, false);
                }
                GetOrAdd<MeshFilter>(EdgeMeshGO).mesh = edge.Build();
            }
        }

        public void EnableMeshCollider(bool enabled)
        {
            MeshCollider.enabled = enabled;
        }

        private static bool IsFilled(int[][] fillMap, int row, int col)
        {
            return row >= 0 && row < fillMap.Length && col >= 0 && col < fillMap[row].Length && fillMap[row][col] == 1;
        }

        private static T GetOrAdd<T>(GameObject owner) where T : Component
        {
            T component = owner.GetComponent<T>();
            return component != null ? component : owner.AddComponent<T>();
        }
    }
}
