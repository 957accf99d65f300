/*
 * Spawns, pools and retires short-lived visual effects, and turns combat, level-up and evolution
 * events into effects at the position of the object involved. Boot creates one persistent hub only
 * when the material library loads complete, Awake publishes it, and every listener and spawn
 * checks Ready first. Spawn reuses a pooled instance for the key or builds a new one and adds it
 * to the live list. Update then releases each non-looping instance once its computed end time
 * passes, returning it to a per-key stack. Looping instances stay live until Release is called,
 * since both Update and RecycleOldest skip them, and coroutine helpers layer arcs, delays and a
 * demo sequence on top of Spawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PrimeTween;
using UnityEngine;
using Belvavio.Core.Combat;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;
using Random = UnityEngine.Random;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>
    /// Entry points for every game effect. One persistent instance is created
    /// before the first scene loads, publishes itself as VfxHub.Instance, owns a
    /// small recycling pool, and listens to the combat, level-up and evolution
    /// events.
    ///
    /// If the library is missing or incomplete, calls are ignored. Every effect
    /// key maps to VfxEffects.Build.
    /// </summary>
    public sealed class VfxHub : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy or ResetStatics, so it stays null when Boot
        /// declined to create the hub.
        /// </summary>
        public static VfxHub Instance { get; private set; }
        /// <summary>
        /// Every listener and Spawn check this, so an absent or partly filled library turns them
        /// into silent no-ops instead of errors.
        /// </summary>
        public bool Ready => library != null && library.IsComplete;

        /// <summary>
        /// Soft cap on live instances: low-priority spawns are refused at 36 live, and only past 46
        /// does Spawn force-recycle an old instance.
        /// </summary>
        private const int MaxLive = 36;

        /// <summary>
        /// Names come in enum declaration order, so the key tables below are indexed by
        /// (int)Element, which requires Element values to run 0, 1, 2… in that order.
        /// </summary>
        private static readonly string[] ElementNames = Enum.GetNames(typeof(Element));

        /// <summary>
        /// Builds one key per element, for example "hit:" plus "Fire" gives "hit:Fire", at the same
        /// index as that element.
        /// </summary>
        private static string[] Keys(string prefix)
        {
            string[] keys = new string[ElementNames.Length];
            for (int i = 0; i < keys.Length; i++) keys[i] = prefix + ElementNames[i];
            return keys;
        }

        private static readonly string[] HitKeys = Keys("hit:");
        private static readonly string[] DeathKeys = Keys("death:");
        private static readonly string[] EvolveKeys = Keys("evolve:");

        /// <summary>
        /// Runs before Boot on each play session and clears the static, so a session entered
        /// without a domain reload does not see a destroyed hub from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Guards against a second hub if one is already published.
            if (Instance != null) return;
            VfxLibrary lib = VfxLibrary.Instance;
            // With no complete library no hub is created at all, so Instance stays null and the
            // static capture helpers do nothing.
            if (lib == null || !lib.IsComplete)
            {
                Debug.LogWarning("[Vfx] VfxLibrary is missing or incomplete: run Belvavio > VFX > Build VFX Assets.");
                return;
            }
            GameObject go = new GameObject("BelvavioVfx");
            // The hub and its pooled children survive scene loads, so pools and live effects
            // persist across scenes.
            DontDestroyOnLoad(go);
            go.AddComponent<VfxHub>();
        }

        /// <summary>
        /// Per-key stacks of inactive instances; each stack holds at most 6, and further releases
        /// destroy the object.
        /// </summary>
        private readonly Dictionary<string, Stack<VfxInstance>> pool =
            new Dictionary<string, Stack<VfxInstance>>();
        /// <summary>
        /// Instances currently playing, oldest first; RecycleOldest relies on this insertion order.
        /// </summary>
        private readonly List<VfxInstance> live = new List<VfxInstance>(32);
        /// <summary>
        /// Source to Time.time deadline until which that source's hit bursts are skipped.
        /// </summary>
        private readonly Dictionary<Combatant, float> quiet = new Dictionary<Combatant, float>();
        /// <summary>
        /// Target to the Time.time of its last heal burst, used to throttle heal effects.
        /// </summary>
        private readonly Dictionary<Combatant, float> healedAt = new Dictionary<Combatant, float>();
        private Transform holder;
        private VfxLibrary library;

        // ---- Lifecycle ------------------------------------------------------

        private void Awake()
        {
            // Instance is published here rather than in Boot, because AddComponent runs Awake
            // before Boot continues.
            Instance = this;
            library = VfxLibrary.Instance;
            holder = new GameObject("Pool").transform;
            // Inactive pooled instances are parented under this child so they follow the
            // persistent hub object.
            holder.SetParent(transform, false);
        }

        private void OnEnable()
        {
            // The events are static, so OnDisable must remove the same handlers or they would keep
            // firing into a disabled or destroyed hub.
            Combatant.AnyDamaged += OnDamaged;
            Combatant.AnyDied += OnDied;
            Combatant.AnyHealed += OnHealed;
            Combatant.AnyStatusApplied += OnStatus;
            ProgressionService.AnyLevelUp += OnLevelUp;
            MonsterForms.AnyEvolved += OnEvolved;
        }

        private void OnDisable()
        {
            Combatant.AnyDamaged -= OnDamaged;
            Combatant.AnyDied -= OnDied;
            Combatant.AnyHealed -= OnHealed;
            Combatant.AnyStatusApplied -= OnStatus;
            ProgressionService.AnyLevelUp -= OnLevelUp;
            MonsterForms.AnyEvolved -= OnEvolved;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ---- Spawning and pooling -------------------------------------------

        /// <summary>The generic entry point: looks up a recipe by key and spawns it.
        /// Unknown keys, a missing library or (when low priority) a busy screen all
        /// return null without any error being thrown.</summary>
        public VfxInstance Spawn(string key, Vector3 position, Quaternion rotation, float scale = 1f, bool lowPriority = false)
        {
            if (!Ready) return null;
            // Only low-priority spawns, such as per-hit bursts, are dropped when busy; other
            // spawns still go through and may trigger RecycleOldest.
            if (lowPriority && live.Count >= MaxLive) return null;
            VfxInstance inst = null;
            if (pool.TryGetValue(key, out Stack<VfxInstance> stack))
            {
                while (stack.Count > 0 && inst == null) inst = stack.Pop();
            }
            if (inst == null)
            {
                // A null build means the key is unknown, and the call returns null with nothing
                // added to the live list.
                GameObject go = VfxEffects.Build(key);
                if (go == null) return null;
                go.transform.SetParent(holder, false);
                inst = go.AddComponent<VfxInstance>();
                // Init captures the child systems and computes the duration once, so a reused
                // instance keeps its original key and timing.
                inst.Init(key);
            }
            Transform t = inst.transform;
            t.SetPositionAndRotation(position, rotation);
            // Scale is absolute, not multiplied onto the previous use's scale.
            t.localScale = Vector3.one * scale;
            inst.gameObject.SetActive(true);
            // Begin sets endAt and restarts particles after the object is active, because inactive
            // systems do not play.
            inst.Begin();
            live.Add(inst);
            // Example: a spawn that brings the list to 47 releases the first non-looping entry; at
            // most one instance is recycled per spawn.
            if (live.Count > MaxLive + 10) RecycleOldest();
            return inst;
        }

        public VfxInstance Spawn(string key, Vector3 position, float scale = 1f)
        {
            return Spawn(key, position, Quaternion.identity, scale);
        }

        /// <summary>Returns an instance to its pool and deactivates it (also ends
        /// looping instances).</summary>
        public void Release(VfxInstance v)
        {
            if (v == null) return;
            // IndexOf gives -1 for an instance not in the live list, in which case it is only
            // deactivated and pooled.
            Release(v, live.IndexOf(v));
        }

        private void Release(VfxInstance v, int index)
        {
            if (index >= 0) live.RemoveAt(index);
            v.gameObject.SetActive(false);
            if (!pool.TryGetValue(v.key, out Stack<VfxInstance> stack))
                pool[v.key] = stack = new Stack<VfxInstance>();
            // Caps each key's pool at 6 inactive instances; the 7th release destroys its object
            // instead.
            if (stack.Count >= 6) Destroy(v.gameObject);
            else stack.Push(v);
        }

        private void RecycleOldest()
        {
            // Scans from the oldest entry and releases the first non-looping one; if every live
            // instance is looping, nothing is recycled.
            for (int i = 0; i < live.Count; i++)
            {
                if (live[i].manual) continue;
                Release(live[i], i);
                return;
            }
        }

        private void Update()
        {
            float now = Time.time;
            // Walks backward so RemoveAt inside Release does not shift entries that are still to
            // be visited.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                VfxInstance v = live[i];
                // Drops entries whose objects were destroyed elsewhere, for example with the scene
                // or by the pool cap.
                if (v == null) { live.RemoveAt(i); continue; }
                // Looping (manual) instances are never timed out here; they wait for an explicit
                // Release.
                if (!v.manual && now >= v.endAt) Release(v, i);
            }
        }

        // ---- Traveling effects ----------------------------------------------

        /// <summary>Spawns an instance that flies from `a` to `b` along a sine arc;
        /// `arrive` is called once when it lands. The effect is finished on landing
        /// and released 0.6 s later.</summary>
        public void Fly(string headKey, Vector3 a, Vector3 b, float duration, float arc, Action arrive)
        {
            // The 0.05 s floor keeps the per-frame step Time.deltaTime / duration finite and the
            // flight at least one frame long.
            StartCoroutine(FlyRoutine(headKey, a, b, Mathf.Max(0.05f, duration), arc, arrive));
        }

        private IEnumerator FlyRoutine(string headKey, Vector3 a, Vector3 b, float duration, float arc, Action arrive)
        {
            // The heading ignores height, so the head faces along the ground; a near-vertical or
            // zero-length path falls back to identity.
            Vector3 dir = b - a;
            dir.y = 0f;
            Quaternion rot = dir.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(dir.normalized, Vector3.up) : Quaternion.identity;
            // Head may be null if the key is unknown or the library is incomplete; the timing
            // still runs and arrive still fires.
            VfxInstance head = Spawn(headKey, a, rot);
            for (float t = 0f; t < 1f; t += Time.deltaTime / duration)
            {
                if (head != null)
                {
                    Vector3 pos = Vector3.Lerp(a, b, t);
                    // Height offset peaks at the midpoint: with arc 2, at t 0.5 the head sits 2
                    // units above the straight line, returning to 0 at both ends.
                    pos.y += Mathf.Sin(t * Mathf.PI) * arc;
                    head.transform.position = pos;
                }
                yield return null;
            }
            if (head != null)
            {
                // Snaps to the exact end point, since the loop exits with t just below or past 1.
                head.transform.position = b;
                head.Finish();
                // The 0.6 s delay lets already emitted particles fade, and it also reclaims
                // looping heads, which Update never releases.
                StartCoroutine(ReleaseLater(head, 0.6f));
            }
            arrive?.Invoke();
        }

        private IEnumerator ReleaseLater(VfxInstance v, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // The activeSelf check skips an instance that Update already released after its own
            // end time.
            if (v != null && v.gameObject.activeSelf) Release(v);
        }

        // ---- Small helpers ---------------------------------------------------

        /// <summary>Runs a delegate after a (scaled) delay, tied to this MonoBehaviour.</summary>
        public void After(float seconds, Action action)
        {
            // WaitForSeconds follows Time.timeScale, and the delay dies with the hub if it is
            // disabled or destroyed.
            StartCoroutine(AfterRoutine(seconds, action));
        }

        private static IEnumerator AfterRoutine(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action?.Invoke();
        }

        /// <summary>Suppress the per-hit burst for a few seconds for a given source
        /// (used when an elaborate cast already shows the impact, so that multi-hit
        /// moves do not stack one burst per hit).</summary>
        public void QuietHits(Combatant source, float seconds)
        {
            if (source == null) return;
            // A later call replaces the deadline rather than extending it.
            quiet[source] = Time.time + seconds;
        }

        // ---- Listeners ------------------------------------------------------

        private void OnDamaged(Combatant victim, Combatant source, int amount)
        {
            if (victim == null || !Ready) return;
            if (source != null && quiet.TryGetValue(source, out float deadline))
            {
                // While the deadline is ahead the burst is skipped; the first hit after it removes
                // the entry, so the dictionary does not keep stale sources.
                if (Time.time < deadline) return;
                quiet.Remove(source);
            }
            // Damage with no source uses the None element's key.
            int e = source != null ? (int)source.Element : (int)Element.None;
            Spawn(HitKeys[e], victim.transform.position + Vector3.up * 0.8f,
                Quaternion.identity, 1f, lowPriority: true);
        }

        private void OnDied(Combatant who)
        {
            if (who == null || !Ready) return;
            Spawn(DeathKeys[(int)who.Element], who.transform.position + Vector3.up * 0.7f);
        }

        private void OnHealed(Combatant who, int amount)
        {
            // One burst every 0.5 s per target is enough.
            if (who == null || !Ready) return;
            // Example: heals at 1.0, 1.3 and 1.6 s produce bursts at 1.0 and 1.6 only; the 1.3 s
            // heal does not reset the timer.
            if (healedAt.TryGetValue(who, out float last) && Time.time - last < 0.5f) return;
            healedAt[who] = Time.time;
            Spawn("heal", who.transform.position);
        }

        private void OnStatus(Combatant who, StatusKind kind)
        {
            if (who == null || !Ready) return;
            // Any status other than Guard or Hex maps to "cheer".
            string key = kind == StatusKind.Guard ? "guard"
                       : kind == StatusKind.Hex ? "hex" : "cheer";
            Spawn(key, who.transform.position);
        }

        private void OnLevelUp(Transform who)
        {
            if (who == null || !Ready) return;
            Spawn("levelup", who.position);
        }

        private void OnEvolved(MonsterForms forms)
        {
            if (forms == null || !Ready) return;
            // A form without a Combatant on the same object gets the None element's evolve effect.
            Combatant c = forms.GetComponent<Combatant>();
            Spawn(EvolveKeys[c != null ? (int)c.Element : (int)Element.None], forms.transform.position);
        }

        // ---- Capture --------------------------------------------------------

        /// <summary>Plays the capture throw effect at a point.</summary>
        public static void CaptureThrow(Vector3 at)
        {
            // Static helpers are no-ops when no hub exists, so callers need no null check.
            if (Instance != null) Instance.Spawn("capthrow", at);
        }

        public static void CaptureResult(bool success, Vector3 at)
        {
            if (Instance != null) Instance.Spawn(success ? "capok" : "capfail", at);
        }

        /// <summary>Golden glow plus sparks attached to a pickup.</summary>
        public static void AttachOrbGlow(Transform orb)
        {
            VfxLibrary lib = VfxLibrary.Instance;
            // Works without the hub, needing only a complete library.
            if (orb == null || lib == null || !lib.IsComplete) return;
            // Repeated calls on the same pickup do nothing once a child named "OrbGlow" exists.
            if (orb.Find("OrbGlow") != null) return;
            Transform root = new GameObject("OrbGlow").transform;
            root.SetParent(orb, false);
            Color gold = VfxPalette.Gold;
            // The core tint keeps gold's color at 0.8 alpha.
            new Ps(root, "core", lib.glow).Duration(1f).Looping().PlayOnAwake().Rate(30f)
                .Life(0.08f).Size(1.2f).Tint(new Color(gold.r, gold.g, gold.b, 0.8f))
                .LocalSpace().Max(8);
            new Ps(root, "trail", lib.glow).Duration(1f).Looping().PlayOnAwake().Rate(60f)
                .Life(0.25f, 0.4f).Speed(0f, 0.3f).Size(0.3f, 0.45f)
                .Tint(gold, Color.white).Sphere(0.1f, false).SizeOver(1f, 0.1f)
                .FadeOut(0.05f, 0.3f).Max(40);
            new Ps(root, "sparks", lib.star).Duration(1f).Looping().PlayOnAwake().Rate(14f)
                .Life(0.4f, 0.7f).Speed(0.3f, 1f).Size(0.12f, 0.22f)
                .Tint(Color.white, gold).Sphere(0.2f, false).Spin(0, 360)
                .FadeOut(0.05f, 0.4f).Max(20);
        }

        // ---- Showcase --------------------------------------------------------

        /// <summary>Plays the skill previews, then the hit, death and remaining
        /// effects one after another around a point.</summary>
        public void Showcase(Vector3 center)
        {
            StartCoroutine(ShowcaseRoutine(center));
        }

        private IEnumerator ShowcaseRoutine(Vector3 center)
        {
            // Each row holds a skill name, an element name parsed with Enum.Parse, a number passed
            // as a float to Preview, and "1" or "0" for the flag.
            string[][] skills =
            {
                new[] { "Ember Spit", "Fire", "1.5", "0" },
                new[] { "Cinder Dash", "Fire", "1.8", "1" },
                new[] { "Tide Splash", "Water", "2.2", "0" },
                new[] { "Undertow", "Water", "2.5", "0" },
                new[] { "Gust", "Wind", "2.5", "0" },
                new[] { "Gale Dive", "Wind", "1.5", "1" },
                new[] { "Rock Toss", "Earth", "1.5", "0" },
                new[] { "Quake", "Earth", "3.5", "0" },
                new[] { "Vine Lash", "Flora", "2.0", "1" },
                new[] { "Petal Storm", "Flora", "3.2", "0" },
                new[] { "Inferno Breath", "Fire", "2.0", "0" },
                new[] { "Razor Cyclone", "Wind", "2.6", "0" },
                new[] { "Tidal Lance", "Water", "2.0", "0" },
                new[] { "Boulder Crash", "Earth", "2.4", "0" },
                new[] { "Thorn Barrage", "Flora", "2.2", "0" },
            };
            foreach (string[] row in skills)
            {
                Element el = (Element)Enum.Parse(typeof(Element), row[1]);
                // Every preview uses the same fixed caster and target offsets from the center.
                Vector3 target = center + new Vector3(0f, 0f, 3f);
                Vector3 caster = center + new Vector3(-6f, 0f, -3f);
                // The invariant culture makes "1.5" parse the same under any system locale.
                SkillVfx.Preview(row[0], el, caster, target,
                    float.Parse(row[2], CultureInfo.InvariantCulture), row[3] == "1");
                yield return new WaitForSeconds(1.9f);
            }
            Element[] elements = { Element.Fire, Element.Water, Element.Wind, Element.Earth,
                Element.Flora, Element.Lightning, Element.Shadow };
            foreach (Element el in elements)
            {
                Spawn(HitKeys[(int)el], center + Vector3.up * 0.8f);
                yield return new WaitForSeconds(0.45f);
            }
            Spawn(DeathKeys[(int)Element.Flora], center + Vector3.up * 0.7f);
            yield return new WaitForSeconds(1.2f);
            // The evolve effect is shown only for Fire here.
            string[] rest = { "heal", "cheer", "guard", "hex", "levelup", "evolve:Fire",
                "capthrow", "capok", "capfail" };
            foreach (string key in rest)
            {
                Spawn(key, center);
                // Level-up and evolve get 2.2 s, the rest 1.6 s, before the next effect.
                yield return new WaitForSeconds(key == "evolve:Fire" || key == "levelup" ? 2.2f : 1.6f);
            }
        }
    }

    /// <summary>One live or pooled effect. Its particle systems and meshes live as
    /// children.</summary>
    public sealed class VfxInstance : MonoBehaviour
    {
        /// <summary>
        /// Pool key; it is fixed by Init and decides which stack Release returns the instance to.
        /// </summary>
        internal string key;
        /// <summary>
        /// Time.time at which Update releases the instance, set by Begin on each spawn.
        /// </summary>
        internal float endAt;
        internal float duration;
        /// <summary>
        /// True when any child system loops; such instances are exempt from timed release and
        /// RecycleOldest.
        /// </summary>
        internal bool manual;
        private ParticleSystem[] systems;
        private FxMesh[] meshes;

        internal void Init(string effectKey)
        {
            key = effectKey;
            // Child systems and meshes are gathered once, inactive ones included, and reused on
            // every spawn.
            systems = GetComponentsInChildren<ParticleSystem>(true);
            meshes = GetComponentsInChildren<FxMesh>(true);
            duration = 0.1f;
            manual = false;
            foreach (ParticleSystem ps in systems)
            {
                ParticleSystem.MainModule m = ps.main;
                if (m.loop) manual = true;
                else duration = Mathf.Max(duration, m.startDelay.constantMax
                    + m.duration + m.startLifetime.constantMax);
            }
            // Meshes may extend the duration further; looping systems add nothing, because manual
            // release replaces the timer.
            foreach (FxMesh fm in meshes) duration = Mathf.Max(duration, fm.TotalTime);
        }

        internal void Begin()
        {
            endAt = Time.time + duration;
            // Meshes are reactivated because Finish hides them on a previous use.
            foreach (FxMesh fm in meshes) fm.gameObject.SetActive(true);
            foreach (ParticleSystem ps in systems)
            {
                // Clear removes particles left from the previous use; passing false is enough
                // because every child system is in the array and handled on its own.
                ps.Clear(false);
                ps.Play(false);
            }
        }

        /// <summary>Resizes the shapes of the systems whose name starts with "line".</summary>
        internal void SetLine(float length)
        {
            foreach (ParticleSystem ps in systems)
            {
                if (!ps.name.StartsWith("line")) continue;
                ParticleSystem.ShapeModule sh = ps.shape;
                // Centering the shape at half the length makes it span from the origin to length
                // along local z: length 4 gives position z 2 and scale z 4, with scale z never
                // below 0.1.
                sh.position = new Vector3(0f, 0f, length * 0.5f);
                Vector3 sc = sh.scale;
                sh.scale = new Vector3(sc.x, sc.y, Mathf.Max(0.1f, length));
            }
        }

        /// <summary>Stops new emission without killing what is already alive.</summary>
        internal void StopEmitting()
        {
            foreach (ParticleSystem ps in systems) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>Stops emission and hides the meshes.</summary>
        internal void Finish()
        {
            StopEmitting();
            foreach (FxMesh fm in meshes) fm.gameObject.SetActive(false);
        }
    }
}
