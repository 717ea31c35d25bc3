/*
 * Reads a binary model holding six extra outfits once, and turns each of its parts into a skinned
 * renderer fitted to Yuji's live skeleton. RegisterOnPrefab runs on the body prefab. It adds one
 * hidden child group per outfit and a DEFAULT group holding his existing renderers, then replaces
 * the skin selector's list with skins that only switch those groups on and off. Apply runs on each
 * live model that carries those groups. It loads the file, matches file bones to live bones by
 * name, measures scale and per-bone offsets, builds every part's mesh and material under its
 * group, and reports each outfit's top height to the neck fit. Every model shares the static file
 * data and the texture cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GojoSatoruMod.Content;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Yuji's extra outfits. They are read from a model file beside the plugin, built as
    /// skinned renderers on his own rig and offered as skins by his own skin selector.
    ///
    /// The file is in Z-up coordinates and is carried across to Unity's Y-up by a rotation
    /// about X, so normals stay perpendicular to their surfaces.
    /// </summary>
    internal static class YujiExtraSkins
    {
        /// <summary>
        /// Looked up under the plugin's assets folder both when registering and when loading, so
        /// skins are registered only if this file exists.
        /// </summary>
        private const string ModelFileName = "yuji-skins.model";
        private const string TextureDirectoryName = "yuji-skins";

        /// <summary>
        /// Load fills boneNames, rest and parts together, and they share indices: boneNames[i] and
        /// rest[i] describe the same bone, and each part's weights point at these indices.
        /// </summary>
        private static string[] boneNames;
        /// <summary>
        /// Each bone's rest matrix in file space, still Z-up and unscaled, built by chaining local
        /// transforms down from the root.
        /// </summary>
        private static Matrix4x4[] rest;
        /// <summary>
        /// Null until the first Load. After that it holds only parts whose outfit index is in
        /// range, and an empty list means there is nothing to build.
        /// </summary>
        private static List<Part> parts;
        /// <summary>
        /// Set by the first decal report, so that report reaches the log only once.
        /// </summary>
        private static bool reportedMaterial;

        // The extra outfits, in the order of their groups on the model.
        private static readonly string[] SkinNames =
        {
            "SECOND", "THIRD", "FOURTH", "FIFTH", "SIXTH", "SEVENTH"
        };

        // Icon background and foreground per skin, the default one first.
        private static readonly (Color background, Color foreground)[] SkinIconColors =
        {
            (new Color(0.9f, 0.42f, 0.3f), new Color(0.28f, 0.11f, 0.09f)),
            (new Color(0.62f, 0.66f, 0.72f), new Color(0.18f, 0.2f, 0.24f)),
            (new Color(0.45f, 0.58f, 0.86f), new Color(0.13f, 0.17f, 0.29f)),
            (new Color(0.78f, 0.72f, 0.36f), new Color(0.24f, 0.21f, 0.1f)),
            (new Color(0.36f, 0.62f, 0.45f), new Color(0.11f, 0.2f, 0.14f)),
            (new Color(0.07f, 0.09f, 0.2f), new Color(0.62f, 0.1f, 0.09f))
        };

        /// <summary>
        /// Adds the outfit groups and the skins that show them to Yuji's prefab.
        ///
        /// It changes nothing when the file or the skin controller is absent.
        /// </summary>
        internal static void RegisterOnPrefab(GameObject bodyPrefab)
        {
            try
            {
                if (bodyPrefab == null)
                {
                    return;
                }
                // Searched with inactive children included; a prefab without a skin controller is
                // left unchanged.
                RoR2.ModelSkinController controller = bodyPrefab.GetComponentInChildren<RoR2.ModelSkinController>(true);
                if (controller == null)
                {
                    return;
                }
                // Only existence is checked here. Load parses the file later, when a live model
                // first gets its outfits.
                if (!File.Exists(JujutsuAssetPaths.Find("assets", ModelFileName)))
                {
                    Plugin.Log.LogInfo("Yuji extra skins: " + ModelFileName +
                        " is absent, so only his own outfit is offered.");
                    return;
                }

                // The groups go under the character model when the controller links one, otherwise
                // under the controller's own object. Apply later looks for them as direct children
                // of the CharacterModel's transform.
                Transform modelRoot = controller.characterModel != null
                    ? controller.characterModel.transform : controller.transform;

                // One hidden group per extra outfit, and a DEFAULT group that holds everything
                // already worn. A skin is only its outfit's group shown, so switching back is a
                // matter of toggles rather than renderer surgery.
                GameObject[] groups = new GameObject[SkinNames.Length];
                // MakeGroup reuses a child of the same name, so running this twice on one prefab
                // adds no extra groups.
                for (int index = 0; index < groups.Length; index++)
                {
                    groups[index] = MakeGroup(modelRoot, "YujiOutfit" + SkinNames[index]);
                    groups[index].SetActive(false);
                }
                GameObject defaultGroup = MakeGroup(modelRoot, "YujiOutfitDEFAULT");
                defaultGroup.SetActive(true);

                // Every skinned renderer under the model, inactive ones included, is moved into
                // DEFAULT so that one toggle hides his whole own outfit.
                SkinnedMeshRenderer[] renderers =
                    modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    // Skipped are the default group itself, anything already inside an outfit
                    // group, and anything already under DEFAULT, so a second run reparents nothing
                    // twice.
                    if (renderer.gameObject == defaultGroup
                        || IsInside(renderer.transform, groups)
                        || renderer.transform.IsChildOf(defaultGroup.transform))
                    {
                        continue;
                    }
                    // worldPositionStays true keeps each renderer at the same world pose after it
                    // changes parent.
                    renderer.transform.SetParent(defaultGroup.transform, true);
                }

                // Every extra skin switches ownMeshes off; only the DEFAULT skin, built with shown
                // -1, switches it on.
                List<GameObject> ownMeshes = new List<GameObject> { defaultGroup };
                // The skin order is DEFAULT first, then SECOND to SEVENTH. Each extra skin's shown
                // index equals its group index, and its colour index is one higher.
                List<RoR2.SkinDef> skins = new List<RoR2.SkinDef>
                {
                    BuildSkin("DEFAULT", -1, 0, modelRoot.gameObject, groups, ownMeshes)
                };
                for (int index = 0; index < groups.Length; index++)
                {
                    skins.Add(BuildSkin(SkinNames[index], index, index + 1,
                        modelRoot.gameObject, groups, ownMeshes));
                }
                // Replaces the controller's whole list, so any skins it held before are no longer
                // offered.
                controller.skins = skins.ToArray();

                Plugin.Log.LogInfo("Yuji extra skins: registered " + skins.Count + " skins on "
                    + bodyPrefab.name + ".");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Yuji extra skins could not be registered: " + exception);
            }
        }

        // Logs the live pose of a few bones against the file's rest pose.
        private static void ReportRest(Transform[] bones, Transform root)
        {
            // Live values are taken into the model root's space for the comparison. File values
            // are printed as stored, before the Y-up turn and the scale that MeasureAgainstRig
            // applies.
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            string[] sample = { "mixamorig:Hips", "mixamorig:Spine", "mixamorig:Head",
                "mixamorig:LeftArm", "mixamorig:LeftHand", "mixamorig:LeftFoot" };
            foreach (string name in sample)
            {
                int boneIndex = Array.IndexOf(boneNames, name);
                if (boneIndex < 0 || !bones[boneIndex])
                {
                    continue;
                }
                Vector3 live = toRoot.MultiplyPoint3x4(bones[boneIndex].position);
                Vector3 baked = rest[boneIndex].GetColumn(3);
                // Each rotation is rebuilt with a matrix's third column as forward and its second
                // as up. The twist is the angle in degrees between the live and the file rotation.
                Quaternion liveRot = Quaternion.LookRotation(
                    (toRoot * bones[boneIndex].localToWorldMatrix).GetColumn(2),
                    (toRoot * bones[boneIndex].localToWorldMatrix).GetColumn(1));
                Quaternion bakedRot = Quaternion.LookRotation(
                    rest[boneIndex].GetColumn(2), rest[boneIndex].GetColumn(1));
                Plugin.Log.LogInfo("Yuji extra skins: " + name
                    + " live=" + string.Format("({0:0.000},{1:0.000},{2:0.000}) ", live.x, live.y, live.z)
                    + "file=" + string.Format("({0:0.000},{1:0.000},{2:0.000}) ", baked.x, baked.y, baked.z)
                    + string.Format("twist={0:0.0} deg", Quaternion.Angle(liveRot, bakedRot)));
            }
        }

        /// <summary>
        /// Finds a direct child by name or creates one, gives it the root's layer, and parents it
        /// without changing its local pose.
        /// </summary>
        private static GameObject MakeGroup(Transform root, string name)
        {
            Transform existing = root.Find(name);
            GameObject group = existing != null ? existing.gameObject : new GameObject(name);
            group.layer = root.gameObject.layer;
            group.transform.SetParent(root, false);
            return group;
        }

        /// <summary>
        /// True when the candidate is one of the groups or lies beneath one, since
        /// Transform.IsChildOf also counts the transform itself.
        /// </summary>
        private static bool IsInside(Transform candidate, GameObject[] groups)
        {
            foreach (GameObject group in groups)
            {
                if (candidate.IsChildOf(group.transform))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// shown is the index of the one outfit group this skin switches on, or -1 for the default
        /// look; colorIndex picks the icon colours.
        /// </summary>
        private static RoR2.SkinDef BuildSkin(string skinName, int shown, int colorIndex,
            GameObject root, GameObject[] groups, List<GameObject> ownMeshes)
        {
            RoR2.SkinDef skin = ScriptableObject.CreateInstance<RoR2.SkinDef>();
            skin.name = "skinYuji" + skinName;
            skin.nameToken = "CODEX_YUJI_SKIN_" + skinName + "_NAME";
            // Clamped into the colour table, so an index past its end, such as 6 for SEVENTH,
            // takes the last pair at 5.
            int tint = Mathf.Clamp(colorIndex, 0, SkinIconColors.Length - 1);
            // LoadIcon is given the icon name and a factory that makes an icon from this skin's
            // colour pair.
            skin.icon = GojoAssets.LoadIcon("yuji-skin-" + skinName.ToLowerInvariant(),
                () => GojoAssets.CreateSkinIcon("texYujiSkin" + skinName,
                    SkinIconColors[tint].background, SkinIconColors[tint].foreground));
            skin.rootObject = root;
            skin.baseSkins = Array.Empty<RoR2.SkinDef>();
            skin.unlockableDef = null;

            RoR2.SkinDefParams parameters = ScriptableObject.CreateInstance<RoR2.SkinDefParams>();
            parameters.name = "skinParamsYuji" + skinName;
            // Every replacement list is empty, so this skin changes the model only by switching
            // objects on and off.
            parameters.rendererInfos = Array.Empty<RoR2.CharacterModel.RendererInfo>();
            parameters.meshReplacements = Array.Empty<RoR2.SkinDefParams.MeshReplacement>();
            parameters.projectileGhostReplacements = Array.Empty<RoR2.SkinDefParams.ProjectileGhostReplacement>();
            parameters.minionSkinReplacements = Array.Empty<RoR2.SkinDefParams.MinionSkinReplacement>();

            List<RoR2.SkinDefParams.GameObjectActivation> activations =
                new List<RoR2.SkinDefParams.GameObjectActivation>();
            // Every skin lists all outfit groups and the default group, so choosing any skin sets
            // all of them. For FOURTH, shown is 2: group 2 turns on, while the other five groups
            // and DEFAULT turn off.
            for (int index = 0; index < groups.Length; index++)
            {
                activations.Add(new RoR2.SkinDefParams.GameObjectActivation
                {
                    gameObject = groups[index],
                    shouldActivate = index == shown
                });
            }
            // shown < 0 holds only for DEFAULT, the one skin that turns the own meshes back on.
            foreach (GameObject mesh in ownMeshes)
            {
                activations.Add(new RoR2.SkinDefParams.GameObjectActivation
                {
                    gameObject = mesh,
                    shouldActivate = shown < 0
                });
            }
            parameters.gameObjectActivations = activations.ToArray();
            skin.skinDefParams = parameters;
            skin.Bake();
            return skin;
        }

        // Cached so one decode serves every part that names the texture.
        private static readonly Dictionary<string, Texture2D> textureCache =
            new Dictionary<string, Texture2D>();

        // Models that already carry the outfits, by instance id.
        private static readonly HashSet<int> applied = new HashSet<int>();

        /// <summary>
        /// Adds the extra outfit meshes to Yuji's model. A no-op when the file or the body's
        /// outfit groups are absent, so other characters are untouched.
        /// </summary>
        internal static void Apply(RoR2.CharacterModel characterModel)
        {
            try
            {
                if (characterModel == null)
                {
                    return;
                }
                // Only models that got their outfit groups from RegisterOnPrefab get past this
                // point; any other model returns before the file is read.
                GameObject[] groups = FindGroups(characterModel);
                if (groups == null)
                {
                    return;
                }
                // Load parses the file on its first call only; later calls reuse that result.
                if (!Load())
                {
                    return;
                }
                // The model is marked before any mesh is built, so it is handled once even if the
                // steps below return early or throw.
                if (!applied.Add(characterModel.GetInstanceID()))
                {
                    return;
                }

                // Every outfit material is copied from this template's material.
                SkinnedMeshRenderer template = FindTemplate(characterModel);
                if (template == null)
                {
                    Plugin.Log.LogWarning("Yuji extra skins: the rig has no skinned renderer to "
                        + "take a material from. Skipped.");
                    return;
                }

                // Unresolved bones come back as the model's own transform and are not counted in
                // found.
                Transform[] bones = ResolveBones(characterModel, out int found);
                Plugin.Log.LogInfo("Yuji extra skins: " + found + " of " + boneNames.Length
                    + " bones found on the live rig by name.");
                // At least half the file's bones must resolve, using integer division: with 65
                // file bones, 32 found is enough and 31 is not.
                if (found < boneNames.Length / 2)
                {
                    Plugin.Log.LogWarning("Yuji extra skins: too few bones resolved. Skipped.");
                    return;
                }

                // Bind poses, offsets and scale are measured once here and shared by every part
                // built below.
                MeasureAgainstRig(bones, characterModel.transform, out Matrix4x4[] bindPoses,
                    out Vector3[] offsets, out float scale);
                ReportRest(bones, characterModel.transform);

                int built = 0;
                // The highest vertex each outfit reaches; decals do not count.
                float[] outfitTops = new float[groups.Length];
                for (int index = 0; index < outfitTops.Length; index++)
                {
                    // float.MinValue marks an outfit with no counted part, and it stays there when
                    // the outfit has only decals or no parts.
                    outfitTops[index] = float.MinValue;
                }
                foreach (Part part in parts)
                {
                    // The cast to uint turns a negative outfit index into a huge number, so one
                    // comparison rejects both negative and too-large indices.
                    if ((uint)part.Outfit >= (uint)groups.Length)
                    {
                        continue;
                    }
                    // Each part goes under its outfit's group, so that skin's toggle shows or
                    // hides it.
                    float top = BuildRenderer(part, bones, bindPoses, offsets, scale, template,
                        groups[part.Outfit].transform);
                    if (!IsDecal(part) && top > outfitTops[part.Outfit])
                    {
                        outfitTops[part.Outfit] = top;
                    }
                    ++built;
                }
                // The heights are passed in group order, with index 0 for SECOND, and are given in
                // the model root's space before skinning.
                JujutsuNeckFit.NoteOutfitHeights(outfitTops);
                Plugin.Log.LogInfo("Yuji extra skins: built " + built + " outfit renderers on "
                    + characterModel.name + ".");
                TextureAudit.LogSummary();
            }
            catch (Exception exception)
            {
                // The outfits are optional; the body that would carry them is not.
                Plugin.Log.LogError("Yuji extra skins could not be applied: " + exception);
            }
        }

        // The renderer with the most vertices that has a mesh and a material.
        private static SkinnedMeshRenderer FindTemplate(RoR2.CharacterModel characterModel)
        {
            SkinnedMeshRenderer best = null;
            foreach (SkinnedMeshRenderer renderer in
                characterModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // sharedMesh is tested with Unity's object truth test, so a destroyed mesh counts
                // as missing.
                if (!renderer.sharedMesh || renderer.sharedMaterial == null)
                {
                    continue;
                }
                // On a tie the first renderer found is kept, since only a strictly larger vertex
                // count replaces it.
                if (best == null || renderer.sharedMesh.vertexCount > best.sharedMesh.vertexCount)
                {
                    best = renderer;
                }
            }
            return best;
        }

        private static GameObject[] FindGroups(RoR2.CharacterModel characterModel)
        {
            GameObject[] groups = new GameObject[SkinNames.Length];
            for (int index = 0; index < groups.Length; index++)
            {
                // Transform.Find with a plain name looks only at direct children. If any one group
                // is missing, the model gets no outfits.
                Transform group = characterModel.transform.Find("YujiOutfit" + SkinNames[index]);
                if (!group)
                {
                    return null;
                }
                groups[index] = group.gameObject;
            }
            return groups;
        }

        // Matches every file bone to a live transform by exact name, then by name suffix;
        // a bone that is not found falls back to the model's own transform.
        private static Transform[] ResolveBones(RoR2.CharacterModel characterModel, out int found)
        {
            // Ordinal matching is case-sensitive. When two transforms share a name, the first one
            // met in the GetComponentsInChildren walk keeps the entry.
            Dictionary<string, Transform> byName = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform transform in characterModel.GetComponentsInChildren<Transform>(true))
            {
                if (!byName.ContainsKey(transform.name))
                {
                    byName[transform.name] = transform;
                }
            }

            found = 0;
            Transform[] bones = new Transform[boneNames.Length];
            for (int index = 0; index < boneNames.Length; index++)
            {
                if (byName.TryGetValue(boneNames[index], out Transform bone))
                {
                    bones[index] = bone;
                    found++;
                    continue;
                }
                // The suffix pass takes the first entry whose name ends with the file name. For
                // example, file 'mixamorig:Hips' matches a live 'Rig_mixamorig:Hips'. Among
                // several such names, the winner depends on the dictionary's enumeration order.
                foreach (KeyValuePair<string, Transform> entry in byName)
                {
                    if (entry.Key.EndsWith(boneNames[index], StringComparison.Ordinal))
                    {
                        bones[index] = entry.Value;
                        found++;
                        break;
                    }
                }
                // The fallback keeps every bone slot filled, so the bone indices in the weights
                // never point at a null entry.
                if (!bones[index])
                {
                    bones[index] = characterModel.transform;
                }
            }
            return bones;
        }

        // Z-up file coordinates to Unity's Y-up.
        private static Vector3 ToRigSpace(Vector3 stored)
        {
            // A quarter turn about X with no mirroring: file up (0,0,1) becomes (0,1,0) and file
            // (0,1,0) becomes (0,0,-1). Triangle winding is therefore unchanged.
            return new Vector3(stored.x, stored.z, -stored.y);
        }

        // Hips-to-head distance on the live rig over the same distance in the file.
        private static float MeasureScale(Transform[] bones, Matrix4x4 toRoot)
        {
            // Both bones are looked up by exact file name. If either is missing, the scale stays
            // 1.
            int hips = Array.IndexOf(boneNames, "mixamorig:Hips");
            int head = Array.IndexOf(boneNames, "mixamorig:Head");
            if (hips < 0 || head < 0 || !bones[hips] || !bones[head])
            {
                return 1f;
            }
            float live = Vector3.Distance(toRoot.MultiplyPoint3x4(bones[hips].position),
                toRoot.MultiplyPoint3x4(bones[head].position));
            // The file distance needs no Z-up conversion, because a rotation does not change
            // lengths. For example, a live 1.2 over a file 120 gives 0.01.
            float file = Vector3.Distance(rest[hips].GetColumn(3), rest[head].GetColumn(3));
            // Written as !(file > 0.0001f) so that a NaN length also falls back to 1.
            if (!(file > 0.0001f))
            {
                return 1f;
            }
            return live / file;
        }

        // Bind poses come from the live bones; each bone's offset is where the live bone sits
        // against its scaled file rest position, so vertices follow the bones they weigh on.
        private static void MeasureAgainstRig(Transform[] bones, Transform root,
            out Matrix4x4[] bindPoses, out Vector3[] offsets, out float scale)
        {
            bindPoses = new Matrix4x4[bones.Length];
            offsets = new Vector3[bones.Length];
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            scale = MeasureScale(bones, toRoot);
            for (int index = 0; index < bones.Length; index++)
            {
                // Each bone's current matrix in the model root's space. Because ResolveBones fills
                // every slot, the identity branch is reached only for a destroyed transform.
                Matrix4x4 rigRest = bones[index]
                    ? toRoot * bones[index].localToWorldMatrix
                    : Matrix4x4.identity;
                // Its inverse is the bind pose, so vertices placed in root space are skinned
                // relative to the bone's current pose.
                bindPoses[index] = rigRest.inverse;
                // For example, a live bone at (0,1,0) whose file rest (0,0,95) converts to
                // (0,95,0) and scales by 0.01 to (0,0.95,0) gets the offset (0,0.05,0).
                offsets[index] = (Vector3)rigRest.GetColumn(3)
                    - ToRigSpace(rest[index].GetColumn(3)) * scale;
            }
            Plugin.Log.LogInfo(string.Format(
                "Yuji extra skins: outfits scaled by {0:0.000} onto the rig, Z-up taken to Y-up.", scale));
        }

        // Builds one part's renderer under its outfit group and returns its highest vertex.
        private static float BuildRenderer(Part part, Transform[] bones, Matrix4x4[] bindPoses,
            Vector3[] offsets, float scale, SkinnedMeshRenderer template, Transform parent)
        {
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices reach
            // only 65536 vertices.
            int count = part.Vertices.Length;
            Mesh mesh = new Mesh
            {
                name = "meshYuji_" + part.Name,
                indexFormat = count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            Vector3[] vertices = new Vector3[count];
            Vector3[] normals = new Vector3[count];
            float top = float.MinValue;
            for (int index = 0; index < count; index++)
            {
                BoneWeight weight = part.Weights[index];
                // A vertex moves by the weighted mean of its bones' offsets. For example, weight
                // 0.75 on a bone offset 0.1 up and 0.25 on one offset 0.2 up moves it 0.125 up.
                // Weight 0.5 on a single bone moves it by that bone's full offset, after the
                // division below.
                Vector3 offset = offsets[weight.boneIndex0] * weight.weight0
                    + offsets[weight.boneIndex1] * weight.weight1
                    + offsets[weight.boneIndex2] * weight.weight2
                    + offsets[weight.boneIndex3] * weight.weight3;
                float total = weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3;
                // When the total weight is zero, the vertex stays at its converted, scaled
                // position with no offset.
                vertices[index] = ToRigSpace(part.Vertices[index]) * scale
                    + (total > 0.0001f ? offset / total : Vector3.zero);
                // Normals are turned but not scaled, since a uniform scale leaves their direction
                // unchanged.
                normals[index] = ToRigSpace(part.Normals[index]);
                // top is the highest y in the model root's space before skinning, which Apply
                // collects per outfit.
                if (vertices[index].y > top)
                {
                    top = vertices[index].y;
                }
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = part.Uvs;
            // The bone indices in the weights point into boneNames, whose order the bones array
            // and bind poses given here also follow.
            mesh.boneWeights = part.Weights;
            mesh.bindposes = bindPoses;
            mesh.triangles = part.Triangles;
            mesh.RecalculateBounds();

            GameObject holder = new GameObject(part.Name) { layer = parent.gameObject.layer };
            holder.transform.SetParent(parent, false);
            SkinnedMeshRenderer renderer = holder.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            // bones[0] is the first file bone, either resolved or the model's transform; the
            // parent group is used only when the file has no bones.
            renderer.rootBone = bones.Length != 0 && bones[0] ? bones[0] : parent;
            renderer.sharedMaterial = BuildMaterial(template, part);
            renderer.quality = SkinQuality.Bone4;
            // Bounds are then computed from the skinned pose every frame, instead of coming only
            // from the rest-space bounds recalculated above.
            renderer.updateWhenOffscreen = true;
            return top;
        }

        private static Material BuildMaterial(SkinnedMeshRenderer template, Part part)
        {
            // Each part gets its own copy, so setting its texture and cutout leaves the template's
            // material and the other parts alone.
            Material material = UnityEngine.Object.Instantiate(template.sharedMaterial);
            material.name = "matYujiSkin_" + part.Name;
            Texture2D texture = LoadTexture(part.Texture);
            // Each property is written only when the shader has it; _Color is set to white so the
            // texture shows untinted.
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            if (part.IsCutout && material.HasProperty("_EnableCutout"))
            {
                material.SetFloat("_EnableCutout", 1f);
            }
            // Decals get cutout whatever the file's cutout flag says, through both the float and
            // the CUTOUT keyword.
            if (IsDecal(part))
            {
                material.SetFloat("_EnableCutout", 1f);
                material.EnableKeyword("CUTOUT");
                ReportMaterial(material, part);
            }
            return material;
        }

        // Logs the first decal material once, so its shader setup can be checked.
        private static void ReportMaterial(Material material, Part part)
        {
            if (reportedMaterial)
            {
                return;
            }
            reportedMaterial = true;

            string[] properties = { "_EnableCutout", "_Cutoff", "_Mode", "_SrcBlend", "_DstBlend",
                "_ZWrite", "_MainTex", "_Color" };
            StringBuilder found = new StringBuilder();
            foreach (string property in properties)
            {
                found.Append(property).Append('=').Append(material.HasProperty(property) ? "yes " : "no ");
            }
            Texture texture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            string size = texture != null ? texture.width + "x" + texture.height : "none";
            string format = texture is Texture2D texture2D ? texture2D.format.ToString() : "?";
            Plugin.Log.LogInfo("Yuji extra skins: decal '" + part.Name + "' texture '" + part.Texture
                + "' loaded=" + size + " format=" + format + " "
                + string.Format("shader '{0}' queue={1} ", material.shader?.name, material.renderQueue)
                + string.Format("props: {0}keywords: {1}", found, string.Join(",", material.shaderKeywords)));
        }

        private static bool IsDecal(Part part)
        {
            // A case-insensitive substring test on the part name, so 'ShirtDecal' and 'decal_logo'
            // both count.
            return part.Name.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Texture2D LoadTexture(string textureName)
        {
            // A part with no texture name gets Unity's built-in white texture.
            if (string.IsNullOrEmpty(textureName))
            {
                return Texture2D.whiteTexture;
            }
            // A cached entry is used only while it is still a live Unity object; a destroyed
            // texture is loaded again.
            if (textureCache.TryGetValue(textureName, out Texture2D cached) && cached)
            {
                return cached;
            }
            string path = JujutsuAssetPaths.Find("assets", TextureDirectoryName, textureName);
            bool available = File.Exists(path);
            // The lookup is recorded whether or not the file exists.
            TextureAudit.Record(TextureDirectoryName, textureName, available);
            if (!available)
            {
                Plugin.Log.LogWarning("Yuji skin texture was not found: " + path);
                return Texture2D.whiteTexture;
            }
            Texture2D texture = JujutsuTextures.Load(path, "texYujiSkin_" +
                Path.GetFileNameWithoutExtension(textureName), TextureWrapMode.Clamp, false);
            if (!texture)
            {
                Plugin.Log.LogWarning("Yuji skin texture could not be decoded: " + path);
                return Texture2D.whiteTexture;
            }
            // Only successful loads are cached, so a missing or undecodable texture is looked up
            // again each time a part names it.
            textureCache[textureName] = texture;
            return texture;
        }

        private static bool Load()
        {
            // After the first call parts is never null, so the file is opened at most once and an
            // absent file is not checked again.
            if (parts != null)
            {
                return parts.Count > 0;
            }
            parts = new List<Part>();
            string path = JujutsuAssetPaths.Find("assets", ModelFileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogInfo("Yuji extra skins: " + ModelFileName + " is absent.");
                return false;
            }
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The file must open with this eight-character magic and version 2. Anything else
                // throws, and Apply's catch logs it.
                if (new string(reader.ReadChars(8)) != "SUKNMDL1")
                {
                    throw new InvalidDataException("Yuji skin model header is invalid.");
                }
                int version = reader.ReadInt32();
                if (version != 2)
                {
                    throw new InvalidDataException("Unsupported Yuji skin model version " + version + ".");
                }

                // Each bone record holds a length-prefixed name, a parent index, a position, a
                // rotation and a scale, read in that order.
                int boneCount = reader.ReadInt32();
                boneNames = new string[boneCount];
                int[] parents = new int[boneCount];
                Matrix4x4[] localMatrices = new Matrix4x4[boneCount];
                for (int index = 0; index < boneCount; index++)
                {
                    boneNames[index] = reader.ReadString();
                    parents[index] = reader.ReadInt32();
                    Vector3 position = ReadVector3(reader);
                    Quaternion rotation = ReadQuaternion(reader);
                    Vector3 scale = ReadVector3(reader);
                    localMatrices[index] = Matrix4x4.TRS(position, rotation, scale);
                }
                rest = new Matrix4x4[boneCount];
                for (int index = 0; index < boneCount; index++)
                {
                    // A negative parent marks a root. Parents must come before their children,
                    // since a child multiplies its parent's rest matrix computed earlier in this
                    // loop.
                    rest[index] = parents[index] < 0
                        ? localMatrices[index]
                        : rest[parents[index]] * localMatrices[index];
                }

                // Each part holds a name, an outfit index, one unused string, a texture file name
                // and a cutout flag. Per vertex follow a position, a normal, a uv, four bone
                // indices and four weights, and then the triangle indices.
                int partCount = reader.ReadInt32();
                for (int partIndex = 0; partIndex < partCount; partIndex++)
                {
                    Part part = new Part();
                    part.Name = reader.ReadString();
                    part.Outfit = reader.ReadInt32();
                    // Read only to move the stream on to the texture name.
                    reader.ReadString();
                    part.Texture = reader.ReadString();
                    part.IsCutout = reader.ReadBoolean();
                    int vertexCount = reader.ReadInt32();
                    part.Vertices = new Vector3[vertexCount];
                    part.Normals = new Vector3[vertexCount];
                    part.Uvs = new Vector2[vertexCount];
                    part.Weights = new BoneWeight[vertexCount];
                    for (int index = 0; index < vertexCount; index++)
                    {
                        part.Vertices[index] = ReadVector3(reader);
                        part.Normals[index] = ReadVector3(reader);
                        part.Uvs[index] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        part.Weights[index] = new BoneWeight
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
                    int triangleCount = reader.ReadInt32();
                    part.Triangles = new int[triangleCount];
                    for (int index = 0; index < triangleCount; index++)
                    {
                        part.Triangles[index] = reader.ReadInt32();
                    }
                    // Parts whose outfit lies outside the six groups are still read in full, which
                    // keeps the stream aligned, but they are dropped.
                    if (part.Outfit >= 0 && part.Outfit < SkinNames.Length)
                    {
                        parts.Add(part);
                    }
                }
                Plugin.Log.LogInfo("Yuji extra skins: loaded " + parts.Count
                    + " mesh part(s) over " + boneCount + " bones.");
            }
            return parts.Count > 0;
        }

        private static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static Quaternion ReadQuaternion(BinaryReader reader)
        {
            // The components are read in the order of Unity's constructor: x, y, z, w.
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// One mesh piece of one outfit as read from the file. Vertices, Normals, Uvs and Weights
        /// share one index per vertex, and Triangles index into them.
        /// </summary>
        private sealed class Part
        {
            internal string Name;
            internal int Outfit;
            internal string Texture;
            internal bool IsCutout;
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector2[] Uvs;
            internal BoneWeight[] Weights;
            internal int[] Triangles;
        }
    }
}
