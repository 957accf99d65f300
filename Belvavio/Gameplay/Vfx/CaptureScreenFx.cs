/*
 * Drives screen-wide capture effects from static calls that lazily create one persistent hidden
 * runner object. The runner owns two global URP post-processing volumes (a darkening "dim" and a
 * brightening "glow"), an optional curved LineRenderer link from a tamer's hand to a monster, and
 * a coroutine that shows a title banner. The static methods only set targets or start work. The
 * runner's Update eases the volume weights toward those targets with unscaled time, so the effects
 * keep their pace under slow motion. Each scene load, and every Clear, resets the targets, stops
 * the link and restores Time.timeScale if this runner slowed it.
 */
using UnityEngine;

namespace Belvavio.Gameplay.Vfx
{
    public static class CaptureScreenFx
    {
        /// <summary>
        /// Cached runner. Unity's overloaded null check also treats a destroyed runner as null, so
        /// the R accessor builds a fresh one.
        /// </summary>
        private static Runner runner;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so a play session started
        /// without a domain reload does not start with a reference left over from the previous
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { runner = null; }

        private static Runner R
        {
            get
            {
                if (runner == null)
                {
                    var go = new GameObject("~CaptureFx");
                    Object.DontDestroyOnLoad(go);
                    runner = go.AddComponent<Runner>();
                    runner.Init();
                    // The lambda reads the static field instead of capturing the new runner, so it
                    // always resets whichever runner is current. Each time a runner is created,
                    // another handler is added.
                    UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) =>
                    {
                        if (runner != null) runner.ResetAll();
                    };
                }
                return runner;
            }
        }

        /// <summary>
        /// Only the target is set here. Update moves the visible dim toward it at 2.2 per real
        /// second, so going from 0 to 0.7 takes about 0.32 s.
        /// </summary>
        public static void Dim(float amount) { R.dimTarget = Mathf.Clamp01(amount); }
        /// <summary>
        /// Max means a weaker call never cuts short a stronger flash that is still fading. Update
        /// then decays surge at 1.4 per second, so a surge of 1 lasts about 0.71 s.
        /// </summary>
        public static void Surge(float amount) { R.surge = Mathf.Max(R.surge, amount); }
        public static void SlowMo(float scale) { R.SetSlow(scale); }

        public static void StartLink(Appearance.TamerRaiseHand hand, Transform monster, Color color)
        { R.StartLink(hand, monster, color); }

        /// <summary>
        /// StopLink and Clear use the field instead of R, so calling them never creates a runner
        /// when none exists yet.
        /// </summary>
        public static void StopLink()
        { if (runner != null) runner.StopLink(); }

        /// <summary>
        /// The coroutine runs on the runner because a static class cannot host coroutines.
        /// </summary>
        public static void Banner(string title, string sub, Color color)
        { R.StartCoroutine(R.BannerRoutine(title, sub, color)); }

        public static void Clear() { if (runner != null) runner.ResetAll(); }

        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Public so the static wrappers can write them. Both are read and eased in Update.
            /// </summary>
            public float dimTarget;
            public float surge;

            /// <summary>
            /// Current eased dim value. dimTarget is only where it is heading.
            /// </summary>
            private float dim;
            private UnityEngine.Rendering.Volume dimVolume;
            private UnityEngine.Rendering.Volume glowVolume;
            /// <summary>
            /// Set only on platforms other than mobile and WebGL; stays null elsewhere.
            /// </summary>
            private UnityEngine.Rendering.Universal.Bloom bloom;

            private LineRenderer link;
            private Appearance.TamerRaiseHand linkHand;
            private Transform linkMonster;
            private Color linkColor = Color.white;
            private Material linkMat;

            /// <summary>
            /// Records that this runner changed Time.timeScale, so reset, disable and destroy
            /// restore 1 only when it was the one that slowed the game.
            /// </summary>
            private bool slowed;

