using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Gameplay.Save;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// Little confirmations—"Saved"—that must not be able to talk over each other. Sources
    /// post freely; one toast shows at a time and the rest wait, up to a small cap so a
    /// spammed control can't queue an embarrassing line of them.
    /// </summary>
    public class ToastView : MonoBehaviour
    {
        [SerializeField] Text  label;
        [SerializeField] Image background;
        [SerializeField] Image icon;
        [SerializeField] float secondsPerMessage = 2.5f;
        [SerializeField] int   maxQueued = 4;

        readonly Queue<string> queue = new Queue<string>();
        float shownAt = -10f;
        float hideAt;

        void OnEnable()  => GameMessages.Posted += Enqueue;
        void OnDisable() => GameMessages.Posted -= Enqueue;

        void Start() => SetVisible(false);

        void Enqueue(string text)
        {
            // At the cap the oldest waiting message is discarded, so a burst never queues more
            // than maxQueued.
            if (queue.Count >= maxQueued) queue.Dequeue();   // keep the newest, drop the oldest
            queue.Enqueue(text);
        }

        void Update()
        {
            float age = Time.unscaledTime - shownAt;
            // For the first 0.18 s the toast eases from 0.7 to full size. At 0.09 s, t is 0.5,
            // eased to 1 - 0.25 = 0.75, giving scale 0.925.
            transform.localScale = Vector3.one * (age < 0.18f ? Mathf.Lerp(0.7f, 1f, 1f - (1f - age / 0.18f) * (1f - age / 0.18f)) : 1f);
            // A new message waits until the current one's time is up.
            if (Time.unscaledTime < hideAt) return;

            // Nothing waiting, so the toast hides.
            if (queue.Count == 0) { SetVisible(false); return; }

            label.text = queue.Dequeue();
            SetVisible(true);
            shownAt = Time.unscaledTime;
            hideAt = Time.unscaledTime + secondsPerMessage;
        }

        void SetVisible(bool v)
        {
            if (label != null)      label.enabled = v;
            if (background != null) background.enabled = v;
            if (icon != null)       icon.enabled = v;
        }
    }
}
