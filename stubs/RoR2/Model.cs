/* Stand-in for the game's RoR2 assembly: the character model, its skins and the skin controller. */
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>The model root of a body.</summary>
    public class CharacterModel : MonoBehaviour
    {
        /// <summary>A renderer and its default material; skins here change no renderers.</summary>
        public struct RendererInfo
        {
        }

        public CharacterBody body;
    }

    /// <summary>The skins a model can wear; ApplySkin switches to one.</summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public CharacterModel characterModel => GetComponent<CharacterModel>();
        /// <summary>Applies the skin to the model root (the CharacterModel's object, or this one).</summary>
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            CharacterModel model = characterModel;
            skins[skinIndex].Apply(model ? model.gameObject : gameObject);
        }
    }

    /// <summary>
    /// A skin. Bake records, for each object its parameters (and its base skins') switch, the
    /// path from rootObject; Apply switches the objects at the same paths under a model.
    /// </summary>
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;

        private List<(string path, bool shouldActivate)> activations;

        public void Bake()
        {
            activations = new List<(string, bool)>();
            foreach (SkinDef baseSkin in baseSkins)
            {
                if (!baseSkin) continue;
                baseSkin.Bake();
                activations.AddRange(baseSkin.activations);
            }
            if (!skinDefParams || !rootObject) return;
            foreach (SkinDefParams.GameObjectActivation activation in skinDefParams.gameObjectActivations)
            {
                if (activation.gameObject) activations.Add((PathFrom(rootObject.transform, activation.gameObject.transform), activation.shouldActivate));
            }
        }

        private static string PathFrom(Transform root, Transform target)
        {
            string path = null;
            for (Transform at = target; at && at != root; at = at.parent)
                path = path == null ? at.name : at.name + "/" + path;
            return path ?? "";
        }

        public void Apply(GameObject modelObject)
        {
            if (activations == null) Bake();
            foreach ((string path, bool shouldActivate) in activations)
            {
                Transform target = path.Length == 0 ? modelObject.transform : modelObject.transform.Find(path);
                if (target) target.gameObject.SetActive(shouldActivate);
            }
        }
    }

    /// <summary>What a skin changes; here only the object activations are applied.</summary>
    public class SkinDefParams : ScriptableObject
    {
        public struct MeshReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        public struct MinionSkinReplacement
        {
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
    }
}