            public void Init()
            {
                // Without URP, Init returns early and both volumes stay null. Update's null checks
                // then turn Dim and Surge into no-ops, while the link and the banner still work.
                if (!(UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline
                    is UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset))
                    return;

                // Glow has the higher priority (610 vs 600), so where both override postExposure,
                // glow is applied after dim and its weight pulls exposure toward +0.7.
                dimVolume = MakeVolume("dim", 600f);
                var dp = dimVolume.sharedProfile;
                var ca = dp.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(true);
                // While fully weighted, dim lowers exposure by 1.1 stops and tints the picture
                // toward blue, with a soft vignette added.
                ca.postExposure.Override(-1.1f);
                ca.colorFilter.Override(new Color(0.78f, 0.82f, 1f));
                var vg = dp.Add<UnityEngine.Rendering.Universal.Vignette>(true);
                vg.intensity.Override(0.5f);
                vg.smoothness.Override(0.7f);

                glowVolume = MakeVolume("glow", 610f);
                var gp = glowVolume.sharedProfile;
                var gca = gp.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(true);
                gca.postExposure.Override(0.7f);
                // Bloom is too expensive for mobile GPUs (it renders the screen
                // at several downsampled resolutions). On mobile the moment
                // falls back to the colour dim + vignette above.
                if (!Application.isMobilePlatform
                    && Application.platform != RuntimePlatform.WebGLPlayer)
                {
                    bloom = gp.Add<UnityEngine.Rendering.Universal.Bloom>(true);
                    bloom.intensity.Override(2.4f);
                    bloom.threshold.Override(0.75f);
                    bloom.scatter.Override(0.75f);
                }
            }

            /// <summary>
            /// Each volume is global and starts at weight 0, so nothing shows until Update raises
            /// it. Its profile is created in memory rather than loaded from an asset.
            /// </summary>
            private UnityEngine.Rendering.Volume MakeVolume(string name, float priority)
            {
                var go = new GameObject(name);
                go.transform.SetParent(transform, false);
                var v = go.AddComponent<UnityEngine.Rendering.Volume>();
                v.isGlobal = true;
                v.priority = priority;
                v.weight = 0f;
                v.sharedProfile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
                return v;
            }

            public void SetSlow(float scale)
            {
                // slowed comes from the raw scale but the applied value is clamped. SlowMo(0) runs
                // at 0.05 and counts as slowed; SlowMo(2) runs at 1 and does not.
                slowed = scale < 0.999f;
                Time.timeScale = Mathf.Clamp(scale, 0.05f, 1f);
            }

            /// <summary>
            /// Targets are zeroed rather than the volumes cut off, so dim and glow fade out through
            /// Update instead of snapping.
            /// </summary>
            public void ResetAll()
            {
                dimTarget = 0f;
                surge = 0f;
                if (slowed) { Time.timeScale = 1f; slowed = false; }
                StopLink();
            }

            /// <summary>
            /// Restores normal time if the runner goes away while slowed, so the game is not left
            /// running in slow motion.
            /// </summary>
            private void OnDisable()
            { if (slowed) Time.timeScale = 1f; }

            private void OnDestroy()
            { if (slowed) Time.timeScale = 1f; }

            private void Update()
            {
                // Unscaled time keeps fade speeds the same while SlowMo has changed timeScale.
                float dt = Time.unscaledDeltaTime;
                dim = Mathf.MoveTowards(dim, dimTarget, dt * 2.2f);
                surge = Mathf.MoveTowards(surge, 0f, dt * 1.4f);
                if (dimVolume != null) dimVolume.weight = Mathf.Clamp01(dim);
                if (glowVolume != null) glowVolume.weight = Mathf.Clamp01(surge);
                UpdateLink();
            }

            /// <summary>
            /// The link appears only when VfxLibrary reports it is complete. Otherwise the call
            /// does nothing. The LineRenderer is built once and reused, and later calls only change
            /// its targets and colour.
            /// </summary>
            public void StartLink(Appearance.TamerRaiseHand hand, Transform monster, Color color)
            {
                var lib = VfxLibrary.Instance;
                if (lib == null || !lib.IsComplete) return;
                if (link == null)
                {
                    var go = new GameObject("~CaptureLink");
                    go.transform.SetParent(transform, false);
                    link = go.AddComponent<LineRenderer>();
                    link.positionCount = 28;
                    link.useWorldSpace = true;
                    link.numCapVertices = 4;
                    link.alignment = LineAlignment.View;
                    link.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    link.receiveShadows = false;
                    // The line is thin at both ends and 0.2 wide across the middle 60% of its
                    // length.
                    link.widthCurve = new AnimationCurve(
                        new Keyframe(0f, 0.05f), new Keyframe(0.2f, 0.2f),
                        new Keyframe(0.8f, 0.2f), new Keyframe(1f, 0.08f));
                    // Copying lib.glow means setting _TintColor changes only this link's material,
                    // not the library's.
                    linkMat = new Material(lib.glow);
                    linkMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                    link.sharedMaterial = linkMat;
                }
                linkHand = hand; linkMonster = monster; linkColor = color;
                link.enabled = true;
            }

