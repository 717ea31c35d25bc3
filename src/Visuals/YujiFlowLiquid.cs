/*
 * Builds and animates a closed tube mesh around a forearm, rewriting every vertex each time Draw
 * runs. YujiFlowArm describes the arm as a straight segment with a frame, a tapering radius and a
 * travelling ripple. YujiFlowShell allocates a fixed grid of rings once. Draw then places the
 * taper rings and a domed cap, derives normals from neighbouring vertices, stores a camera-facing
 * rim term in uv.x and uploads the result. The shell material samples the ramp texture with that
 * rim as u and the along-arm position as v.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Side1 and Side2 span each ring's plane, and Axis is the direction the cap lifts along; s
    /// runs from 0 at Start to 1 at Fist.
    /// </summary>
    internal struct YujiFlowArm
    {
        internal Vector3 Start;
        internal Vector3 Fist;
        internal Vector3 Axis;
        internal Vector3 Side1;
        internal Vector3 Side2;
        internal float WristS;
        internal float Span;

        internal Vector3 Point(float s) => Start + (Fist - Start) * s;

        internal float Radius(float s)
        {
            // The radius fraction grows linearly from 0.26 to 0.42 up to WristS, then from 0.42 to
            // 0.58 at the fist; with WristS 0.5, s = 0.25 gives 0.34 × Span. The Max guards stop a
            // WristS of 0 or 1 from dividing by zero.
            float fraction = s < WristS
                ? Mathf.Lerp(0.26f, 0.42f, s / Mathf.Max(1e-6f, WristS))
                : Mathf.Lerp(0.42f, 0.58f,
                    (s - WristS) / Mathf.Max(1e-6f, 1f - WristS));
            return Span * fraction;
        }

        internal static float Wave(float theta, float s, float time)
        {
            const float Amplitude = 0.10f;
            const float Omega1 = 2.1f;
            const float Omega2 = 3.3f;
            const float Drift = 5f;
            const float Drift2 = 8f;
            // Relative ripple made of two sine waves, with 3 and 5 lobes around the ring, moving
            // in opposite directions over time. It is scaled from half strength at s = 0 to full
            // at s = 1, so the ring swings by at most ±10% of its radius.
            return Amplitude * (0.5f + 0.5f * s)
                   * (0.6f * Mathf.Sin(theta * 3f + time * Omega1 + s * Drift)
                      + 0.4f * Mathf.Sin(theta * 5f - time * Omega2 + s * Drift2));
        }

    }

    /// <summary>
    /// One dynamic tube mesh along the arm: a tapered body of rings followed by a rounded cap at the fist.
    /// </summary>
    internal sealed class YujiFlowShell
    {
        /// <summary>
        /// 28 columns × (18 + 5) rows gives 644 vertices and 22 × 28 quads, which is 1232
        /// triangles.
        /// </summary>
        private const int Columns = 28;
        private const int TaperRows = 18;
        private const int CapRows = 5;
        /// <summary>
        /// Shrinks the first ring to 55% of its taper radius, narrowing the tube where it starts.
        /// </summary>
        private const float TuckAtElbow = 0.55f;
        /// <summary>
        /// Cap height as a fraction of the cap radius, which makes the dome slightly flattened.
        /// </summary>
        private const float CapLift = 0.85f;

        private readonly GameObject host;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private readonly Material material;
        private readonly List<Vector3> vertices;
        private readonly List<Vector3> normals;
        private readonly List<Vector2> uvs;
        private readonly int rows;

        internal readonly int VertexCount;
        internal readonly int TriangleCount;

        private YujiFlowShell(GameObject host, Mesh mesh, MeshRenderer renderer, Material material)
        {
            this.host = host;
            this.mesh = mesh;
            this.renderer = renderer;
            this.material = material;
            rows = TaperRows + CapRows;
            int perRow = Columns;
            int total = rows * perRow;
            vertices = new List<Vector3>(total);
            normals = new List<Vector3>(total);
            uvs = new List<Vector2>(total);
            // The lists are filled with placeholder entries so Ring and Normals can assign by
            // index; every vertex colour stays white.
            Color[] colors = new Color[total];
            for (int i = 0; i < total; i++)
            {
                vertices.Add(Vector3.zero);
                normals.Add(Vector3.up);
                uvs.Add(Vector2.zero);
                colors[i] = Color.white;
            }
            int[] faces = new int[(rows - 1) * perRow * 6];
            int indexCursor = 0;
            for (int row = 0; row < rows - 1; row++)
            {
                for (int col = 0; col < perRow; col++)
                {
                    int base0 = row * perRow + col;
                    // Wraps the last column back to column 0 so each ring closes; the final row
                    // starts no quads because it ends the grid.
                    int base1 = row * perRow + (col + 1) % perRow;
                    int base2 = (row + 1) * perRow + (col + 1) % perRow;
                    int base3 = (row + 1) * perRow + col;
                    faces[indexCursor++] = base0;
                    faces[indexCursor++] = base1;
                    faces[indexCursor++] = base2;
                    faces[indexCursor++] = base0;
                    faces[indexCursor++] = base2;
                    faces[indexCursor++] = base3;
                }
            }
            // Flags the mesh for frequent updates, since Draw rewrites vertices, normals and UVs
            // on every call while the triangles stay fixed.
            mesh.MarkDynamic();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.colors = colors;
            mesh.triangles = faces;
            VertexCount = total;
            TriangleCount = faces.Length / 3;
        }

        /// <summary>
        /// False once any of the three Unity objects has been destroyed.
        /// </summary>
        internal bool Alive => host && mesh && renderer;

        internal static YujiFlowShell Create(string name, int queue)
        {
            Material material = JujutsuFxMaterials.CreateBlendedMaterial("matYujiFlowShell",
                YujiFlowGlow.AuraTint, YujiFlowAuraTextures.ShellRamp);
            if (!material)
            {
                // Returns null when no material could be made, so callers must check the result.
                return null;
            }
            material.renderQueue = queue;
            GameObject host = JujutsuFxMesh.Object(name, out Mesh mesh, out MeshRenderer renderer);
            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(host, material);
            // From here on the host owns the mesh, and destroying the host frees it.
            host.AddComponent<MeshKeeper>().Own(mesh);
            // Starts hidden until Show(true) is called.
            host.SetActive(false);
            return new YujiFlowShell(host, mesh, renderer, material);
        }

        /// <summary>The whole-effect scalar. Everything inside is relative, so the tip keeps the note it emits.</summary>
        internal void Level(float whole)
        {
            if (material)
            {
                JujutsuFxMaterials.SetEnvelope(material, YujiFlowGlow.AuraTint, whole);
            }
        }

        internal void Draw(YujiFlowArm arm, float time)
        {
            if (!mesh)
            {
                return;
            }
            float flicker = JujutsuEase.FlickerScaled(time, 0.92f, 6f);
            // The cap uses the fist radius with the same flicker, so it meets the last taper ring.
            float capRadius = arm.Radius(1f) * flicker;
            for (int row = 0; row < TaperRows; row++)
            {
                // Spreads the 18 taper rows from s = 0 to exactly s = 1, so row 17 sits at the
                // fist.
                float s = row / (float)(TaperRows - 1);
                float radius = arm.Radius(s) * flicker;
                if (row == 0)
                {
                    radius *= TuckAtElbow;
                }
                Ring(arm, row, arm.Point(s), radius, s, 1f, time);
            }
            for (int capRow = 1; capRow <= CapRows; capRow++)
            {
                // Cap rows sweep a quarter circle. At capRow 5 the arc is π/2 and the cosine is 0,
                // so the top ring (row 22) collapses to a point on the axis and closes the tube.
                // The ripple is scaled by the same cosine and fades to nothing at the tip.
                float arc = capRow / (float)CapRows * Mathf.PI * 0.5f;
                float cosine = Mathf.Cos(arc);
                Vector3 centre = arm.Fist + arm.Axis * (capRadius * Mathf.Sin(arc) * CapLift);
                Ring(arm, TaperRows - 1 + capRow, centre, capRadius * cosine, 1f, cosine, time);
            }
            // Normals reads neighbouring rings and Fresnel reads the normals, so both must run
            // after every ring is placed and before the upload.
            Normals(arm);
            Fresnel();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            // Bounds are recomputed because the vertices moved, which keeps culling matched to the
            // current shape.
            mesh.RecalculateBounds();
        }

        internal void Show(bool on)
        {
            if (host)
            {
                host.SetActive(on);
            }
        }

        internal void Destroy()
        {
            if (host)
            {
                UnityEngine.Object.Destroy(host);
            }
        }

        private void Ring(YujiFlowArm arm, int row, Vector3 centre, float radius, float s, float waveEnergy, float time)
        {
            int offset = row * Columns;
            for (int col = 0; col < Columns; col++)
            {
                float theta = col / (float)Columns * Mathf.PI * 2f;
                float wave = radius * (1f + YujiFlowArm.Wave(theta, s, time) * waveEnergy);
                Vector3 offsetDir = arm.Side1 * (Mathf.Cos(theta) * wave) + arm.Side2 * (Mathf.Sin(theta) * wave);
                vertices[offset + col] = centre + offsetDir;
                // uv.x is left at 0 here; Fresnel fills it later in the same Draw.
                uvs[offset + col] = new Vector2(0f, s);
            }
        }

        private void Normals(YujiFlowArm arm)
        {
            int perRow = Columns;
            for (int row = 0; row < rows; row++)
            {
                int here = row * perRow;
                // Along-axis difference: one row either side, clamped at the ends rather than wrapped.
                int below = Mathf.Min(rows - 1, row + 1) * perRow;
                int above = Mathf.Max(0, row - 1) * perRow;
                for (int col = 0; col < perRow; col++)
                {
                    // Central differences: around spans the next and previous columns with
                    // wrapping, and along spans the next and previous rows, one-sided at the ends.
                    Vector3 around = vertices[here + (col + 1) % perRow] - vertices[here + (col + perRow - 1) % perRow];
                    Vector3 along = vertices[below + col] - vertices[above + col];
                    Vector3 cross = Vector3.Cross(around, along);
                    // At the collapsed cap tip all vertices coincide and the cross product is
                    // zero, so the arm axis is used instead.
                    normals[here + col] = cross.sqrMagnitude > 1e-18f ? cross.normalized : arm.Axis;
                }
            }
        }

        /// <summary>
        /// 1 − |n·v| against the main camera, written to uv.x. When there is no camera the rim reads as zero.
        /// </summary>
        private void Fresnel()
        {
            Camera camera = Camera.main;
            Vector3 eye = camera ? camera.transform.position : Vector3.zero;
            for (int i = 0; i < uvs.Count; i++)
            {
                float rim = 0f;
                if (camera)
                {
                    Vector3 view = eye - vertices[i];
                    float sqrDistance = view.sqrMagnitude;
                    if (sqrDistance > 1e-12f)
                    {
                        view /= Mathf.Sqrt(sqrDistance);
                        // The absolute value gives faces turned away from the camera the same rim
                        // as faces turned toward it.
                        rim = 1f - Mathf.Abs(Vector3.Dot(normals[i], view));
                    }
                }
                Vector2 uv = uvs[i];
                uv.x = rim;
                uvs[i] = uv;
            }
        }

        /// <summary>Releases the mesh with its carrier, since the carrier is what outlives a tick.</summary>
        private sealed class MeshKeeper : MonoBehaviour
        {
            private Mesh mesh;

            internal void Own(Mesh owned)
            {
                mesh = owned;
            }

            private void OnDestroy()
            {
                if (mesh)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
        }
    }
}
