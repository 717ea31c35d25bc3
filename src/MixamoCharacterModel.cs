/*
 * A character model read from a binary file under the plugin's assets folder, in the layout the
 * extra skins read ("SUKNMDL1", version 2: bones, then parts; Z-up). Build makes a fresh copy each
 * time: the rig as a Transform hierarchy with the file's bone names, each part as a skinned renderer
 * on it with one plain material, turned to Y-up and scaled. There is no animation-clip format, so
 * the animation file is not read; GojoModelAnimator poses the rig instead.
 */
using System.IO;
using UnityEngine;

namespace GojoSatoruMod
{
    internal sealed class MixamoCharacterModel
    {
        private readonly string key;
        private readonly string modelFile;
        private readonly string textureName;
        private readonly float scale;

        /// <summary>
        /// textureName names the material; animationFile is not read.
        /// </summary>
        internal MixamoCharacterModel(string key, string modelFile, string textureName, float scale, string animationFile)
        {
            this.key = key;
            this.modelFile = modelFile;
            this.textureName = textureName;
            this.scale = scale;
        }

        /// <summary>
        /// A new model root named "mdl" + key, scaled, holding the rig and the renderers; just the
        /// root, with a warning, when the file is absent.
        /// </summary>
        internal GameObject Build()
        {
            GameObject root = new GameObject("mdl" + key);
            root.transform.localScale = Vector3.one * scale;
            string path = JujutsuAssetPaths.Find("assets", modelFile);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning(key + " model: " + path + " is absent, so the body has no rig.");
                return root;
            }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(8)) != "SUKNMDL1" || reader.ReadInt32() != 2)
                {
                    throw new InvalidDataException(path + " is not a version 2 SUKNMDL1 model.");
                }
                Transform[] bones = new Transform[reader.ReadInt32()];
                for (int index = 0; index < bones.Length; index++)
                {
                    bones[index] = new GameObject(reader.ReadString()).transform;
                    int parent = reader.ReadInt32();
                    bones[index].SetParent(parent < 0 ? root.transform : bones[parent], false);
                    bones[index].localPosition = ToYUp(ReadVector3(reader));
                    Quaternion rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle());
                    // The same quarter turn about X, applied to the rotation's axis.
                    bones[index].localRotation = new Quaternion(rotation.x, rotation.z, -rotation.y, rotation.w);
                    bones[index].localScale = ReadVector3(reader);
                }
                Matrix4x4[] bindPoses = new Matrix4x4[bones.Length];
                for (int index = 0; index < bones.Length; index++)
                {
                    bindPoses[index] = (root.transform.worldToLocalMatrix * bones[index].localToWorldMatrix).inverse;
                }
                Material material = new Material(Shader.Find("Standard")) { name = "mat" + textureName };
                int parts = reader.ReadInt32();
                for (int index = 0; index < parts; index++)
                {
                    ReadPart(reader, root.transform, bones, bindPoses, material);
                }
            }
            return root;
        }

        // One part: name, outfit, an unused string, texture name, cutout flag, the vertices
        // (position, normal, uv, four bone indices, four weights) and the triangle indices.
        private static void ReadPart(BinaryReader reader, Transform root, Transform[] bones,
            Matrix4x4[] bindPoses, Material material)
        {
            string name = reader.ReadString();
            reader.ReadInt32();
            reader.ReadString();
            reader.ReadString();
            reader.ReadBoolean();
            int count = reader.ReadInt32();
            Vector3[] vertices = new Vector3[count];
            Vector3[] normals = new Vector3[count];
            Vector2[] uvs = new Vector2[count];
            BoneWeight[] weights = new BoneWeight[count];
            for (int index = 0; index < count; index++)
            {
                vertices[index] = ToYUp(ReadVector3(reader));
                normals[index] = ToYUp(ReadVector3(reader));
                uvs[index] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                weights[index] = new BoneWeight
                {
                    boneIndex0 = reader.ReadInt32(),
                    boneIndex1 = reader.ReadInt32(),
                    boneIndex2 = reader.ReadInt32(),
                    boneIndex3 = reader.ReadInt32(),
                    weight0 = reader.ReadSingle(),
                    weight1 = reader.ReadSingle(),
                    weight2 = reader.ReadSingle(),
                    weight3 = reader.ReadSingle()
                };
            }
            int[] triangles = new int[reader.ReadInt32()];
            for (int index = 0; index < triangles.Length; index++)
            {
                triangles[index] = reader.ReadInt32();
            }
            Mesh mesh = new Mesh
            {
                name = "mesh" + name,
                vertices = vertices,
                normals = normals,
                uv = uvs,
                boneWeights = weights,
                bindposes = bindPoses,
                triangles = triangles
            };
            mesh.RecalculateBounds();
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(root, false);
            SkinnedMeshRenderer renderer = holder.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            renderer.rootBone = bones.Length != 0 ? bones[0] : root;
            renderer.sharedMaterial = material;
        }

        private static Vector3 ReadVector3(BinaryReader reader) =>
            new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        // Z-up to Y-up by a quarter turn about X: file up (0,0,1) becomes (0,1,0).
        private static Vector3 ToYUp(Vector3 stored) => new Vector3(stored.x, stored.z, -stored.y);
    }
}