            /// <summary>
            /// The GameObject is kept and only hidden, so the next StartLink reuses it.
            /// </summary>
            public void StopLink()
            {
                linkHand = null; linkMonster = null;
                if (link != null) link.enabled = false;
            }

            private void UpdateLink()
            {
                if (link == null || !link.enabled) return;
                // If the hand or the monster is destroyed, Unity's null check turns true and the
                // link hides itself.
                if (linkHand == null || linkMonster == null) { link.enabled = false; return; }

                float t = Time.unscaledTime;
                Vector3 a = linkHand.HandPosition;
                // The end point is 0.9 units above the monster's pivot.
                Vector3 b = linkMonster.position + Vector3.up * 0.9f;
                // mid is the control point of a quadratic Bezier curve. It sits 1.3 units above
                // the midpoint and bobs by ±0.25 at 3 rad/s.
                Vector3 mid = (a + b) * 0.5f + Vector3.up * (1.3f + 0.25f * Mathf.Sin(t * 3f));
                // This is the horizontal direction across the line. If hand and monster are
                // straight above each other the cross product is zero, and the wave then moves
                // only vertically.
                Vector3 perp0 = Vector3.Cross((b - a).normalized, Vector3.up);
                int n = link.positionCount;
                for (int i = 0; i < n; i++)
                {
                    // u runs from 0 to 1 over the 28 points, so both end points land exactly on a
                    // and b.
                    float u = i / (float)(n - 1);
                    var p0 = Vector3.Lerp(a, mid, u);
                    var p1 = Vector3.Lerp(mid, b, u);
                    // Lerping the two lerps gives the point on the Bezier curve at u.
                    var p = Vector3.Lerp(p0, p1, u);
                    // The envelope 4u(1−u) is 0 at both ends and 1 at u=0.5, so the ends stay
                    // attached while the middle swings up to ±0.16. The sine term makes the ripple
                    // travel along the line over time.
                    float wave = Mathf.Sin(u * 14f - t * 9f) * 0.16f * 4f * u * (1f - u);
                    link.SetPosition(i, p + perp0 * wave + Vector3.up * wave * 0.5f);
                }

                // flow sweeps from 0 to 1 about every 0.77 s (1/1.3), moving a bright spot from
                // the hand to the monster.
                float flow = Mathf.Repeat(t * 1.3f, 1f);
                var grad = new Gradient();
                var c = linkColor;
                var lit = Color.Lerp(c, Color.white, 0.7f);
                // The gradient is rebuilt every frame. Near the ends the clamped alpha keys
                // collapse: at flow 0.1, flow−0.16 clamps to 0, which duplicates the first key's
                // time.
                grad.SetKeys(
                    new[] { new GradientColorKey(c, 0f),
                            new GradientColorKey(lit, flow),
                            new GradientColorKey(c, 1f) },
                    new[] { new GradientAlphaKey(0.45f, 0f),
                            new GradientAlphaKey(0.45f, Mathf.Clamp01(flow - 0.16f)),
                            new GradientAlphaKey(1f, Mathf.Clamp01(flow)),
                            new GradientAlphaKey(0.45f, Mathf.Clamp01(flow + 0.16f)),
                            new GradientAlphaKey(0.45f, 1f) });
                link.colorGradient = grad;
            }

