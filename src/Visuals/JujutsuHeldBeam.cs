/*
 * A held beam of three layers (core, body and haze), each a ribbon from start to end turned to
 * the camera. It is opened once, re-aimed every frame and closed, which destroys its objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Open builds a root GameObject with one child per layer, each owning a mesh and a line
    /// material on the streak texture, then lays the beam once at full width. Aim rewrites every
    /// layer's mesh as a three-point ribbon from start to end, facing the camera. Close destroys
    /// the root, its children and every mesh.
    /// </summary>
    internal sealed class JujutsuHeldBeam
    {
        /// <summary>
        /// The sides are transparent and the middle is opaque white, so each layer fades from spine
        /// to edge and the material supplies the colour.
        /// </summary>
        private static readonly Func<float, Color> Rim = t => new Color(1f, 1f, 1f, 0f);
        private static readonly Func<float, Color> Spine = t => Color.white;

        /// <summary>
        /// One mesh and width per layer, indexed by JujutsuFxLayer.
        /// </summary>
        private readonly Mesh[] meshes = new Mesh[3];
        private readonly Func<float, float>[] widths = new Func<float, float>[3];
        private readonly List<Vector3> path = new List<Vector3>(3);
        private GameObject root;
        /// <summary>
        /// Every width closure reads this when a ribbon is built, so Aim's widthScale resizes all
        /// layers without rebuilding them.
        /// </summary>
        private float scale = 1f;

        public bool IsOpen => root;

        public void Open(Vector3 start, Vector3 end, float coreRadius, Color coreColour,
            float bodyRadius, Color bodyColour, float hazeRadius, Color hazeColour)
        {
            // Closing first lets Open be called again without keeping the previous beam's objects
            // and meshes alive.
            Close();
            root = new GameObject("JujutsuHeldBeam");
            Layer(JujutsuFxLayer.Core, coreRadius, coreColour);
            Layer(JujutsuFxLayer.Edge, bodyRadius, bodyColour);
            Layer(JujutsuFxLayer.Haze, hazeRadius, hazeColour);
            Aim(start, end, 1f);
        }

        /// <summary>
        /// Lays the beam from start to end, every layer widthScale times its width.
        /// </summary>
        public void Aim(Vector3 start, Vector3 end, float widthScale)
        {
            if (!root)
            {
                return;
            }

            scale = widthScale;
            root.transform.SetPositionAndRotation(start, Quaternion.identity);
            Vector3 span = end - start;
            path.Clear();
            // The path points are local to root, which sits at start with no rotation, so span
            // alone places the end.
            path.Add(Vector3.zero);
            path.Add(span * 0.5f);
            path.Add(span);
            Camera view = Camera.main;
            // The face points from the beam's midpoint toward the camera, so the ribbon spreads
            // across the view; without a main camera it faces up.
            Vector3 face = view ? view.transform.position - (start + span * 0.5f) : Vector3.up;

            for (int i = 0; i < meshes.Length; i++)
            {
                if (meshes[i])
                {
                    JujutsuFxMesh.Ribbon(meshes[i], path, face, widths[i], Rim, Spine);
                }
            }
        }

        public void Close()
        {
            if (root)
            {
                UnityEngine.Object.Destroy(root);
            }

            root = null;

            for (int i = 0; i < meshes.Length; i++)
            {
                if (meshes[i])
                {
                    UnityEngine.Object.Destroy(meshes[i]);
                }

                meshes[i] = null;
            }
        }

        private void Layer(JujutsuFxLayer layer, float radius, Color colour)
        {
            int i = (int)layer;
            GameObject item = JujutsuFxMesh.Object("JujutsuHeldBeam" + layer, out meshes[i],
                out MeshRenderer renderer);
            item.transform.SetParent(root.transform, false);
            Material material = JujutsuFxMaterials.CreateLineMaterial("matJujutsuHeldBeam" + layer,
                colour, JujutsuFxMaterials.GlowFor(layer), JujutsuFxTextures.Streak);

            if (material)
            {
                renderer.sharedMaterial = material;
                JujutsuFxMaterials.Claim(item, material);
            }

            // The closure captures radius, so the width is fixed at Open while scale follows later
            // Aim calls: a core radius of 0.1 at scale 1.5 gives 0.3 metres.
            widths[i] = t => radius * 2f * scale;
        }
    }
}
