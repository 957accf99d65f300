/*
 * Plays the boss fight's feedback: synthesized sound clips, small sphere particles and camera
 * shake. Every public entry point is static and reaches one scene object that `Inst` creates on
 * first use, so callers need no setup. Clips are built sample by sample from per-sound formulas on
 * first request and cached by name. Particles come from a pool, move and fade in `Update`, and
 * share one cap across all effects. `LateUpdate` adds a shake offset to the main camera, and the
 * next `Update` removes it before anything else runs.
 */
namespace Belvavio.Gameplay.Boss
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// สิ่งที่เห็นและได้ยินตอนสู้บอส: เสียงขู่-ชาร์จ-กระแทก-ตาย พร้อมฝุ่น/ประกาย และการสั่นกล้อง
    /// เสียงสังเคราะห์ด้วย DSP ล้วน ๆ (ไม่มีไฟล์เสียง) เป็นฟังก์ชันของ
    /// (เวลา t, เวลาสัมพัทธ์ u จาก 0=เริ่ม ถึง 1=จบ)
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class BossFx : MonoBehaviour
    {
        /// <summary>
        /// Output sample rate for every synthesized clip; one second of sound is 22050 samples.
        /// </summary>
        private const int SampleRate = 22050;
        /// <summary>
        /// Two pi, so `ph * Tau` turns a phase counted in cycles into radians.
        /// </summary>
        private const float Tau = 6.2831855f;
        /// <summary>
        /// Cap on live pieces across every effect together; spawners stop adding once `active`
        /// reaches it.
        /// </summary>
        private const int MaxPieces = 90;
        /// <summary>
        /// The single scene instance behind `Inst`, shared by all static calls.
        /// </summary>
        private static BossFx instance;

        /// <summary>
        /// Pieces currently moving and fading; `Update` walks this list each frame.
        /// </summary>
        private readonly List<Piece> active = new List<Piece>();
        /// <summary>
        /// Deactivated pieces waiting for reuse by `Take`, so spheres are not rebuilt for each
        /// burst.
        /// </summary>
        private readonly Stack<Piece> pool = new Stack<Piece>();
        /// <summary>
        /// Peak shake offset, scaled down by the fraction of time left.
        /// </summary>
        private float shakeAmp;
        private float shakeLeft;
        /// <summary>
        /// Full length of the current shake; with `shakeLeft` it gives the 1-to-0 fade factor.
        /// </summary>
        private float shakeTotal;
        /// <summary>
        /// Offset added to the camera in the last `LateUpdate`, kept so `Update` can subtract
        /// exactly that amount.
        /// </summary>
        private Vector3 lastShake;
        private Camera cam;

        /// <summary>
        /// State for one sphere particle; the spawners fill every field before adding it to
        /// `active`.
        /// </summary>
        private sealed class Piece
        {
            public Transform t;
            public Renderer r;
            public Vector3 vel;
            /// <summary>
            /// Seconds left, counting down from `max`; `life / max` drives the shrink and the alpha
            /// fade.
            /// </summary>
            public float life;
            public float max;
            /// <summary>
            /// Base scale; the drawn scale falls from this to 30% of it over the life.
            /// </summary>
            public float size;
            public float gravity;
            public Color color;
        }

        /// <summary>สร้าง BossFx เข้า scene เองเมื่อเรียกใช้ครั้งแรก (ไม่ต้องใช้ prefab)</summary>
        private static BossFx Inst
        {
            get
            {
                // Uses Unity's overloaded null check, so a destroyed instance is also replaced by
                // a fresh object.
                if (instance == null)
                {
                    var go = new GameObject("BossFx");
                    instance = go.AddComponent<BossFx>();
                }

                return instance;
            }
        }

        // -------------------------------------------------------------- เสียง

        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        // --------------------------------------------------------------- ภาพ-particle พื้น ๆ

        // pool ของ "ชิ้น" (Sphere เล็ก ๆ) แทน particle system จริง

        private Piece Take()
        {
            // Pooled pieces were deactivated on release, so they must be switched back on before
            // reuse.
            if (this.pool.Count > 0)
            {
                var reuse = this.pool.Pop();
                reuse.t.gameObject.SetActive(true);
                return reuse;
            }

            // A new sphere loses its collider so sparks never collide with anything, and it is
            // parented with `worldPositionStays` false under this object.
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.name = "BossSpark";
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = Resources.Load<Material>("Boss/Telegraph");
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.transform.SetParent(this.transform, false);
            return new Piece { t = go.transform, r = r };
        }

        /// <summary>พ่นละอองจากจุด — กระจายรอบทิศ, gravity ต่อชิ้น</summary>
        public static void Burst(Vector3 pos, Color color, int count, float speed, float life, float size, float gravity = 9f, float up = 0.6f)
        {
            var inst = Inst;
            // The cap is checked on each iteration, so a burst asked for 14 pieces with 85 already
            // live adds only 5.
            for (var i = 0; i < count && inst.active.Count < MaxPieces; i++)
            {
                var p = inst.Take();
                // Random horizontal direction; the upward part is added afterwards so the spread
                // stays even around the point.
                var dir = new Vector3(UnityEngine.Random.value - 0.5f, 0f, UnityEngine.Random.value - 0.5f).normalized;
                // Upward lift is `up` times 0.4 to 1.4, and the whole vector is scaled by 45% to
                // 100% of `speed`.
                p.vel = (dir + Vector3.up * up * (0.4f + UnityEngine.Random.value)) * (speed * (0.45f + (UnityEngine.Random.value * 0.55f)));
                p.t.position = pos;
                // Each piece lives 60% to 100% of `life`, so a burst thins out over time instead
                // of vanishing at once.
                p.life = p.max = life * (0.6f + (UnityEngine.Random.value * 0.4f));
                p.size = size * (0.6f + (UnityEngine.Random.value * 0.6f));
                p.gravity = gravity;
                p.color = color;
                p.t.localScale = Vector3.one * p.size;
                inst.active.Add(p);
            }
        }

        /// <summary>พ่นขึ้นด้านบน gravity 0</summary>
        public static void Rise(Vector3 pos, Color color, float speed, float life, float size)
        {
            var inst = Inst;
            // Only one piece is spawned, so a full pool drops the call entirely.
            if (inst.active.Count >= MaxPieces)
            {
                return;
            }

            var p = inst.Take();
            // Mostly vertical velocity with a little sideways jitter; gravity is zero, so it keeps
            // rising at this speed.
            p.vel = new Vector3((UnityEngine.Random.value - 0.5f) * 0.6f, speed * (0.7f + (UnityEngine.Random.value * 0.6f)), (UnityEngine.Random.value - 0.5f) * 0.6f);
            p.t.position = pos;
            p.life = p.max = life;
            p.size = size * (0.7f + (UnityEngine.Random.value * 0.6f));
            p.gravity = 0f;
            p.color = color;
            p.t.localScale = Vector3.one * p.size;
            inst.active.Add(p);
        }

        /// <summary>วงฝุ่นกระจายออกแนวนอน ใช้รับ impact</summary>
        public static void DustRing(Vector3 center, float radius, Color color, int count = 18)
        {
            var inst = Inst;
            for (var i = 0; i < count && inst.active.Count < MaxPieces; i++)
            {
                // Evenly spaced angles around the circle; with the default 18 pieces they sit 20
                // degrees apart. A count of zero skips the loop, so no division happens.
                var ang = (i * Mathf.PI * 2f) / count;
                var dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                var p = inst.Take();
                // Outward speed grows with `radius`, so a larger impact throws the ring farther
                // during its fixed 0.55s life.
                p.vel = dir * (radius * 2.4f) + Vector3.up * 1.4f;
                p.t.position = center + (dir * 0.8f) + (Vector3.up * 0.2f);
                p.life = p.max = 0.55f;
                p.size = 0.7f;
                p.gravity = 4f;
                p.color = color;
                p.t.localScale = Vector3.one * p.size;
                inst.active.Add(p);
            }
        }

        /// <summary>สั่นกล้อง — แทนที่เฉพาะเมื่อแรงกว่าที่เหลืออยู่, ลดลงแบบ linear</summary>
        public static void Shake(float amplitude, float seconds)
        {
            var inst = Inst;
            // A new shake wins only if it is at least as strong as what is left of the current
            // one. Example: amplitude 0.35 over 0.4s with 0.2s left counts as 0.175, so a new 0.2
            // replaces it and a new 0.1 is ignored.
            if (amplitude >= inst.shakeAmp * (inst.shakeLeft / Mathf.Max(0.01f, inst.shakeTotal)))
            {
                inst.shakeAmp = amplitude;
                inst.shakeLeft = inst.shakeTotal = seconds;
            }
        }

        /// <summary>impact: เสียงกระแทก + วงฝุ่น + ประกายตรงกลาง + shake</summary>
        public static void Impact(Vector3 center, float radius, Color dust, float shake = 0.35f)
        {
            Play("slam");
            DustRing(center, radius, dust);
            // Bright center sparks are fired 0.3 units above the ring center so they start clear
            // of the ground clamp.
            Burst(center + (Vector3.up * 0.3f), new Color(1f, 0.8f, 0.5f, 0.9f), 14, 9f, 0.7f, 0.22f, 9f, 0.6f);
            Shake(shake, 0.4f);
        }

        /// <summary>ล้าง effect ที่ค้างอยู่ทั้งหมด</summary>
        public static void Clear()
        {
            if (instance == null)
            {
                return;
            }

            // Every live piece goes back to the pool before the list is emptied, so nothing leaks
            // out of reuse.
            foreach (var p in instance.active)
            {
                p.t.gameObject.SetActive(false);
                instance.pool.Push(p);
            }

            instance.active.Clear();
            // Zeroing the time left stops `LateUpdate` from adding more offset.
            instance.shakeLeft = 0f;
        }

        private void Update()
        {
            // หัก shake ของเฟรมก่อนออกจากกล้องก่อนเสมอ (กันสะสม)
            if (cam != null && lastShake != Vector3.zero)
            {
                cam.transform.position -= lastShake;
                lastShake = Vector3.zero;
            }

            var dt = Time.deltaTime;
            // Walks backward so `RemoveAt` on an expired piece does not skip the next one.
            for (var i = this.active.Count - 1; i >= 0; i--)
            {
                var p = this.active[i];
                p.life -= dt;
                if (p.life <= 0f)
                {
                    p.t.gameObject.SetActive(false);
                    this.pool.Push(p);
                    this.active.RemoveAt(i);
                    continue;
                }

                // Gravity is applied to velocity before position, a simple Euler step each frame.
                p.vel.y -= p.gravity * dt;
                var np = p.t.position + (p.vel * dt);
                // Only falling pieces are stopped at the floor; rising pieces have zero gravity
                // and are never clamped. Landing kills vertical speed and keeps 85% of horizontal
                // speed each grounded frame, so dust slides to a stop.
                if (np.y < 0.05f && p.gravity > 0f)
                {
                    np.y = 0.05f;
                    p.vel.y = 0f;
                    p.vel.x *= 0.85f;
                    p.vel.z *= 0.85f;
                }

                p.t.position = np;

                // At half life f is 0.5, so scale is 65% of `size` and alpha is half of the base
                // color's alpha.
                var f = p.life / p.max;
                p.t.localScale = Vector3.one * (p.size * (0.3f + (0.7f * f)));
                Telegraph.SetColor(p.r, new Color(p.color.r, p.color.g, p.color.b, p.color.a * f));
            }
        }

        private void LateUpdate()
        {
            // shake ท้ายเฟรม หลัง camera follow เสร็จ — เฟรมถัดไปหักกลับออกใน Update
            if (this.shakeLeft <= 0f)
            {
                return;
            }

            // Time is spent before the offset is computed, so the last frame of a shake gets a
            // near-zero offset.
            this.shakeLeft -= Time.deltaTime;
            // The camera is found lazily here; `Update` only removes an offset from a camera
            // already cached.
            if (cam == null)
            {
                cam = Camera.main;
            }

            if (cam == null)
            {
                return;
            }

            var f = Mathf.Clamp01(this.shakeLeft / Mathf.Max(0.01f, this.shakeTotal));
            // Each axis gets a random value in plus or minus amplitude times the remaining
            // fraction; with amplitude 0.35 at full strength that is up to 0.35 units per axis.
            var d = new Vector3(UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f) * (2f * this.shakeAmp * f);
            cam.transform.position += d;
            this.lastShake = d;
        }

        /// <summary>
        /// Shared state of the noise generator used by all synthesized sounds; it persists across
        /// clips.
        /// </summary>
        private static uint seed = 2463534242u;

        private static float Rnd()
        {
            // Linear congruential step that wraps modulo 2^32 through unsigned overflow.
            seed = (seed * 1664525u) + 1013904223u;
            // Takes 16 bits from the middle of the state and maps 0..65535 to -1..just under 1,
            // e.g. 0 gives -1 and 32768 gives 0.
            return ((seed >> 8) & 0xFFFF) / 32768f - 1f;
        }

        private static AudioClip Synth(string name, float seconds, System.Func<float, float, float> f)
        {
            // Sample count is truncated, e.g. 0.8s gives 17640 samples.
            var n = (int)(seconds * SampleRate);
            var s = new float[n];
            for (var i = 0; i < n; i++)
            {
                // `t` is seconds from the start; `u` runs from 0 up to just below 1 across the
                // clip and is the `k` the sound formulas see.
                var t = (float)i / SampleRate;
                var u = (float)i / n;
                var v = f(t, u);
                // The last 220 samples (about 10ms) ramp linearly to near zero so the clip ends
                // without a click.
                var fade = Mathf.Clamp01((n - i) / 220f);
                // Samples are clamped to [-1, 1] before the fade, since several formulas can sum
                // past full scale.
                s[i] = Mathf.Clamp(v, -1f, 1f) * fade;
            }

            // Mono, non-streamed clip holding exactly the samples computed above.
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>envelope: ขึ้นช่วง attack แล้วลงช่วง release ใน [0,1]</summary>
        private static float Env(float u, float attack, float release)
        {
            // Example with attack 0.08 and release 0.5: u 0.04 gives 0.5 on the rise, u 0.5 gives
            // 1, and u 0.75 gives 0.5 on the fall.
            return Mathf.Clamp01(u / attack) * Mathf.Clamp01((1f - u) / release);
        }

        public static void Prewarm()
        {
            string[] all =
            {
                "roar", "windup", "slam", "whoosh", "charge", "shock", "orb", "stagger", "phase", "doom_warn",
                "doom_hit", "death", "hit", "perfect"
            };
            foreach (var n in all)
            {
                // Builds and caches each named clip up front, so the synthesis cost is not paid
                // the first time a sound plays.
                Clip(n);
            }
        }

        public static AudioClip Clip(string name)
        {
            // A cached null from an unknown name does not pass this test, so it is rebuilt on each
            // request.
            if (clips.TryGetValue(name, out var got) && got != null)
            {
                return got;
            }

            got = Build(name);
            clips[name] = got;
            return got;
        }

        /// <summary>เล่นเสียงตามชื่อผ่าน GameAudio</summary>
        public static void Play(string name, float volume = 1f, float pitch = 1f)
        {
            var c = Clip(name);
            // Unknown names yield no clip and are skipped without playing anything.
            if (c != null)
            {
                Belvavio.Gameplay.Audio.GameAudio.PlaySfx(c, volume, pitch);
            }
        }

        /// <summary>สังเคราะห์เสียงตามชื่อ (null ถ้าไม่รู้จัก)</summary>
        private static AudioClip Build(string name)
        {
            // Oscillator phases counted in cycles and one-pole low-pass filter states, captured by
            // the formula closures. `Synth` calls the formula once per sample in order, so this
            // state carries forward across samples.
            var ph = 0f;
            var lp = 0f;
            var lp2 = 0f;
            var ph2 = 0f;
            switch (name)
            {
                case "roar":
                    return Synth(name, 1.5f, (t, k) =>
                    {
                        // Adding frequency divided by the sample rate advances the phase one
                        // sample; the pitch slides from 115 Hz down to 65 Hz, and `ph % 1` mapped
                        // to -1..1 gives a sawtooth.
                        ph += (115f - (50f * k)) / SampleRate;
                        lp += ((Rnd()) - lp) * 0.1f;
                        var sq = ((ph % 1f) * 2f - 1f) * 0.45f + lp * 1.5f + Mathf.Sin(ph * Tau * 0.5f) * 0.35f;
                        // Adds a 26 Hz tremolo on top of the envelope.
                        return sq * Env(k, 0.08f, 0.5f) * (1f + 0.35f * Mathf.Sin(t * Tau * 26f)) * 0.75f;
                    });
                case "windup":
                    return Synth(name, 0.9f, (t, k) =>
                    {
                        // Pitch rises quadratically from 140 Hz to 570 Hz.
                        ph += (140f + (k * k * 430f)) / SampleRate;
                        lp += ((Rnd()) - lp) * 0.2f;
                        var sw = Mathf.Sin(ph * Tau) * 0.45f + ((ph % 1f) * 2f - 1f) * 0.12f + lp * 0.25f;
                        return sw * Env(k, 0.12f, 0.15f) * (0.75f + 0.25f * Mathf.Sin(t * Tau * 38f)) * 0.8f;
                    });
                case "slam":
                    return Synth(name, 0.8f, (t, k) =>
                    {
                        // A sine that drops from 78 Hz to about 27 Hz, plus a noise burst that
                        // decays faster than the tone.
                        ph += (78f * (1f - 0.65f * k)) / SampleRate;
                        lp += ((Rnd()) - lp) * 0.18f;
                        return Mathf.Sin(ph * Tau) * Mathf.Exp(-4.5f * t) + lp * Mathf.Exp(-13f * t) * 1.2f;
                    });
                case "whoosh":
                    return Synth(name, 0.6f, (t, k) =>
                    {
                        // Filter coefficient peaks mid-clip; the difference of two chained
                        // low-passes passes a band of noise that brightens and then fades.
                        var ff = 0.04f + 0.3f * Mathf.Sin(Mathf.PI * k);
                        var n = Rnd();
                        lp += (n - lp) * ff;
                        lp2 += (lp - lp2) * ff;
                        return ((lp - lp2) * 5f) * Mathf.Pow(Mathf.Sin(Mathf.PI * k), 1.4f);
                    });
                case "charge":
                    return Synth(name, 0.85f, (t, k) =>
                    {
                        ph += (52f + (k * 20f)) / SampleRate;
                        // The filter opens as the clip goes on, so the noise brightens while the
                        // volume swells.
                        lp += ((Rnd()) - lp) * (0.05f + 0.25f * k);
                        var ch = Mathf.Sin(ph * Tau) * 0.55f + lp * 1.6f;
                        return ch * Mathf.Pow(k, 0.7f) * Mathf.Clamp01((1f - k) / 0.15f) * 0.8f;
                    });
                case "shock":
                    return Synth(name, 1f, (t, k) =>
                    {
                        // Pitch starts near 194 Hz and settles toward 44 Hz.
                        ph += (44f + (150f * Mathf.Exp(-4f * t))) / SampleRate;
                        lp += ((Rnd()) - lp) * 0.15f;
                        return Mathf.Sin(ph * Tau) * Mathf.Exp(-3.2f * t) + lp * Mathf.Exp(-10f * t) * 0.9f;
                    });
                case "orb":
                    return Synth(name, 0.3f, (t, k) =>
                    {
                        // Sine pitch rises from 520 Hz to 1420 Hz while the volume falls off
                        // quadratically.
                        ph += (520f + 900f * k) / SampleRate;
                        return (Mathf.Sin(ph * Tau) * 0.5f + Mathf.Sin(ph * Tau * 2f) * 0.15f) * (1f - k) * (1f - k);
                    });
                case "stagger":
                    return Synth(name, 1f, (t, k) =>
                    {
                        ph += (120f + 780f * Mathf.Exp(-4f * t)) / SampleRate;
                        lp += ((Rnd()) - lp) * 0.6f;
                        return lp * Mathf.Exp(-28f * t) * 0.9f
                               + Mathf.Sin(ph * Tau) * Mathf.Exp(-5f * t) * 0.5f
                               + (Mathf.Sin(t * Tau * 1400f) + Mathf.Sin(t * Tau * 2090f)) * Mathf.Exp(-9f * t) * 0.12f;
                    });
                case "phase":
                    return Synth(name, 2.4f, (t, k) =>
                    {
                        // All four partials are raised together by up to 1.5 times, and noise
                        // fades in as `k` grows.
                        var tune = 1f + 0.5f * k;
                        var voice = Mathf.Sin(t * Tau * 110f * tune)
                                    + Mathf.Sin(t * Tau * 165.6f * tune) * 0.8f
                                    + Mathf.Sin(t * Tau * 221f * tune) * 0.7f
                                    + Mathf.Sin(t * Tau * 332f * tune) * 0.35f;
                        lp += ((Rnd()) - lp) * 0.08f;
                        return (voice * 0.22f + lp * 0.8f * k) * Env(k, 0.45f, 0.3f);
                    });
                case "doom_warn":
                    return Synth(name, 3.4f, (t, k) =>
                    {
                        // Tremolo rate speeds up from 1.6 Hz to 6.1 Hz across the clip.
                        var a = 0.55f + 0.45f * Mathf.Sin(t * Tau * (1.6f + 4.5f * k));
                        ph2 += (300f + 700f * k * k) / SampleRate;
                        lp += ((Rnd()) - lp) * 0.04f;
                        // Raising a half-wave sine to the 6th power leaves short pulses that gate
                        // a 60 Hz tone.
                        var thr = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Tau * (1.2f + 2f * k))), 6f);
                        return ((Mathf.Sin(t * Tau * 48f) * 0.5f + Mathf.Sin(t * Tau * 49.7f) * 0.4f + Mathf.Sin(t * Tau * 72f) * 0.25f) * a
                                + lp * 1.3f * k + Mathf.Sin(ph2 * Tau) * 0.12f * k * k
                                + thr * Mathf.Sin(t * Tau * 60f) * 0.5f)
                               * Env(k, 0.08f, 0.04f);
                    });
                case "doom_hit":
                    return Synth(name, 2.2f, (t, k) =>
                    {
                        // Low sine that falls from 64 Hz toward 34 Hz, with a short 1800 Hz click
                        // on top.
                        ph += (34f + 30f * Mathf.Exp(-3f * t)) / SampleRate;
                        lp += ((Rnd()) - lp) * 0.12f;
                        return Mathf.Sin(ph * Tau) * Mathf.Exp(-1.5f * t) * 1.1f
                               + lp * Mathf.Exp(-5f * t) + Mathf.Sin(t * Tau * 1800f) * Mathf.Exp(-30f * t) * 0.35f;
                    });
                case "death":
                    return Synth(name, 2.8f, (t, k) =>
                    {
                        // Pitch falls from 120 Hz to 36 Hz with a 6 Hz wobble of plus or minus 6
                        // Hz.
                        ph += (120f * (1f - 0.7f * k) + Mathf.Sin(t * Tau * 6f) * 6f) / SampleRate;
                        lp += ((Rnd()) - lp) * 0.07f;
                        return (((ph % 1f) * 2f - 1f) * 0.4f + lp * 1.2f + Mathf.Sin(ph * Tau * 0.5f) * 0.4f) * Env(k, 0.1f, 0.7f) * 0.8f;
                    });
                case "hit":
                    return Synth(name, 0.22f, (t, k) =>
                    {
                        // Short tone falling from 240 Hz to 96 Hz that decays quickly.
                        ph += 240f * (1f - 0.6f * k) / SampleRate;
                        return Mathf.Sin(ph * Tau) * Mathf.Exp(-16f * t) * 0.9f;
                    });
                case "perfect":
                    // Three fixed sine partials with no filter state, decaying together.
                    return Synth(name, 0.7f, (t, k) => (Mathf.Sin(t * Tau * 880f) + Mathf.Sin(t * Tau * 1318f) * 0.7f + Mathf.Sin(t * Tau * 1760f) * 0.4f) * Mathf.Exp(-6f * t) * 0.3f);
                default:
                    // Unknown names produce no clip, and `Play` then does nothing.
                    return null;
            }
        }
    }
}