            private static Font FindFont()
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, so any loaded
                // Text with a font can lend one. Otherwise the built-in LegacyRuntime.ttf is used.
                var texts = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Text>();
                foreach (var t in texts)
                    if (t != null && t.font != null) return t.font;
                return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }

            /// <summary>
            /// The banner plays in three phases on unscaled time: a 0.4 s pop-in, a 1.1 s wobble
            /// and a 0.5 s fade while drifting upward, about 2 s in all. The whole canvas is then
            /// destroyed.
            /// </summary>
            public System.Collections.IEnumerator BannerRoutine(string title, string sub, Color color)
            {
                var root = new GameObject("~CaptureBanner");
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 160;
                var scaler = root.AddComponent<UnityEngine.UI.CanvasScaler>();
                scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                // The group ignores raycasts and interaction, so clicks pass through the banner,
                // and its alpha fades the title and subtitle together.
                var group = root.AddComponent<CanvasGroup>();
                group.interactable = false;
                group.blocksRaycasts = false;
                group.alpha = 0f;

                Font font = FindFont();
                var big = MakeText(root.transform, "title", title, font, 120, color,
                    new Vector2(0f, 140f));
                // A null or empty subtitle creates no text object, and the fade phase checks small
                // for null.
                UnityEngine.UI.Text small = string.IsNullOrEmpty(sub)
                    ? null
                    : MakeText(root.transform, "sub", sub, font, 48, Color.white,
                        new Vector2(0f, 40f));

                const float dur = 0.4f;
                float t = 0f;
                while (t < dur)
                {
                    float k = t / dur;
                    // The first 70% grows the title with smoothstep from 0.3 to an overshoot of
                    // 1.18, and the last 30% settles it linearly to 1. At k=0.35 the scale is
                    // 0.74; at k=0.85 it is 1.09.
                    float scale = k < 0.7f
                        ? Mathf.Lerp(0.3f, 1.18f, Mathf.SmoothStep(0f, 1f, k / 0.7f))
                        : Mathf.Lerp(1.18f, 1f, (k - 0.7f) / 0.3f);
                    big.rectTransform.localScale = Vector3.one * scale;
                    // Alpha reaches 1 halfway through, at 0.2 s.
                    group.alpha = Mathf.Clamp01(k * 2f);
                    yield return null;
                    // Time advances after the yield, so the first frame shows k=0. Unscaled time
                    // keeps the banner's speed fixed under slow motion.
                    t += Time.unscaledDeltaTime;
                }
                // The loop stops on a partial step, so the end state is set exactly here.
                big.rectTransform.localScale = Vector3.one;
                group.alpha = 1f;

                t = 0f;
                while (t < 1.1f)
                {
                    // The title pulses ±3% at 8 rad/s.
                    big.rectTransform.localScale = Vector3.one
                        * (1f + 0.03f * Mathf.Sin(t * 8f));
                    yield return null;
                    t += Time.unscaledDeltaTime;
                }

                t = 0f;
                while (t < 0.5f)
                {
                    float k = t / 0.5f;
                    group.alpha = 1f - k;
                    // Both lines rise by 50 reference units while they fade.
                    big.rectTransform.anchoredPosition = new Vector2(0f, 140f + 50f * k);
                    if (small != null)
                        small.rectTransform.anchoredPosition = new Vector2(0f, 40f + 50f * k);
                    yield return null;
                    t += Time.unscaledDeltaTime;
                }
                Object.Destroy(root);
            }

            /// <summary>
            /// Text is centred on the canvas in a 1200×200 box with overflow allowed, so long
            /// titles are not clipped or wrapped. A dark outline and a drop shadow are added for
            /// contrast.
            /// </summary>
            private static UnityEngine.UI.Text MakeText(Transform parent, string name,
                string text, Font font, int size, Color color, Vector2 pos)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var t = go.AddComponent<UnityEngine.UI.Text>();
                t.font = font;
                t.text = text;
                t.fontSize = size;
                t.fontStyle = FontStyle.Bold;
                t.alignment = TextAnchor.MiddleCenter;
                t.color = color;
                t.raycastTarget = false;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                var rt = t.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(1200f, 200f);
                rt.anchoredPosition = pos;
                var o = go.AddComponent<UnityEngine.UI.Outline>();
                o.effectColor = new Color(0.12f, 0.05f, 0.25f, 0.95f);
                o.effectDistance = new Vector2(5f, -5f);
                var s = go.AddComponent<UnityEngine.UI.Shadow>();
                s.effectColor = new Color(0f, 0f, 0f, 0.5f);
                s.effectDistance = new Vector2(0f, -10f);
                return t;
            }
        }
    }
}
