/*
 * Mesh effect objects and the shapes rewritten into their meshes each frame. A ring is an annulus
 * in the object's local XZ plane (angle 0 on +x, turning toward +z) built from three rows of
 * vertices: inner edge, middle and outer edge. A ribbon is a strip along a path with three rows
 * across it: side edge, spine and side edge. Both are wound to face their normal (local up for a
 * ring, face for a ribbon) and carry u along and v across.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxMesh
    {
        /// <summary>
        /// A new GameObject with a new, caller-owned mesh in its MeshFilter and a prepared
        /// MeshRenderer.
        /// </summary>
        internal static GameObject Object(string name, out Mesh mesh, out MeshRenderer renderer)
        {
            GameObject item = new GameObject(name);
            mesh = new Mesh { name = name + "Mesh" };
            item.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = item.AddComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            return item;
        }

        /// <summary>
        /// Rewrites mesh as a ring from inner to outer with segments steps around. Each edge
        /// wavers by up to half of roughness times the band's width, along a shape fixed by seed;
        /// height, when given, lifts every vertex at an angle (in radians) to height(angle).
        /// </summary>
        internal static void Ring(Mesh mesh, float inner, float outer, Color innerColour,
            Color middleColour, Color outerColour, int segments, float roughness, int seed,
            Func<float, float> height)
        {
            segments = Mathf.Max(3, segments);
            float band = (outer - inner) * roughness;
            Vector3[] vertices = new Vector3[(segments + 1) * 3];
            Vector2[] uv = new Vector2[vertices.Length];
            Color[] colours = new Color[vertices.Length];

            for (int i = 0; i <= segments; i++)
            {
                float angle = i * 2f * Mathf.PI / segments;
                Vector3 way = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 lift = Vector3.up * (height != null ? height(angle) : 0f);
                float near = Mathf.Max(0f, inner + band * Waver(angle, seed));
                float far = Mathf.Max(near + 0.001f, outer + band * Waver(angle, seed + 1));
                float u = (float)i / segments;

                vertices[i * 3] = way * near + lift;
                vertices[i * 3 + 1] = way * ((near + far) * 0.5f) + lift;
                vertices[i * 3 + 2] = way * far + lift;
                colours[i * 3] = innerColour;
                colours[i * 3 + 1] = middleColour;
                colours[i * 3 + 2] = outerColour;
                uv[i * 3] = new Vector2(u, 0f);
                uv[i * 3 + 1] = new Vector2(u, 0.5f);
                uv[i * 3 + 2] = new Vector2(u, 1f);
            }

            Fill(mesh, vertices, uv, colours, segments);
        }

        /// <summary>
        /// Rewrites mesh as a ribbon along path (local points, read before returning) lying
        /// across face: at t from 0 on the first point to 1 on the last it is width(t) wide,
        /// edge(t) at its sides and spine(t) down its middle. Fewer than two points clear it.
        /// </summary>
        internal static void Ribbon(Mesh mesh, List<Vector3> path, Vector3 face,
            Func<float, float> width, Func<float, Color> edge, Func<float, Color> spine)
        {
            int last = path.Count - 1;

            if (last < 1)
            {
                mesh.Clear();
                return;
            }

            Vector3[] vertices = new Vector3[(last + 1) * 3];
            Vector2[] uv = new Vector2[vertices.Length];
            Color[] colours = new Color[vertices.Length];

            for (int i = 0; i <= last; i++)
            {
                float t = (float)i / last;
                Vector3 along = path[Mathf.Min(i + 1, last)] - path[Mathf.Max(i - 1, 0)];
                Vector3 side = Vector3.Cross(along, face).normalized * (width(t) * 0.5f);
                Color rim = edge(t);

                vertices[i * 3] = path[i] + side;
                vertices[i * 3 + 1] = path[i];
                vertices[i * 3 + 2] = path[i] - side;
                colours[i * 3] = rim;
                colours[i * 3 + 1] = spine(t);
                colours[i * 3 + 2] = rim;
                uv[i * 3] = new Vector2(t, 0f);
                uv[i * 3 + 1] = new Vector2(t, 0.5f);
                uv[i * 3 + 2] = new Vector2(t, 1f);
            }

            Fill(mesh, vertices, uv, colours, last);
        }

        // Writes columns + 1 columns of three rows, joined into two strips of quads.
        private static void Fill(Mesh mesh, Vector3[] vertices, Vector2[] uv, Color[] colours, int columns)
        {
            int[] triangles = new int[columns * 12];
            int n = 0;

            for (int i = 0; i < columns; i++)
            {
                for (int row = 0; row < 2; row++)
                {
                    int a = i * 3 + row;
                    int d = a + 3;

                    triangles[n++] = a;
                    triangles[n++] = d + 1;
                    triangles[n++] = a + 1;
                    triangles[n++] = a;
                    triangles[n++] = d;
                    triangles[n++] = d + 1;
                }
            }

            mesh.Clear();
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.colors = colours;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
        }

        // A smooth closed wobble of -0.5..0.5 around the circle; the seed picks its phases.
        private static float Waver(float angle, int seed)
        {
            float first = (seed & 1023) * 0.37f;
            float second = ((seed >> 10) & 1023) * 0.53f;
            return 0.3f * Mathf.Sin(angle * 3f + first) + 0.2f * Mathf.Sin(angle * 7f + second);
        }
    }
}
