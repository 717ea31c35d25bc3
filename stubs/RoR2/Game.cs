/*
 * Stand-in for the game's RoR2 assembly: content packs and catalogs, the run, language, and small
 * utilities; HostGame is the host's way to start the game once the plugins are loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    // host's: the game's start, which the host calls once the plugins are loaded.
    public static class HostGame
    {
        /// <summary>
        /// Collects the content pack providers, runs each one's loading, generating and finalizing
        /// to completion, merges their packs, builds the catalogs, creates the run and signs in the
        /// local player.
        /// </summary>
        public static void Start()
        {
            List<IContentPackProvider> providers = new List<IContentPackProvider>();
            ContentManager.Collect(providers.Add);
            ContentPack merged = new ContentPack();
            foreach (IContentPackProvider provider in providers)
            {
                Complete(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                GetContentPackAsyncArgs args = new GetContentPackAsyncArgs { output = new ContentPack() };
                Complete(provider.GenerateContentPackAsync(args));
                Complete(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                ContentPack.Copy(args.output, merged);
            }
            BuffCatalog.Build(merged.buffDefs.ToArray());
            BodyCatalog.allBodyPrefabs = merged.bodyPrefabs.ToArray();
            SurvivorCatalog.allSurvivorDefs = merged.survivorDefs.ToArray();
            SkillCatalog.allSkillDefs = merged.skillDefs.ToArray();
            SkillCatalog.allSkillFamilies = merged.skillFamilies.ToArray();
            if (!Run.instance) Run.instance = new GameObject("Run").AddComponent<Run>();
            if (LocalUserManager.first == null) LocalUserManager.first = new LocalUser();
        }

        private static void Complete(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator inner) Complete(inner);
            }
        }
    }

    /// <summary>A playable character: its body, lobby display and texts.</summary>
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;

        public string cachedName
        {
            get => name;
            set => name = value;
        }
    }

    /// <summary>Every registered buff, indexed in registration order.</summary>
    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs = new BuffDef[0];

        public static int buffCount => buffDefs.Length;

        internal static void Build(BuffDef[] defs)
        {
            buffDefs = defs;
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            return buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
        }
    }

    public static class BodyCatalog
    {
        public static IEnumerable<GameObject> allBodyPrefabs { get; internal set; } = new GameObject[0];
    }

    public static class SurvivorCatalog
    {
        public static IEnumerable<SurvivorDef> allSurvivorDefs { get; internal set; } = new SurvivorDef[0];
    }

    public static class SkillCatalog
    {
        public static IEnumerable<SkillDef> allSkillDefs { get; internal set; } = new SkillDef[0];
        public static IEnumerable<SkillFamily> allSkillFamilies { get; internal set; } = new SkillFamily[0];
    }

    /// <summary>The run in progress.</summary>
    public class Run : MonoBehaviour
    {
        public static Run instance { get; internal set; }

        public int stageClearCount;
    }

    /// <summary>A player signed in on this machine.</summary>
    public class LocalUser
    {
        /// <summary>True while chat or a menu has the keyboard; the host sets it.</summary>
        public bool isUIFocused;
    }

    public static class LocalUserManager
    {
        // The host's one player, signed in when the game starts.
        internal static LocalUser first;

        /// <summary>The first signed-in player, or null when there is none.</summary>
        public static LocalUser GetFirstLocalUser() => first;
    }

    /// <summary>The text of each token.</summary>
    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>The token's text, or the token itself when none is registered.</summary>
        public static string GetString(string token)
        {
            return token != null && strings.TryGetValue(token, out string text) ? text : token;
        }

        // host's: registers a token's text (R2API's LanguageAPI adds through it).
        public static void SetString(string token, string text)
        {
            strings[token] = text;
        }
    }

    public static class Chat
    {
        /// <summary>Shows the message in the chat: here a console line "[Chat] message".</summary>
        public static void AddMessage(string message)
        {
            Console.WriteLine("[Chat] " + message);
        }
    }

    public static class Util
    {
        /// <summary>The host plays every part, so it has authority over everything.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            return true;
        }

        /// <summary>Rolls the percent chance with UnityEngine.Random; each point of positive luck rolls once more.</summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            for (int roll = 0; roll <= Mathf.Max(0f, luck); roll++)
            {
                if (UnityEngine.Random.value * 100f < percentChance) return true;
            }
            return false;
        }
    }

    /// <summary>Physics layers; the world is layer 0, the floor.</summary>
    public struct LayerIndex
    {
        public LayerMask mask;

        public static readonly LayerIndex world = new LayerIndex { mask = 1 };
    }

    /// <summary>A shake of the given wave for its duration and radius; the object lives the duration.</summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius,
            bool scaleShakeRadiusWithLocalScale)
        {
            GameObject holder = new GameObject("ShakeEmitter");
            holder.transform.position = position;
            ShakeEmitter emitter = holder.AddComponent<ShakeEmitter>();
            emitter.wave = wave;
            emitter.duration = duration;
            emitter.radius = radius;
            Destroy(holder, duration);
            return emitter;
        }
    }

    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
    }

    public class GetContentPackAsyncArgs
    {
        /// <summary>The pack the provider fills.</summary>
        public ContentPack output;
    }

    public class FinalizeAsyncArgs
    {
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();

        public void Add(T[] newAssets)
        {
            assets.AddRange(newAssets);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return assets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ContentPack
    {
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        /// <summary>Adds everything in src to dest.</summary>
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.masterPrefabs.Add(src.masterPrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);

        /// <summary>Raised when the game collects content; each handler adds its providers.</summary>
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        internal static void Collect(AddContentPackProviderDelegate add)
        {
            collectContentPackProviders?.Invoke(add);
        }
    }
}
