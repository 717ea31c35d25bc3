/*
 * Primitive shapes for effects, built at run time. A quad shares one unit mesh lying in its local
 * XY plane and facing along local z, as Unity's own quad does.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuPrimitives
    {
        private static Mesh quad;

        /// <summary>
        /// A one metre quad at position with a MeshFilter and a MeshRenderer. No collider is
        /// made, so keepCollider has nothing to keep: every caller passes false.
        /// </summary>
        internal static GameObject Quad(string name, Vector3 position, bool keepCollider)
        {
            GameObject item = new GameObject(name);
            item.transform.position = position;
            item.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            item.AddComponent<MeshRenderer>();
            return item;
        }

        // Built once and rebuilt only if something destroyed it.
        private static Mesh QuadMesh()
        {
            if (quad)
            {
                return quad;
            }

            quad = new Mesh { name = "JujutsuQuad" };
            quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            quad.RecalculateBounds();
            return quad;
        }
    }
}
