/*
 * While the stance is engaged, two ember objects follow the body's hand bones, and cursed energy
 * drains each fixed step. Update finds the hands, creates the followers once through Light, and
 * copies the hand positions onto them every frame. Douse removes them whenever the stance drops,
 * the body is lost, or any piece goes missing. FixedUpdate runs on the authoritative side only and
 * charges the per-step share of 8 energy per second. When the charge cannot be paid, it turns the
 * stance off and plays an effort voice.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class YujiSukunaHands : MonoBehaviour
    {
        internal const float ReachScale = 1.9f;
        internal const float RadiusScale = 1.55f;
        internal const float DamageScale = 1.3f;
        internal const float DrainPerSecond = 8f;

        internal static readonly Color Cursed = new(0.62f, 0.05f, 0.1f);

        private CharacterBody body;
        private JujutsuStance stance;
        private CursedEnergyController energy;

        // Two embers following the hands.
        private Transform leftFollow;
        private Transform rightFollow;
        private ParticleSystem leftEmber;
        private ParticleSystem rightEmber;
        private Transform leftHand;
        private Transform rightHand;
        private bool lit;

        internal static bool Engaged(CharacterBody body)
        {
            var hands = body ? body.gameObject.GetComponent<YujiSukunaHands>() : null;
            // False when the body is missing or has no such component or stance, not only when the
            // stance is off.
            return hands && hands.stance && hands.stance.Engaged;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            stance = GetComponent<JujutsuStance>();
            energy = GetComponent<CursedEnergyController>();
        }

        // Teardown only discards what this component created itself.
        private void OnDisable() => Douse();

        private void OnDestroy() => Douse();

        private void Update()
        {
            if (!stance || !stance.Engaged || !body)
            {
                Douse();
                return;
            }

            // Any lost piece triggers a full reset and a new search; if the hands are not found,
            // nothing stays lit and the search runs again next frame.
            if (!leftHand || !rightHand || !leftFollow || !rightFollow)
            {
                Douse();
                if (!JujutsuBones.TryFindHands(body, out leftHand, out rightHand)) return;
                Light();
            }

            if (leftFollow && leftHand) leftFollow.position = leftHand.position;
            if (rightFollow && rightHand) rightFollow.position = rightHand.position;
        }

        private void Light()
        {
            // Guards against a second pair of followers and a second ignite effect.
            if (lit) return;
            lit = true;
            leftFollow = MakeFollower(leftHand, out leftEmber);
            rightFollow = MakeFollower(rightHand, out rightEmber);
            YujiFx.Ignite(leftHand.position, Cursed, JujutsuFxScale.Of(body, 0.45f), 0.3f);
            YujiFx.Ignite(rightHand.position, Cursed, JujutsuFxScale.Of(body, 0.45f), 0.3f);
        }

        private Transform MakeFollower(Transform hand, out ParticleSystem embers)
        {
            embers = null;
            if (!hand) return null;
            // Followers are separate root objects, not children of the hands, so Update moves them
            // by copying positions.
            var follower = new GameObject("YujiSukunaHandEmber");
            follower.transform.position = hand.position;
            embers = JujutsuMotes.Attach(follower.transform, Cursed, JujutsuFxScale.Of(body, 0.4f));
            return follower.transform;
        }

        private void Douse()
        {
            // Even when not lit, stray followers are destroyed so nothing is left behind.
            if (!lit)
            {
                Discard(ref leftFollow);
                Discard(ref rightFollow);
                return;
            }
            lit = false;
            JujutsuMotes.Stop(leftEmber);
            JujutsuMotes.Stop(rightEmber);
            leftEmber = null;
            rightEmber = null;
            Discard(ref leftFollow);
            Discard(ref rightFollow);
            // Forgetting the hands makes the next engaged Update look them up again.
            leftHand = null;
            rightHand = null;
        }

        private static void Discard(ref Transform follower)
        {
            if (follower) Destroy(follower.gameObject);
            follower = null;
        }

        private void FixedUpdate()
        {
            if (!stance || !stance.Engaged || !body || !Util.HasEffectiveAuthority(gameObject)) return;
            // At a 0.02 second step each step charges 0.16; without an energy controller the
            // stance never runs dry.
            if (energy && !energy.TrySpendPriced(DrainPerSecond * Time.fixedDeltaTime))
            {
                stance.Set(false);
                JujutsuCharacters.ForBody(body)?.EffortVoice?.Invoke(body.corePosition, 0.9f);
            }
        }
    }
}
