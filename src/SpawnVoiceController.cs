/*
 * Plays the character's spawn line once, when the body it sits on first runs.
 */
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>The spawn line of the character named by UseVoice.</summary>
    internal sealed class SpawnVoiceController : MonoBehaviour
    {
        [SerializeField] private string characterKey;

        internal SpawnVoiceController UseVoice(string key)
        {
            characterKey = key;
            return this;
        }

        private void Start()
        {
            GojoAssets.DecodedAttackSound line = JujutsuCharacters.ForKey(characterKey)?.SpawnLine?.Invoke();
            if (line != null)
            {
                GojoAssets.PlayAttackSound(line, transform.position, 1f, 0f, characterKey, true, false);
            }
        }
    }
}
