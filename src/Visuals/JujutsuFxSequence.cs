/*
 * Timed effect runs. Run makes a runner on its own GameObject that lasts the given seconds: each
 * frame it passes the run's progress (0..1, ending on exactly 1) to its While callbacks, fires each
 * At callback once when the progress reaches its fraction, calls Then at the end and destroys its
 * GameObject, taking anything parented under it along. Given an anchor, the runner follows the
 * anchor's position while the anchor lives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxSequence
    {
        /// <summary>
        /// A new runner for a run of seconds; never null.
        /// </summary>
        internal static JujutsuFxSequenceRunner Run(float seconds, Transform anchor = null)
        {
            GameObject item = new GameObject("JujutsuFxSequence");

            if (anchor)
            {
                item.transform.position = anchor.position;
            }

            JujutsuFxSequenceRunner runner = item.AddComponent<JujutsuFxSequenceRunner>();
            runner.Begin(seconds, anchor);
            return runner;
        }
    }

    internal sealed class JujutsuFxSequenceRunner : MonoBehaviour
    {
        private readonly List<KeyValuePair<float, Action>> marks = new List<KeyValuePair<float, Action>>();
        private Action<float> draw;
        private Action then;
        private Transform anchor;
        private float started;
        private float seconds;
        private bool ended;

        internal void Begin(float length, Transform follow)
        {
            started = Time.time;
            seconds = length;
            anchor = follow;
        }

        internal JujutsuFxSequenceRunner While(Action<float> callback)
        {
            draw += callback;
            return this;
        }

        /// <summary>
        /// Fires callback once, on the first frame the progress is at least fraction.
        /// </summary>
        internal JujutsuFxSequenceRunner At(float fraction, Action callback)
        {
            marks.Add(new KeyValuePair<float, Action>(fraction, callback));
            return this;
        }

        internal JujutsuFxSequenceRunner Then(Action callback)
        {
            then += callback;
            return this;
        }

        private void LateUpdate()
        {
            if (ended)
            {
                return;
            }

            if (anchor)
            {
                transform.position = anchor.position;
            }

            float t = seconds > 0f ? Mathf.Clamp01((Time.time - started) / seconds) : 1f;

            // The end is settled first, so a callback that throws cannot keep the run alive.
            if (t >= 1f)
            {
                ended = true;
                Destroy(gameObject);
            }

            draw?.Invoke(t);

            for (int i = 0; i < marks.Count; i++)
            {
                if (marks[i].Key <= t)
                {
                    Action callback = marks[i].Value;
                    marks.RemoveAt(i--);
                    callback?.Invoke();
                }
            }

            if (ended)
            {
                then?.Invoke();
            }
        }
    }
}
