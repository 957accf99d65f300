/*
 * Runs a boss enemy as a coroutine-driven state machine. BeginFight plays the intro, then
 * UpdateApproach walks toward the target and, when the think timer runs out, ChooseAttack starts
 * one attack routine; each routine goes through Windup and Strike and hands off to Recover, which
 * returns to Approach. Attacks show Telegraph shapes during the windup and hit player-faction
 * combatants at the strike through ForEachVictim and HurtPlayerSide. Damage taken builds posture,
 * which can cut into any state except Strike with a stagger. Routines describe the body only as
 * per-bone Euler targets written into pose each frame; LateUpdate's ApplyPose blends these with
 * procedural breathing, walking and hair sway and writes them onto the rig parent-first. Spawned
 * objects are tracked in live and fx so ClearLive can remove them when a stagger, death, reset or
 * destruction cuts an attack short, and the dragon variant swaps bone posing for an Animator plus
 * hover and pitch offsets set by OnState.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Belvavio.Core.Combat;
using Belvavio.Core.Progression;
using Belvavio.Gameplay.Combat;

namespace Belvavio.Gameplay.Boss
{
    /// <summary>Boss fight on the authored humanoid rig. Every attack is built from
    /// multi-bone poses on that rig rather than whole-object nudges. Behaviour is a
    /// small state machine with telegraphed attacks.</summary>
    public sealed class SpermCellBoss : MonoBehaviour
    {
        /// <summary>
        /// Stagger threshold: OnDamaged adds to Posture and calls BeginStagger once it reaches
        /// this, and StaggerRoutine and the Doom block also set Posture to this value directly.
        /// </summary>
        public const float PostureMax = 100f;
        /// <summary>
        /// Multiplies every fraction of max HP that HurtPlayerSide applies, so a listed fraction of
        /// 0.38 becomes 0.57 of the victim's max HP before the tamer halving and the damage-taken
        /// multiplier.
        /// </summary>
        public const float DamageScale = 1.5f;
        /// <summary>
        /// Scales the think delay that Recover leaves before the next attack choice: 0.95 s becomes
        /// 0.665 s, and 0.55 s in phase 2 becomes 0.385 s.
        /// </summary>
        public const float PaceScale = 0.7f;
        /// <summary>
        /// Multiplies the posture gained per hit, so a hit for 5% of the boss's max HP adds 0.05 ×
        /// 100 × 10 = 50 posture, and two such hits reach PostureMax.
        /// </summary>
        public const float PostureScale = 10f;

        /// <summary>
        /// Every attack routine passes through Windup and Strike. Dead is left only through
        /// ResetFight, because Update stops there and nothing else can set a new state.
        /// </summary>
        public enum State { Dormant, Intro, Approach, Windup, Strike, Recover, Staggered, PhaseShift, Dead }

        /// <summary>Which boss this is. The variants share the attack set and differ in
        /// colour and in the extra moves they may pick.</summary>
        public enum Variant { Sperm, Pyroclast, Dragon }
        /// <summary>
        /// Spawn assigns this while the object is still inactive, before Awake runs, so MapBones
        /// and every variant check see the right value.
        /// </summary>
        public Variant Kind { get; private set; }

        /// <summary>
        /// Emission tint used by SetHairGlow: orange for the two fire variants, violet for Sperm.
        /// </summary>
        Color AuraColor => Kind == Variant.Pyroclast || Kind == Variant.Dragon
            ? new Color(1f, 0.45f, 0.1f) : new Color(0.45f, 0.4f, 1f);

        /// <summary>
        /// Backing field for Current; write through the property so OnState sees each change.
        /// </summary>
        State current;
        public State Current
        {
            get => current;
            // Setting the same state again does nothing, so OnState fires only on a real change,
            // and the dragon's animator triggers fire once per strike.
            private set { if (current == value) return; var was = current; current = value; OnState(was, value); }
        }

        public Combatant Self { get; private set; }
        /// <summary>
        /// Supplies the combatant to chase and aim at. Target discards a null result and an
        /// untargetable one; with no provider the boss stands still in Approach.
        /// </summary>
        public System.Func<Combatant> TargetProvider;
        /// <summary>
        /// Stagger meter counting up from 0. It drains by 8 per second once 2.5 s pass without a
        /// sourced hit, except while staggered.
        /// </summary>
        public float Posture { get; private set; }
        /// <summary>
        /// Set true only at the end of PhaseShiftRoutine and cleared by ResetFight. It shortens
        /// windups through Wind, speeds up walking and the charge, widens the melee pick set and
        /// shortens the special-attack clocks.
        /// </summary>
        public bool Phase2 { get; private set; }

        // synthetic collider radius for the view-angle lock-on
        public float Radius => Kind == Variant.Dragon ? 2.3f : 1.2f;

        /// <summary>
        /// True while an attack is telegraphing or landing.
        /// </summary>
        public bool Busy => Current == State.Windup || Current == State.Strike;

        readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        /// <summary>
        /// This frame's bone targets in Euler degrees, keyed by logical pivot name. Routines clear
        /// and refill it each frame, and a pivot left out eases back to rest in ApplyPose.
        /// </summary>
        readonly Dictionary<string, Vector3> pose = new Dictionary<string, Vector3>();
        /// <summary>
        /// Rebuilt inside ApplyPose every frame from breathing, walk cycle and hair sway, and
        /// summed with pose before smoothing.
        /// </summary>
        readonly Dictionary<string, Vector3> procedural = new Dictionary<string, Vector3>();
        readonly List<Renderer> body = new List<Renderer>();
        NavMeshAgent agent;
        Material glowMaterial;
        /// <summary>
        /// Maps a logical pivot name, such as Pivot_Spine or Pivot_Hair_3, to the rig transform
        /// that MapBones found for it.
        /// </summary>
        readonly Dictionary<string, Transform> logical = new Dictionary<string, Transform>();
        /// <summary>
        /// Each posed bone's rotation relative to the boss root at map time; ApplyPose stacks its
        /// offsets on top of it.
        /// </summary>
        readonly Dictionary<Transform, Quaternion> restRot = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// The mapped pivots sorted by hierarchy depth, so each parent is written before its
        /// children in a frame.
        /// </summary>
        readonly List<KeyValuePair<string, Transform>> posedOrder = new List<KeyValuePair<string, Transform>>();
        /// <summary>
        /// This frame's accumulated rotation offset per posed bone, which NearestPosedAncestorDelta
        /// reads for descendants.
        /// </summary>
        readonly Dictionary<Transform, Quaternion> delta = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// The hips' position in root-local space at map time; the hip drop is measured down from
        /// it.
        /// </summary>
        Vector3 hipsRestLocalToRoot;
        /// <summary>
        /// hipsDrop eases toward hipsDropGoal in ApplyPose, think counts down to the next attack
        /// choice, and lastHurtAt gates posture drain.
        /// </summary>
        float hipsDrop, hipsDropGoal, think, lastHurtAt;
        /// <summary>
        /// Rate of the exponential ease toward pose targets. Routines raise it for snappy strikes
        /// and lower it for slow windups.
        /// </summary>
        float poseSpeed = 8f;
        /// <summary>
        /// lastAttack holds the latest pick number (5 also marks Doom and 7 marks Cataclysm), and
        /// repeats counts how many times in a row it was picked; -1 means nothing picked yet.
        /// </summary>
        int repeats, lastAttack = -1;
        /// <summary>
        /// Telegraphs currently shown; ClearLive destroys all of them when an attack is
        /// interrupted.
        /// </summary>
        readonly List<Telegraph> live = new List<Telegraph>();
        /// <summary>
        /// Effect objects such as cover columns, rings and meteors, destroyed by ClearLive;
        /// routines remove their own entries when they clean up normally.
        /// </summary>
        readonly List<GameObject> fx = new List<GameObject>();
        /// <summary>
        /// Projectiles that UpdateOrbs moves each frame until they hit or expire. ClearLive leaves
        /// them alone, and ResetFight destroys them.
        /// </summary>
        readonly List<Orb> orbs = new List<Orb>();
        /// <summary>
        /// Handles for the running attack and stagger, so BeginStagger can stop them.
        /// </summary>
        Coroutine attackCo, staggerCo;
        float walkPhase;
        /// <summary>
        /// Radius around home that bounds cover placement and eruption spots and sets the
        /// cataclysm's reach.
        /// </summary>
        public float ArenaRadius = 13f;
        /// <summary>
        /// Spawn point and facing. ResetFight restores them, and the cataclysm and eruption use
        /// home as the arena centre.
        /// </summary>
        Vector3 home;
        Quaternion homeRot;
        /// <summary>
        /// Reused by SetHairGlow to set emission on each renderer without creating material
        /// instances.
        /// </summary>
        MaterialPropertyBlock block;
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Current eased Euler offset per pivot, carried between frames by ApplyPose. ResetFight
        /// clears it so the rig snaps back to rest.
        /// </summary>
        readonly Dictionary<string, Vector3> smooth = new Dictionary<string, Vector3>();
        /// <summary>
        /// Positions of the standing cover columns, exposed through CoverSpots while a cataclysm
        /// runs and cleared when it ends or is interrupted.
        /// </summary>
        readonly List<Vector3> coverSpots = new List<Vector3>();
        public IReadOnlyList<Vector3> CoverSpots => coverSpots;
        /// <summary>
        /// True from the cataclysm windup until its columns are removed; ChooseAttack will not
        /// start another one while it is set.
        /// </summary>
        public bool CataclysmActive { get; private set; }
        public bool Dooming { get; private set; }
        /// <summary>
        /// coverReadyAt and doomReadyAt are Time.time deadlines for the two special attacks, with 0
        /// meaning not yet scheduled; auraT and lastHitSfx throttle particle and sound spawns.
        /// </summary>
        float coverReadyAt, doomReadyAt, auraT, lastHitSfx;
        Color CoverStone => Kind == Variant.Pyroclast ? new Color(0.2f, 0.16f, 0.16f) : new Color(0.42f, 0.44f, 0.52f);
        Color CoverGlow => Kind == Variant.Pyroclast ? new Color(1f, 0.42f, 0.08f) : new Color(0.55f, 0.4f, 1f);

        /// <summary>
        /// CoverRadius pushes each safe-lane marker out to the column's far edge, and CoverHeight
        /// is passed as that marker's first size.
        /// </summary>
        const float CoverRadius = 1.25f, CoverHeight = 3.4f;

        // Doom kills outright; a tamer is left on 1 HP instead.
        void DoomKill(Combatant c)
        {
            // A tamer takes Hp − 1, so it stays at 1 HP; at 1 HP this is 0 and the call is
            // skipped. Anything else takes ten times the larger of Hp and MaxHp, for example 2000
            // against 200 max HP.
            int dmg = c.GetComponent<TamerCombat>() != null ? Mathf.Max(0, c.Hp - 1)
                : Mathf.Max(c.Hp, c.MaxHp) * 10;
            if (dmg > 0) c.ApplyDamage(Self, dmg);
        }
        /// <summary>
        /// Fraction of max HP the cataclysm deals to each uncovered unit, before DamageScale.
        /// </summary>
        const float CataclysmDamage = 0.45f;

        /// <summary>
        /// Kill radius of Doom, and also the radius of its disc and rim.
        /// </summary>
        public const float DoomRadius = 7.6f;

        Color DoomRim => Kind == Variant.Pyroclast ? new Color(1f, 0.38f, 0.08f) : new Color(0.65f, 0.25f, 1f);

        // true when the flat line from -> to passes close enough to a cover column
        static bool CoverBlocks(Vector3 from, Vector3 to, Vector3 cover)
        {
            // The test works on the ground plane; heights are dropped, so the boss's chest height
            // makes no difference.
            var a = new Vector2(from.x, from.z);
            var b = new Vector2(to.x, to.z);
            var c = new Vector2(cover.x, cover.z);
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            // An attacker and a victim on the same spot have no line for a column to block.
            if (len2 < 0.01f) return false;
            // t is where the column's centre projects along the line, with 0 at the boss and 1 at
            // the victim.
            float t = Vector2.Dot(c - a, ab) / len2;
            // A column behind the boss or beyond the victim does not count; allowing t up to 1.02
            // still counts a column level with the victim.
            if (t < 0.02f || t > 1.02f) return false;
            // Example: boss at (0,0), victim at (10,0), column at (5,1) gives t = 0.5 and nearest
            // point (5,0); the distance is 1, under 1.55, so the victim is covered.
            return (a + ab * t - c).magnitude < 1.55f;
        }

        /// <summary>
        /// Builds one cover column: a cylinder body, a squashed sphere cap and an emissive rune
        /// strip, sharing one stone material, with a carving NavMesh obstacle.
        /// </summary>
        GameObject MakeCover(Vector3 at)
        {
            var go = new GameObject("BossCover");
            go.transform.position = at;
            var stone = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            stone.SetColor("_BaseColor", CoverStone); stone.SetFloat("_Smoothness", 0.25f);

            // a column: body, a rounded cap, and a glowing rune strip
            var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed, so the column blocks nothing physically; cover works only
            // through CoverBlocks and the navmesh obstacle.
            Object.Destroy(body.GetComponent<Collider>()); body.transform.SetParent(go.transform, false);
            body.transform.localPosition = new Vector3(0, 1.7f, 0);
            // A cylinder primitive is 2 units tall, so y scale 1.7 centred at 1.7 gives a 3.4-tall
            // body standing on the root, 2.5 wide.
            body.transform.localScale = new Vector3(2.5f, 1.7f, 2.5f);
            body.GetComponent<Renderer>().sharedMaterial = stone;

            var cap = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(cap.GetComponent<Collider>()); cap.transform.SetParent(go.transform, false);
            cap.transform.localPosition = new Vector3(0, 3.6f, 0);
            cap.transform.localScale = new Vector3(1.9f, 1.1f, 1.9f);
            cap.GetComponent<Renderer>().sharedMaterial = stone;

            var glow = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            glow.SetColor("_BaseColor", CoverGlow * 0.5f);
            glow.EnableKeyword("_EMISSION"); glow.SetColor("_EmissionColor", CoverGlow * 2.2f);
            var rune = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(rune.GetComponent<Collider>()); rune.transform.SetParent(go.transform, false);
            // Set just past the body's -z surface (radius 1.25), so the glowing strip shows on
            // that side.
            rune.transform.localPosition = new Vector3(0, 1.87f, -1.1875f);
            rune.transform.localScale = new Vector3(0.35f, 1.4f, 0.12f);
            rune.GetComponent<Renderer>().sharedMaterial = glow;

            // carved out of the navmesh so the boss walks around the column
            var obstacle = go.AddComponent<NavMeshObstacle>();
            // Carving cuts the column out of the navmesh, so agent paths and the charge's
            // agent.Move treat it as a wall.
            obstacle.shape = NavMeshObstacleShape.Capsule;
            obstacle.radius = 1.35f;
            obstacle.height = 3.0f;
            obstacle.carving = true;
            return go;
        }

        /// <summary>Find a spot a column can stand on: away from the boss, from other
        /// columns and from the player.</summary>
        bool FindCoverSpot(List<Vector3> placed, out Vector3 spot)
        {
            // Up to 24 random tries; if none passes, the caller places fewer columns.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float a = Random.value * Mathf.PI * 2f;
                // Taking the square root of a uniform value spreads candidates evenly by area.
                // With ArenaRadius 13 the distance from home runs from 4.5 to 10.2, and the Max
                // keeps the outer bound at least 6 in small arenas.
                float r = Mathf.Lerp(4.5f, Mathf.Max(6f, ArenaRadius - 2.8f), Mathf.Sqrt(Random.value));
                var cand = home + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * r;
                // Snaps the candidate onto the navmesh within 3 units and skips candidates with no
                // mesh nearby.
                if (!NavMesh.SamplePosition(cand, out var hit, 3f, NavMesh.AllAreas)) continue;
                cand = hit.position;

                bool clear = true;
                foreach (var p in placed)
                    if (Flat(cand - p).magnitude < 6f) clear = false;
                // Columns stay at least 6 apart from each other and 4.5 from the boss.
                if (Flat(cand - transform.position).magnitude < 4.5f) clear = false;
                for (int i = 0; clear && i < Combatant.All.Count; i++)
                {
                    var c = Combatant.All[i];
                    // Rejects spots within 2.6 of any player-side unit, so no column rises on top
                    // of one.
                    if (c != null && c.Faction == Faction.Player && Flat(c.transform.position - cand).magnitude < 2.6f) clear = false;
                }
                if (clear) { spot = cand; return true; }
            }
            // spot has no meaning when this returns false.
            spot = Vector3.zero; return false;
        }

        /// <summary>Arena-wide blast. Columns rise out of the floor during the windup;
        /// anyone whose line to the boss is blocked by a column is spared, everyone
        /// else in the arena is hit.</summary>
        IEnumerator CataclysmRoutine()
        {
            // Entering Windup and setting CataclysmActive here stops ChooseAttack from queuing
            // another blast; the agent is stopped before the columns carve the navmesh.
            Current = State.Windup;
            CataclysmActive = true;
            StopMoving();

            // The windup is 3.3 s, or 2.706 s in phase 2, and phase 2 places one column fewer (4
            // instead of 5).
            float wind = Wind(3.3f);
            int count = Phase2 ? 4 : 5;
            var covers = new List<GameObject>();
            coverSpots.Clear();
            for (int i = 0; i < count; i++)
            {
                // Each spot is checked against the ones already placed, and a failed search ends
                // placement early.
                if (!FindCoverSpot(coverSpots, out var spot)) break;
                coverSpots.Add(spot);
                var col = MakeCover(spot);
                // Columns start flattened and are scaled up over the first 0.7 s of the windup.
                col.transform.localScale = new Vector3(1f, 0.01f, 1f);   // sunk into the floor
                covers.Add(col);
                fx.Add(col);
            }
            // Posts the on-screen warning through Loc.T, which is given two language variants.
            Belvavio.Gameplay.Save.GameMessages.Post(Loc.T("ท่าถล่มทั้งลาน! หลบหลังก้อนหินให้ทัน หรือกลิ้งหลบตอนระเบิด",
                "Arena-wide blast! Get behind a rock in time, or roll away when it explodes"));
            BossFx.Play("roar", 1f, 0.8f);
            BossFx.Play("windup", 0.8f, 0.6f);

            var center = home;
            // The danger disc is centred on home rather than the boss and reaches 1.5 past the
            // arena radius.
            var tg = Telegraph.Disc(center, ArenaRadius + 1.5f);
            live.Add(tg);
            // a marked safe lane behind each column
            var safe = new List<Telegraph>();
            var coverFill = new Color(0.3f, 0.95f, 1f, 0.28f);
            var safeEdge = new Color(0.3f, 0.95f, 1f, 0.38f);
            foreach (var spot in coverSpots)
            {
                // outward points from the boss through the column, so each lane marker starts at
                // the column's far side and runs away from the boss.
                var outward = Flat(spot - transform.position).normalized;
                var m = Telegraph.Rect(spot + outward * CoverRadius + Vector3.up * 0.05f,
                    outward, CoverHeight, 9f,
                    coverFill, safeEdge, new Color(0.7f, 1f, 1f, 0.8f));
                // Lanes are drawn fully filled from the start so they read as safe zones; the
                // danger disc fills over the windup instead.
                m.SetFill(1f);
                live.Add(m);
                safe.Add(m);
            }
            float rise = 0.7f;
            // Each frame rebuilds the rising-arms pose from k = t / wind, so the pose grows with
            // the disc's fill.
            for (float t = 0f; t < wind; t += Time.deltaTime)
            {
                float k = t / wind;
                poseSpeed = 8f; pose.Clear();
                Pose("Pivot_ArmUpper_L", -35f * k, 0, 70f * k);
                Pose("Pivot_ArmUpper_R", -35f * k, 0, -70f * k);
                Pose("Pivot_Head", -32f * k, 0, 0); Pose("Pivot_Spine", -16f * k, 0, 0);
                hipsDropGoal = 0.12f * k;
                SetHairGlow(Mathf.Lerp(1.6f, 4f, k));
                tg.SetFill(k);
                // the columns heave up out of the ground
                float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / rise));
                // grow uses SmoothStep over t / 0.7, so columns reach full height by 0.7 s; the
                // 0.01 floor keeps their scale above zero.
                for (int i = 0; i < covers.Count; i++)
                {
                    if (covers[i] == null) continue;
                    covers[i].transform.localScale = new Vector3(1f, Mathf.Max(0.01f, grow), 1f);
                }
                // Dust spawns only while the columns rise, on about half the frames, at a random
                // column; coverSpots and covers fill together, so the index range is never empty
                // here.
                if (t < rise && Random.value < 0.5f && covers.Count > 0)
                    BossFx.Burst(coverSpots[Random.Range(0, coverSpots.Count)] + Vector3.up * 0.2f, new Color(0.6f, 0.55f, 0.5f, 0.8f), 1, 3f, 0.5f, 0.4f, 2f, 0.4f);
                BossFx.Shake(0.08f, 0.1f);
                yield return null;
            }

            // the blow
            Current = State.Strike;
            tg.Flash();
            poseSpeed = 38f; pose.Clear();
            Pose("Pivot_ArmUpper_L", -70f, 0, 25f); Pose("Pivot_ArmUpper_R", -70f, 0, -25f);
            Pose("Pivot_Spine", 30f, 0, 0); hipsDropGoal = 0.3f;
            BossFx.Play("shock", 1f, 0.8f);
            BossFx.Play("doom_hit", 0.7f, 1.2f);
            BossFx.Shake(0.7f, 0.7f);
            Pulse(center, ArenaRadius + 2f, new Color(1f, 0.7f, 0.4f, 0.8f));
            BossFx.DustRing(center, ArenaRadius, new Color(0.7f, 0.6f, 0.5f, 0.8f), 30);

            // anyone whose line to the boss crosses a column is shielded
            var bossChest = transform.position + Vector3.up * 1.5f;
            // Used only for the log line below.
            int hurt = 0, shielded = 0;
            for (int i = 0; i < Combatant.All.Count; i++)
            {
                var c = Combatant.All[i];
                // Invulnerable units, for example mid-roll, are skipped outright, which is how
                // rolling through the blast avoids it.
                if (c == null || c.Faction != Faction.Player || !c.IsTargetable || c.Invulnerable) continue;
                // Units more than ArenaRadius + 3 from home are out of reach.
                if (Flat(c.transform.position - center).magnitude > ArenaRadius + 3f) continue;

                bool behind = false;
                foreach (var spot in coverSpots)
                {
                    // One column on the line from the boss is enough to shield a unit.
                    if (CoverBlocks(bossChest, c.transform.position, spot)) { behind = true; break; }
                }
                if (behind)
                {
                    shielded++;
                    BossFx.Burst(c.transform.position + Vector3.up * 1.2f, new Color(0.5f, 1f, 1f, 1f), 10, 5f, 0.5f, 0.16f, 3f, 0.8f);
                    BossFx.Play("perfect", 0.6f, 1.3f);
                    continue;
                }

                // 0.45 of max HP, which DamageScale turns into 0.675 before tamer halving.
                HurtPlayerSide(c, CataclysmDamage);
                hurt++;
            }
            Debug.Log($"[Boss] cataclysm: hurt={hurt} shielded={shielded} covers={coverSpots.Count}");
            // The columns stand briefly after the blow before they break.
            yield return new WaitForSeconds(0.35f);

            // then the columns break apart and go
            foreach (var spot in coverSpots)
                BossFx.Burst(spot + Vector3.up * 1.5f, new Color(0.45f, 0.4f, 0.38f, 0.95f), 14, 7f, 0.9f, 0.4f, 9f, 0.7f);
            BossFx.Play("slam", 0.8f, 0.9f);
            foreach (var col in covers)
            {
                // Each column is removed from fx before it is destroyed.
                fx.Remove(col);
                if (col != null) Destroy(col);
            }
            tg.Destroy(); live.Remove(tg);
            foreach (var m in safe) { m.Destroy(); live.Remove(m); }
            // Cleared here and in ClearLive, so CoverSpots reads empty outside the blast.
            coverSpots.Clear();
            CataclysmActive = false;

            SetHairGlow(1.6f);
            yield return new WaitForSeconds(0.4f);
            // Ends in a long punished recovery of 1.4 s after the 0.4 s pause.
            yield return Recover(1.4f, punish: true);
        }

        /// <summary>Doom: a dark ring around the boss with an inward-walking edge.
        /// Anyone still inside when it lands is killed; if an invulnerable player was
        /// inside, the boss is staggered instead of recovering.</summary>
        IEnumerator DoomRoutine()
        {
            // Dooming stays true from here until the impact resolves.
            Current = State.Windup;
            Dooming = true;
            StopMoving();

            // The centre is fixed where the boss stands now; the ring does not follow it.
            float wind = Wind(3.4f);
            var center = transform.position;

            var doomFill = new Color(0.01f, 0f, 0.02f, 0.94f);
            // The disc uses the rim colour at half strength for its edge and a near-black fill.
            var tg = Telegraph.Disc(center, DoomRadius,
                new Color(DoomRim.r * 0.5f, DoomRim.g * 0.5f, DoomRim.b * 0.5f, 0.5f),
                doomFill, Color.Lerp(DoomRim, Color.white, 0.45f));
            live.Add(tg);

            // the rim pulses faster the longer it's wound
            var rim = Telegraph.Flat("DoomRim", Telegraph.RingMesh(0.965f, 1f, 48),
                new Color(DoomRim.r, DoomRim.g, DoomRim.b, 0.9f), center + Vector3.up * 0.1f);
            // The rim is set to the full DoomRadius from the start; only the inward ring changes
            // size.
            rim.transform.localScale = new Vector3(DoomRadius, 1f, DoomRadius);
            fx.Add(rim);

            // a second ring, starting at the rim and walking in
            var inward = Telegraph.Flat("DoomInward", Telegraph.RingMesh(0.93f, 1f, 48),
                new Color(DoomRim.r * 0.8f, DoomRim.g * 0.8f, DoomRim.b * 0.8f, 0.6f), center + Vector3.up * 0.11f);
            fx.Add(inward);

            BossFx.Play("doom_warn", 1f, 1f);
            BossFx.Play("roar", 0.7f, 0.75f);
            BossFx.Shake(0.1f, wind);

            float spark = 0f;
            // The arms rise on a SmoothStep curve to a full -150° overhead by the end of the
            // windup.
            for (float t = 0f; t < wind; t += Time.deltaTime)
            {
                float k = t / wind;
                poseSpeed = 7f; pose.Clear();
                Pose("Pivot_ArmUpper_L", -150f * Mathf.SmoothStep(0, 1, k), 0, 30f);
                Pose("Pivot_ArmUpper_R", -150f * Mathf.SmoothStep(0, 1, k), 0, -30f);
                Pose("Pivot_Head", -30f * k, 0, 0); Pose("Pivot_Spine", -18f * k, 0, 0);
                hipsDropGoal = 0.1f * k;
                SetHairGlow(Mathf.Lerp(1.6f, 4.2f, k));
                tg.SetFill(k);

                // the inward ring restarts faster and faster as the windup goes on
                float phase = (k * (3f + 3f * k)) % 1f;
                // k × (3 + 3k) counts cycles of the inward ring, at a rate that climbs from 3 to 9
                // per windup, 6 cycles in all. At k = 0.5, 2.25 cycles give phase 0.25 and
                // diameter 7.6 × 0.75 = 5.7; the 0.2 floor keeps the ring visible as it collapses.
                float diam = Mathf.Max(0.2f, DoomRadius * (1f - phase));
                inward.transform.localScale = new Vector3(diam, 1f, diam);
                Telegraph.SetColor(inward.GetComponent<Renderer>(),
                    new Color(DoomRim.r, DoomRim.g, DoomRim.b, 0.7f * phase));
                // Rim alpha swings between 0.15 and 0.95, and the sine's frequency climbs from 6
                // to 20 rad/s.
                Telegraph.SetColor(rim.GetComponent<Renderer>(),
                    new Color(DoomRim.r, DoomRim.g, DoomRim.b, 0.55f + 0.4f * Mathf.Sin(t * (6f + 14f * k))));

                // the charge rises as embers
                spark -= Time.deltaTime;
                // Embers spawn in batches at most once per 0.045 s, whatever the frame rate.
                if (spark <= 0f)
                {
                    spark = 0.045f;
                    for (int i = 0; i < 2; i++)
                    {
                        float ang = Random.value * Mathf.PI * 2f;
                        // The square root spreads embers evenly over the disc's area.
                        float rad = DoomRadius * Mathf.Sqrt(Random.value);
                        BossFx.Rise(center + new Vector3(Mathf.Sin(ang) * rad, 0.1f, Mathf.Cos(ang) * rad),
                            new Color(0.08f, 0.01f, 0.14f, 0.9f), 2.4f, 1.2f, 0.7f);
                    }
                    if (Random.value < 0.6f)
                        BossFx.Rise(transform.position + new Vector3(Random.value - 0.5f, 3f + Random.value, Random.value - 0.5f) * 1.2f,
                            Color.Lerp(DoomRim, Color.white, 0.4f), 0.8f, 0.8f, 0.16f);
                }
                yield return null;
            }

            // impact
            Current = State.Strike;
            tg.Flash();
            poseSpeed = 38f; pose.Clear();
            Pose("Pivot_ArmUpper_L", -10f, 0, 20f); Pose("Pivot_ArmUpper_R", -10f, 0, -20f);
            Pose("Pivot_Spine", 34f, 0, 0); Pose("Pivot_Head", 14f, 0, 0);
            hipsDropGoal = 0.35f;
            BossFx.Play("doom_hit", 1f, 1f);
            BossFx.Shake(0.9f, 0.9f);
            BossFx.DustRing(center, DoomRadius, new Color(0.12f, 0.02f, 0.2f, 0.9f), 28);
            BossFx.Burst(center + Vector3.up * 0.4f, Color.Lerp(DoomRim, Color.white, 0.35f), 40, 13f, 1.1f, 0.3f, 6f, 1.1f);
            Pulse(center, DoomRadius + 1.5f, new Color(DoomRim.r, DoomRim.g, DoomRim.b, 0.9f));
            inward.transform.localScale = new Vector3(DoomRadius, 1f, DoomRadius);

            // Set when an invulnerable player-side unit stood inside the ring; such units are
            // skipped rather than killed.
            bool invulnBlocked = false;
            for (int i = 0; i < Combatant.All.Count; i++)
            {
                var c = Combatant.All[i];
                if (c == null || c.Faction != Faction.Player || !c.IsTargetable) continue;
                // Distance is measured flat from the fixed centre and compared in squares, against
                // 7.6² = 57.76.
                if (Flat(c.transform.position - center).sqrMagnitude > DoomRadius * DoomRadius) continue;
                if (c.Invulnerable) { invulnBlocked = true; continue; }
                // Every other unit inside dies, except a tamer, which is left at 1 HP.
                DoomKill(c);
            }
            Dooming = false;
            SetHairGlow(1.6f);

            // A dodge through the impact turns Doom into an opening: the boss skips recovery and
            // goes straight into a full stagger.
            if (invulnBlocked)
            {
                BossFx.Play("perfect", 1f, 1f);
                BossFx.Burst(center + Vector3.up * 1.5f, new Color(1f, 0.95f, 0.6f, 1f), 18, 8f, 0.8f, 0.22f, 9f, 0.6f);

                yield return new WaitForSeconds(0.25f);
                tg.Destroy(); live.Remove(tg);
                fx.Remove(rim); if (rim != null) Destroy(rim);
                fx.Remove(inward); if (inward != null) Destroy(inward);
                // Posture is maxed before BeginStagger, which stops the running attack and starts
                // StaggerRoutine.
                Posture = PostureMax;
                BeginStagger();
                yield break;
            }

            // Otherwise the disc lingers 0.9 s before a 2 s punished recovery.
            yield return new WaitForSeconds(0.9f);
            tg.Destroy(); live.Remove(tg);
            fx.Remove(rim); if (rim != null) Destroy(rim);
            fx.Remove(inward); if (inward != null) Destroy(inward);
            yield return Recover(2f, punish: true);
        }

        // ---------------- spawning ----------------

        public static SpermCellBoss Spawn(GameObject prefab, Vector3 at, float yaw, int level, int maxHp, int defense)
        {
            // Shorthand for the Sperm variant with its default display name.
            return Spawn(prefab, at, yaw, level, maxHp, defense, "Sperm Cell", Variant.Sperm);
        }

        public static SpermCellBoss Spawn(GameObject prefab, Vector3 at, float yaw, int level, int maxHp, int defense, string displayName, Variant kind)
        {
            // The object is deactivated right after instantiation, so the components added below,
            // this one included, do not run Awake until their fields are set.
            var go = Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            go.name = kind == Variant.Dragon ? "PyroclastDragon"
                : kind == Variant.Pyroclast ? "PyroclastBoss" : "SpermCellBoss";
            BossFx.Prewarm();
            go.SetActive(false);

            // A trigger capsule sized for each variant, so it gives the boss a volume without
            // blocking movement.
            var capsule = go.AddComponent<CapsuleCollider>();
            if (kind == Variant.Dragon)
            {
                capsule.center = new Vector3(0f, 3.4f, 0f);
                capsule.radius = 2.1f;
                capsule.height = 6.2f;
            }
            else
            {
                capsule.center = new Vector3(0f, 1.7f, 0f);
                capsule.radius = 0.9f;
                capsule.height = 3.4f;
            }
            capsule.isTrigger = true;

            var nav = go.AddComponent<NavMeshAgent>();
            nav.radius = kind == Variant.Dragon ? 1.7f : 1f;
            nav.height = 3.4f;
            nav.speed = 2.8f;
            nav.acceleration = 14f;
            // Agent turning is off; Face rotates the boss at per-attack turn rates instead.
            nav.angularSpeed = 0f;
            nav.stoppingDistance = 0.2f;
            // No local avoidance, so the boss does not sidestep other agents while closing in.
            nav.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;

            var combatant = go.AddComponent<Combatant>();
            SetField(combatant, "displayName", displayName);
            SetField(combatant, "faction", Faction.Wild);
            SetField(combatant, "element", default(Element));
            // Stats are stored divided by this level's multiplier before ApplyLevel runs; for
            // example, maxHp 3000 at a multiplier of 1.5 is stored as 2000, and the Max keeps it
            // at least 1.
            float mult = LevelRules.StatMultiplier(level);
            SetField(combatant, "maxHp", Mathf.Max(1, Mathf.RoundToInt(maxHp / mult)));
            SetField(combatant, "attack", 30);
            SetField(combatant, "defense", Mathf.Max(0, Mathf.RoundToInt(defense / mult)));

            var boss = go.AddComponent<SpermCellBoss>();
            // Kind must be set before SetActive(true), because Awake calls MapBones, which
            // branches on it.
            boss.Kind = kind;
            go.SetActive(true);
            // ApplyLevel runs before HealFull, so the fight starts at the levelled max HP.
            combatant.ApplyLevel(level);
            combatant.HealFull();
            // home and homeRot are the spawn pose that ResetFight returns to.
            boss.home = at;
            boss.homeRot = go.transform.rotation;
            return boss;
        }

        static void SetField(object o, string name, object value)
        {
            // Writes a non-public instance field by name through reflection; a name that matches
            // no field is skipped silently.
            var field = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null) field.SetValue(o, value);
        }

        void Awake()
        {
            // Relies on Spawn having added Combatant and NavMeshAgent before activation.
            Self = GetComponent<Combatant>();
            agent = GetComponent<NavMeshAgent>();

            // Renderers are collected once, inactive ones included, for SetHairGlow.
            MapBones();
            foreach (var r in GetComponentsInChildren<Renderer>(true)) body.Add(r);
            // Both handlers are unsubscribed in OnDestroy.
            Self.Died += OnDied;
            Self.Damaged += OnDamaged;
            block = new MaterialPropertyBlock();
        }

        void OnDestroy()
        {
            if (Self != null) { Self.Died -= OnDied; Self.Damaged -= OnDamaged; }
            ClearLive();
        }

        // ---------------- public fight control ----------------

        public void BeginFight()
        {
            // Only a dormant boss can start; calling this mid-fight does nothing.
            if (Current != State.Dormant) return;
            StartCoroutine(IntroRoutine());
        }

        public void ResetFight()
        {
            // Stops every routine on this object, including pulses and meteors, then clears
            // telegraphs, effects and orbs and restores HP, status, posture, phase and the
            // special-attack clocks.
            StopAllCoroutines();
            attackCo = staggerCo = null;
            ClearLive();
            // Orbs are not in fx, so they are destroyed separately.
            foreach (var o in orbs) if (o.t != null) Destroy(o.t.gameObject);
            orbs.Clear();
            Self.Invulnerable = false;
            Self.ClearStatus();
            Self.HealFull();
            Posture = 0f; Phase2 = false;
            doomReadyAt = coverReadyAt = 0f;
            Current = State.Dormant;
            pose.Clear(); smooth.Clear(); hipsDropGoal = 0f;
            SetHairGlow(0.6f);
            transform.rotation = homeRot;
            // Warp keeps the agent in step with the new position; without a navmesh the transform
            // is moved directly.
            if (agent != null && agent.isOnNavMesh) { agent.isStopped = true; agent.Warp(home); }
            else transform.position = home;
        }

        // ---------------- logic ----------------

        void Update()
        {
            // Nothing here runs once the boss is dead. Further down, posture drains at 8 per
            // second after 2.5 s without a sourced hit, except while staggered.
            if (Current == State.Dead) return;
            UpdateOrbs();

            // Phase 2: aura particles climbing off the body
            if (Phase2 && Current != State.Dormant)
            {
                // In phase 2, one aura particle spawns per 0.12 s.
                auraT -= Time.deltaTime;
                if (auraT <= 0f)
                {
                    auraT = 0.12f;
                    BossFx.Rise(transform.position + new Vector3(Random.value - 0.5f, 0.2f + Random.value * 2.6f, Random.value - 0.5f) * 1.2f,
                        Kind == Variant.Pyroclast ? new Color(1f, 0.5f, 0.15f, 0.9f) : new Color(0.6f, 0.4f, 1f, 0.85f), 1.4f, 0.9f, 0.18f);
                }
            }

            // Only Approach has per-frame logic here; the other states run inside their
            // coroutines.
            if (Current == State.Approach) UpdateApproach();

            // posture drains if not being actively smashed
            if (Posture > 0f && Current != State.Staggered && Time.time - lastHurtAt > 2.5f)
                Posture = Mathf.Max(0f, Posture - 8f * Time.deltaTime);
        }

        void LateUpdate()
        {
            // Posing runs in LateUpdate, after the frame's movement and animation, so the offsets
            // are written on top of them.
            ApplyPose();
            if (Kind == Variant.Dragon) DragonLate();
        }

        Combatant Target
        {
            get
            {
                // Null when there is no provider, it returns nothing, or the result cannot be
                // targeted.
                var t = TargetProvider != null ? TargetProvider() : null;
                return (t != null && t.IsTargetable) ? t : null;
            }
        }

        /// <summary>
        /// Walks toward the target while it is more than 4.2 flat units away and turns toward it at
        /// 220°/s. When think reaches zero it either starts the phase shift or picks an attack.
        /// </summary>
        void UpdateApproach()
        {
            var target = Target;
            if (target == null) { StopMoving(); return; }

            var toT = Flat(target.transform.position - transform.position);
            float dist = toT.magnitude;
            Face(toT, 220f);

            float eng = 4.2f;
            if (dist > eng && agent != null && agent.isOnNavMesh)
            {
                agent.isStopped = false;
                // Phase 2 walks faster (3.6 against 2.9), scaled by the boss's speed multiplier.
                agent.speed = (Phase2 ? 3.6f : 2.9f) * Self.SpeedMultiplier;
                agent.SetDestination(target.transform.position);
            }
            else StopMoving();

            // think counts down on every Approach frame, including while walking.
            think -= Time.deltaTime;
            if (think > 0f) return;

            // The phase shift happens once, on the first think at or below half HP, and takes the
            // place of an attack.
            if (!Phase2 && Self.Hp01 <= 0.5f) { attackCo = StartCoroutine(PhaseShiftRoutine()); return; }
            ChooseAttack(dist);
        }

        void StopMoving()
        {
            if (agent != null && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                // ResetPath drops the old destination, so a later isStopped = false does not
                // resume it.
                if (agent.hasPath) agent.ResetPath();
            }
        }

        void ChooseAttack(float dist)
        {
            // Doom runs on its own clock, started at the first think of the fight.
            if (doomReadyAt <= 0f) doomReadyAt = Time.time + 18f;
            // Doom first becomes due 18 s after the first attack choice. It also needs the target
            // within 9 units; otherwise the check repeats on later thinks.
            if (Time.time >= doomReadyAt && dist < 9f)
            {
                // Cooldowns: Pyroclast 23 s (17 s in phase 2); the others 32 s (24 s in phase 2).
                doomReadyAt = Time.time + (Kind == Variant.Pyroclast
                    ? (Phase2 ? 17f : 23f)
                    : (Phase2 ? 24f : 32f));
                // Both special attacks reset the repeat count.
                lastAttack = 5; repeats = 0;
                attackCo = StartCoroutine(DoomRoutine());
                return;
            }

            // The arena-wide blast has its own clock too.
            if (coverReadyAt <= 0f) coverReadyAt = Time.time + 9f;
            // The cataclysm first becomes due 9 s after the first think and needs the target
            // within 12 with no blast already running. Doom is checked first, so it wins when both
            // are due.
            if (Time.time >= coverReadyAt && dist < 12f && !CataclysmActive)
            {
                // Cooldowns: Pyroclast 20 s (15 s in phase 2); the others 26 s (20 s in phase 2).
                coverReadyAt = Time.time + (Kind == Variant.Pyroclast
                    ? (Phase2 ? 15f : 20f) : (Phase2 ? 20f : 26f));
                lastAttack = 7; repeats = 0;
                attackCo = StartCoroutine(CataclysmRoutine());
                return;
            }

            int pick;
            // Beyond 9.5 the pick is the charge. Between 6.5 and 9.5 it is the charge 35% of the
            // time; otherwise the boss keeps walking and thinks again in 0.25 s.
            if (dist > 9.5f) pick = 2;                                   // ranged: charge
            else if (dist > 6.5f) pick = Random.value < 0.35f ? 2 : -1;
            else
            {
                // Phase 1 rolls 0 or 1 (slam or sweep). Phase 2 rolls 0 to 4, and 2, 3 and 4 shift
                // to 3, 4 and 5: 3 is the wave slam, and 4 and 5 both fall to the orb burst in the
                // switch.
                int options = Phase2 ? 5 : 2;                            // melee set; grows in phase 2
                pick = Random.Range(0, options);
                if (pick >= 2) pick++;                                   // skip 2 (charge)
                // A third pick of the same attack in a row is swapped: slam becomes sweep and
                // anything else becomes slam. For example, lastAttack 1 with repeats 1 and another
                // 1 rolled gives 0.
                if (pick == lastAttack && repeats >= 1) pick = pick == 0 ? 1 : 0;
            }
            // Pyroclast replaces a non-charge pick with Eruption 25% of the time, or 35% in phase
            // 2.
            if (Kind == Variant.Pyroclast && pick >= 0 && pick != 2 && Random.value < (Phase2 ? 0.35f : 0.25f))
                pick = 6;                                              // ERUPTION
            if (Kind == Variant.Dragon && pick >= 0 && pick != 2)
            {
                // Dragon: breath on rolls under 0.28, then eruption up to 0.5 (0.58 in phase 2),
                // so eruption takes 22% or 30% of non-charge picks.
                float roll = Random.value;
                if (roll < 0.28f) pick = 8;                                          // BREATH
                else if (roll < (Phase2 ? 0.58f : 0.5f)) pick = 6;                   // ERUPTION
            }

            // -1 means no attack this think.
            if (pick < 0) { think = 0.25f; return; }

            // Counts consecutive picks of the same number; the swap above reads it.
            repeats = (pick == lastAttack) ? repeats + 1 : 0;
            lastAttack = pick;

            // lastAttack is set before the routine starts, and a routine's first state change runs
            // inside StartCoroutine, so OnState already sees the new attack number.
            switch (pick)
            {
                case 0: attackCo = StartCoroutine(SlamRoutine()); break;
                case 1: attackCo = StartCoroutine(SweepRoutine()); break;
                case 2: attackCo = StartCoroutine(ChargeRoutine()); break;
                case 3: attackCo = StartCoroutine(WaveSlamRoutine()); break;
                case 6: attackCo = StartCoroutine(EruptionRoutine()); break;
                case 8: attackCo = StartCoroutine(BreathRoutine()); break;
                default: attackCo = StartCoroutine(OrbRoutine()); break;
            }
        }

        void OnDamaged(Combatant source, int damage)
        {
            // A hit with no source is ignored entirely, posture included.
            if (Current == State.Dead || source == null) return;
            lastHurtAt = Time.time;

            // the dragon has real hurt animations
            if (Kind == Variant.Dragon && Current != State.Strike && Current != State.Staggered
                && Time.time - lastDragonHit > 1.6f)
            {
                // The dragon's hit reaction fires at most once per 1.6 s and not while striking or
                // staggered.
                lastDragonHit = Time.time;
                DragonTrigger("Hit");
            }

            // Hit sound and sparks play at most once per 0.12 s.
            if (Time.time - lastHitSfx > 0.12f)
            {
                lastHitSfx = Time.time;
                BossFx.Play("hit", 0.55f, 0.85f + Random.value * 0.3f);
                BossFx.Burst(transform.position + Vector3.up * 1.8f, new Color(1f, 0.85f, 0.5f, 1f), 4, 6f, 0.35f, 0.14f, 9f, 0.8f);
            }
            // No posture builds during the intro, the phase shift or while dormant.
            if (Current == State.Intro || Current == State.PhaseShift || Current == State.Dormant) return;

            // Posture grows with the share of max HP taken: 30 damage on 600 max HP gives 0.05 ×
            // 100 × 10 = 50.
            Posture += (float)damage / Self.MaxHp * PostureMax * PostureScale;
            // A strike cannot be interrupted; the meter stays full, and the stagger starts on the
            // next sourced hit in another state.
            if (Posture >= PostureMax && Current != State.Staggered && Current != State.Strike)
                BeginStagger();
        }

        void BeginStagger()
        {
            // Stops any running attack and its telegraphs, and restarts the stagger even if one is
            // already running.
            if (Current == State.Dead) return;
            if (attackCo != null) StopCoroutine(attackCo);
            if (staggerCo != null) StopCoroutine(staggerCo);
            ClearLive();
            attackCo = null;
            staggerCo = StartCoroutine(StaggerRoutine());
        }

        IEnumerator StaggerRoutine()
        {
            // A stagger lasts 4.5 s with a daze status applied; posture is held at max and zeroed
            // at the end.
            Current = State.Staggered;
            StopMoving();
            BossFx.Play("stagger", 1f, 1f);
            BossFx.Burst(transform.position + Vector3.up * 2.2f, new Color(1f, 0.95f, 0.6f, 1f), 22, 8f, 0.8f, 0.2f, 7f, 1f);
            BossFx.Shake(0.3f, 0.35f);
            Posture = PostureMax;
            Self.ApplyStatus(new StatusPreset(StatusKind.Daze, 1, 1.5f, 0.5f, 4.5f));
            poseSpeed = 10f;
            hipsDropGoal = 0.55f;

            // hunched, reeling back
            float t = 0f;
            // The legs fold and the spine sways a little while the hips drop toward 0.55.
            while (t < 4.5f)
            {
                t += Time.deltaTime;
                pose.Clear();
                Pose("Pivot_Spine", 38f, 0, Mathf.Sin(t * 4f) * 4f);
                Pose("Pivot_Head", 28f, 0, 0);
                Pose("Pivot_ArmUpper_L", 14f, 0, 14f);
                Pose("Pivot_ArmUpper_R", 14f, 0, -14f);
                Pose("Pivot_ArmLower_L", 25f, 0, 0);
                Pose("Pivot_ArmLower_R", 25f, 0, 0);
                Pose("Pivot_LegUpper_L", -62f, 0, 0);
                Pose("Pivot_LegUpper_R", -62f, 0, 0);
                Pose("Pivot_LegLower_L", 105f, 0, 0);
                Pose("Pivot_LegLower_R", 105f, 0, 0);
                yield return null;
            }
            hipsDropGoal = 0f; Posture = 0f;
            // Returns to Approach with a 0.6 s think.
            Current = State.Approach; think = 0.6f; staggerCo = null;
        }

        void OnDied(Combatant _)
        {
            // Every routine is stopped before the state changes, so no attack can change state
            // afterwards.
            StopAllCoroutines();
            ClearLive();
            // Flagged invulnerable before entering Dead.
            Self.Invulnerable = true;
            Current = State.Dead;
            StopMoving();
            StartCoroutine(DeathRoutine());
        }

        IEnumerator DeathRoutine()
        {
            BossFx.Play("death", 1f, 1f);
            // The dragon relies on its Animator's death clip; the 1.9 s wait lets it play before
            // the impact dust.
            if (Kind == Variant.Dragon)
            {
                DragonTrigger("Death");
                yield return new WaitForSeconds(1.9f);   // let the dragon's own collapse play first
                BossFx.Impact(transform.position, 6f, new Color(0.7f, 0.6f, 0.5f, 0.8f), 0.8f);
                BossFx.Burst(transform.position + Vector3.up * 2f, new Color(1f, 0.6f, 0.2f, 1f), 50, 7f, 1.8f, 0.3f, -1.5f, 1.5f);
                SetHairGlow(0f);
                yield break;
            }
            // The humanoid kneels for 1 s, then the whole root tips 90° forward over 1.4 s.
            pose.Clear();
            poseSpeed = 6f;
            Pose("Pivot_ArmUpper_L", -40f, 0, 35f);
            Pose("Pivot_ArmUpper_R", -40f, 0, -35f);
            Pose("Pivot_Head", -25f, 0, 0);
            hipsDropGoal = 0.7f;
            Pose("Pivot_LegUpper_L", -70f, 0, 0);
            Pose("Pivot_LegUpper_R", -70f, 0, 0);
            Pose("Pivot_LegLower_L", 110f, 0, 0);
            Pose("Pivot_LegLower_R", 110f, 0, 0);
            yield return new WaitForSeconds(1f);
            var from = transform.rotation;
            var to = from * Quaternion.Euler(-90f, 0, 0);
            for (float t = 0f; t < 1.4f; t += Time.deltaTime)
            {
                // The slerp factor is (t / 1.4)², so the fall speeds up: at half time it is 0.25.
                transform.rotation = Quaternion.Slerp(from, to, t / 1.4f * (t / 1.4f));
                yield return null;
            }
            BossFx.Impact(transform.position, 5f, new Color(0.7f, 0.6f, 0.5f, 0.8f), 0.6f);
            BossFx.Burst(transform.position + Vector3.up * 1.2f, new Color(0.7f, 0.5f, 1f, 1f), 40, 6f, 1.6f, 0.25f, -1.5f, 1.5f);
            SetHairGlow(0f);
        }

        IEnumerator IntroRoutine()
        {
            // Invulnerable for the whole 2.6 s intro; the pose reaches full spread by 0.8 s and
            // holds there.
            Current = State.Intro;
            Self.Invulnerable = true;
            BossFx.Play("roar", 1f, 1f);
            BossFx.Shake(0.25f, 1.2f);
            poseSpeed = 5f;
            // arms spread wide as its hair flares
            for (float t = 0f; t < 2.6f; t += Time.deltaTime)
            {
                pose.Clear();
                float k = Mathf.Clamp01(t / 0.8f);
                Pose("Pivot_ArmUpper_L", 0, 0, 75 * k);
                Pose("Pivot_ArmUpper_R", 0, 0, -75 * k);
                Pose("Pivot_ArmLower_L", -20f * k, 0, 0);
                Pose("Pivot_ArmLower_R", -20f * k, 0, 0);
                Pose("Pivot_Head", -28f * k, 0, 0);
                Pose("Pivot_Spine", -12f * k, 0, 0);
                SetHairGlow(Mathf.Lerp(0.6f, 2.2f, k));
                yield return null;
            }
            SetHairGlow(0.8f);

            pose.Clear();
            Self.Invulnerable = false;
            Current = State.Approach;
            // The first attack choice comes 0.8 s after the intro.
            think = 0.8f;
        }

        IEnumerator PhaseShiftRoutine()
        {
            // Started from UpdateApproach in place of an attack and stored in attackCo; OnDamaged
            // adds no posture in this state.
            Current = State.PhaseShift;
            StopMoving();
            Self.Invulnerable = true;
            poseSpeed = 6f;
            BossFx.Play("phase", 1f, 1f);
            BossFx.Play("roar", 1f, 1f);
            BossFx.Shake(0.3f, 2f);
            // an expanding violet ring that damages the player when it crosses them
            var ring = Telegraph.Flat("PhaseRing", Telegraph.RingMesh(0.6f, 1f, 48), new Color(0.8f, 0.55f, 1f, 0.5f), transform.position + Vector3.up * 0.08f);
            fx.Add(ring);
            var hit = new HashSet<Combatant>();
            for (float t = 0f; t < 2.4f; t += Time.deltaTime)
            {
                pose.Clear();
                float k = Mathf.Clamp01(t / 0.7f);
                Pose("Pivot_ArmUpper_L", -20f * k, 0, 85f * k);
                Pose("Pivot_ArmUpper_R", -20f * k, 0, -85f * k);
                Pose("Pivot_Head", -35f * k, 0, 0);
                Pose("Pivot_Spine", -15f * k, 0, 0);
                SetHairGlow(Mathf.Lerp(0.8f, 3.2f, k));
                float diam = 2f + t * 6f;
                ring.transform.localScale = new Vector3(diam, 1f, diam);
                Telegraph.SetColor(ring.GetComponent<Renderer>(), new Color(0.8f, 0.55f, 1f, Mathf.Clamp01(0.7f - t * 0.25f)));
                // The damage radius grows from 5 to 8 between t = 1 and t = 1.15, and the hit set
                // limits each unit to one hit of 0.1 max HP.
                if (t > 1f && t < 1.15f)
                    DamageNear(transform.position, 5f + (t - 1f) * 20f, 0.1f, hit);
                yield return null;
            }
            fx.Remove(ring); if (ring != null) Destroy(ring);
            SetHairGlow(1.6f);
            // Phase 2 begins here, with posture reset.
            Phase2 = true; Posture = 0f;
            Self.Invulnerable = false;
            pose.Clear();
            Current = State.Approach; think = 0.5f;
        }

        // ---------------- attacks ----------------

        // Phase 2 shortens every windup.
        float Wind(float normal) => Phase2 ? normal * 0.82f : normal;

        // Overhead slam: both arms raise and crash in front of the boss.
        IEnumerator SlamRoutine()
        {
            Current = State.Windup;
            StopMoving();
            // Wind cuts the windup by 18% in phase 2, so 1.25 s becomes 1.025 s.
            float wind = Wind(1.25f);
            BossFx.Play("windup", 0.7f, 1f);
            // The aim point is recomputed each frame for the first 60% of the windup, then stays
            // fixed.
            var center = SlamCenter(Target);
            var tg = Telegraph.Disc(center, 4.4f);
            live.Add(tg);

            for (float t = 0f; t < wind; t += Time.deltaTime)
            {
                float k = t / wind;
                var target = Target;
                if (target != null && k < 0.6f)
                {
                    center = SlamCenter(target);
                    tg.SetPosition(center);
                    Face(Flat(target.transform.position - transform.position), 260f);
                }
                poseSpeed = 9f;
                pose.Clear();
                // SmoothStep lifts the arms slowly at first, up to -165° overhead.
                Pose("Pivot_ArmUpper_L", -165f * Mathf.SmoothStep(0f, 1f, k), 0, 14f);
                Pose("Pivot_ArmUpper_R", -165f * Mathf.SmoothStep(0f, 1f, k), 0, -14f);
                Pose("Pivot_Spine", -14f * k, 0, 0);
                hipsDropGoal = 0.12f * k;
                tg.SetFill(k);
                yield return null;
            }

            // The strike deals 0.38 of max HP, before DamageScale, in a 4.4 disc at the last aimed
            // centre.
            Current = State.Strike;
            tg.Flash();
            poseSpeed = 34f;
            pose.Clear();
            Pose("Pivot_ArmUpper_L", -22f, 0, 0); Pose("Pivot_ArmUpper_R", -22f, 0, 0);
            Pose("Pivot_Spine", 30f, 0, 0); Pose("Pivot_Head", 12f, 0, 0);
            hipsDropGoal = 0.3f;
            DamageCircle(center, 4.4f, 0.38f);
            // impact flash + dust
            Pulse(center, 5.2f, new Color(1f, 0.8f, 0.5f, 0.7f));
            BossFx.Impact(center, 4.4f, new Color(0.75f, 0.65f, 0.5f, 0.8f), 0.35f);
            yield return new WaitForSeconds(0.55f);
            tg.Destroy(); live.Remove(tg);
            // A short recovery without the punished pose.
            yield return Recover(0.45f);
        }

        // Centre the slam between the boss and the target, a clamped distance out.
        Vector3 SlamCenter(Combatant target)
        {
            // Aims along the flat direction to the target, or straight ahead if there is none.
            var dir = target != null ? Flat(target.transform.position - transform.position) : transform.forward;
            // The lead is the flat distance clamped to 2.5–4.6: a target 10 away gives 4.6 and one
            // 1 away gives 2.5, so the disc still covers a close target.
            float lead = target != null ? Mathf.Clamp(Vector3.Distance(Flat3(target.transform.position), Flat3(transform.position)), 2.5f, 4.6f) : 3.2f;
            return transform.position + dir.normalized * lead;
        }

        // Horizontal sweep: wind up, wide horizontal cone.
        IEnumerator SweepRoutine()
        {
            // The cone follows the boss's facing every frame, and the boss turns toward the target
            // only in the first 55% of the windup.
            Current = State.Windup;
            StopMoving();
            float wind = Wind(1f);
            BossFx.Play("windup", 0.7f, 1.1f);
            var tg = Telegraph.Cone(transform.position, transform.forward, 6.6f, 150f);
            live.Add(tg);

            for (float t = 0f; t < wind; t += Time.deltaTime)
            {
                float k = t / wind;
                var target = Target;
                if (target != null && k < 0.55f) Face(Flat(target.transform.position - transform.position), 300f);
                tg.SetPosition(transform.position);
                tg.SetRotation(Quaternion.LookRotation(Flat(transform.forward), Vector3.up));
                poseSpeed = 9f;
                pose.Clear();
                Pose("Pivot_ArmUpper_L", 0, 0, 88f);
                Pose("Pivot_ArmUpper_R", 0, 0, -88f);
                Pose("Pivot_ArmLower_L", 0, 0, 20f);
                Pose("Pivot_ArmLower_R", 0, 0, -20f);
                // Twists the spine back to -75° on a SmoothStep curve; the strike swings it to
                // +80°.
                Pose("Pivot_Spine", 0, -75f * Mathf.SmoothStep(0f, 1f, k), 0);
                Pose("Pivot_Chest", 0, -20f * k, 0);
                tg.SetFill(k);
                yield return null;
            }

            Current = State.Strike;
            tg.Flash();
            poseSpeed = 38f;
            pose.Clear();
            // The strike's DamageCone uses the same 6.6 radius and 150° span as the telegraph.
            Pose("Pivot_ArmUpper_L", 0, 0, 88f); Pose("Pivot_ArmUpper_R", 0, 0, -88f);
            Pose("Pivot_Spine", 0, 80f, 0); Pose("Pivot_Chest", 0, 20f, 0);
            // matches the drawn 150 deg cone
            DamageCone(transform.position, transform.forward, 6.6f, 150f, 0.27f);
            Pulse(transform.position, 6.6f, new Color(1f, 0.85f, 0.6f, 0.5f));
            BossFx.Play("whoosh", 1f, 1f);
            BossFx.Burst(transform.position + transform.forward * 3.5f + Vector3.up, new Color(1f, 0.9f, 0.7f, 0.9f), 14, 9f, 0.5f, 0.2f, 3f, 0.3f);
            BossFx.Shake(0.2f, 0.25f);
            yield return new WaitForSeconds(0.5f);
            tg.Destroy(); live.Remove(tg);
            yield return Recover(0.5f);
        }

        // Charge: lock a line, rush it, smash at the end. Dodgeable by sidestepping.
        IEnumerator ChargeRoutine()
        {
            // The line follows the target for the first 70% of the windup, then locks.
            Current = State.Windup;
            StopMoving();
            float wind = Wind(1.15f);
            BossFx.Play("windup", 0.8f, 0.9f);
            var target = Target;
            // Without a target the direction is straight ahead.
            Vector3 dir = target != null ? Flat(target.transform.position - transform.position).normalized : transform.forward;
            var tg = Telegraph.Rect(transform.position, dir, 3.4f, 13f);
            live.Add(tg);

            for (float t = 0f; t < wind; t += Time.deltaTime)
            {
                float k = t / wind;
                target = Target;
                if (target != null && k < 0.7f)
                {
                    dir = Flat(target.transform.position - transform.position).normalized;
                    Face(dir, 280f);
                }
                tg.SetPosition(transform.position);
                tg.SetRotation(Quaternion.LookRotation(dir, Vector3.up));
                tg.SetFill(k);
                poseSpeed = 9f;
                pose.Clear();
                Pose("Pivot_Spine", 20f * k, 0, 0);
                Pose("Pivot_Head", 10f * k, 0, 0);
                Pose("Pivot_ArmUpper_L", 55f * k, 0, 12f);
                Pose("Pivot_ArmUpper_R", 55f * k, 0, -12f);
                Pose("Pivot_LegUpper_L", -35f * k, 0, 0);
                Pose("Pivot_LegUpper_R", 15f * k, 0, 0);
                Pose("Pivot_LegLower_L", 50f * k, 0, 0);
                hipsDropGoal = 0.2f * k;
                yield return null;
            }

            Current = State.Strike;
            tg.Flash();
            var hit = new HashSet<Combatant>();
            // Runs for 0.8 s at 13.5 units/s (16 in phase 2), about 10.8 or 12.8 units, inside the
            // 13-long telegraph.
            float speed = Phase2 ? 16f : 13.5f;
            BossFx.Play("charge", 1f, 1f);

            float run = 0f;
            while (run < 0.8f)
            {
                run += Time.deltaTime;
                var step = dir * (speed * Time.deltaTime);
                bool blocked = false;
                if (agent != null && agent.isOnNavMesh)
                {
                    var before = transform.position;
                    agent.Move(step);
                    // blocked when the agent moved less than half the requested step (a squared
                    // ratio of 0.25), for example against a carved column; the run then ends
                    // early.
                    blocked = (transform.position - before).sqrMagnitude < step.sqrMagnitude * 0.25f;
                }
                else transform.position += step;

                walkPhase += Time.deltaTime * 22f;
                BossFx.Burst(transform.position + Vector3.up * 0.15f, new Color(0.7f, 0.6f, 0.45f, 0.8f), 1, 2.5f, 0.5f, 0.45f, 1f, 0.3f);
                poseSpeed = 20f;
                pose.Clear();
                Pose("Pivot_Spine", 32f, 0, 0);
                Pose("Pivot_Head", 14f, 0, 0);
                Pose("Pivot_ArmUpper_L", 62f, 0, 14f);
                Pose("Pivot_ArmUpper_R", 62f, 0, -14f);
                Pose("Pivot_LegUpper_L", Mathf.Sin(walkPhase) * 45f, 0, 0);
                Pose("Pivot_LegUpper_R", -Mathf.Sin(walkPhase) * 45f, 0, 0);
                Pose("Pivot_LegLower_L", Mathf.Max(0f, -Mathf.Sin(walkPhase)) * 70f, 0, 0);
                Pose("Pivot_LegLower_R", Mathf.Max(0f, Mathf.Sin(walkPhase)) * 70f, 0, 0);

                // Hits a radius of 2 just ahead of the boss; the set limits each unit to one 0.34
                // hit per charge.
                DamageNear(transform.position + dir * 0.8f, 2f, 0.34f, hit);
                // Damage is checked before the break, so the last step still hits.
                if (blocked) break;
                yield return null;
            }

            tg.Destroy(); live.Remove(tg);
            Pulse(transform.position, 3.5f, new Color(1f, 0.8f, 0.5f, 0.5f));
            BossFx.Impact(transform.position, 3f, new Color(0.75f, 0.65f, 0.5f, 0.8f), 0.3f);
            // The charge ends in a long punished recovery.
            yield return Recover(1.5f, punish: true);
        }

        // Overhead crash around the boss, followed by an expanding shockwave ring.
        IEnumerator WaveSlamRoutine()
        {
            // The centre is fixed where the boss stands when the windup starts.
            Current = State.Windup;
            StopMoving();
            float wind = Wind(1.3f);
            BossFx.Play("windup", 0.8f, 0.8f);
            var center = transform.position;
            var tg = Telegraph.Disc(center, 3.8f);
            live.Add(tg);

            for (float t = 0f; t < wind; t += Time.deltaTime)
            {
                float k = t / wind;
                poseSpeed = 9f;
                pose.Clear();
                Pose("Pivot_ArmUpper_L", -172f * Mathf.SmoothStep(0f, 1f, k), 0, 8f);
                Pose("Pivot_ArmUpper_R", -172f * Mathf.SmoothStep(0f, 1f, k), 0, -8f);
                Pose("Pivot_Spine", -18f * k, 0, 0);
                hipsDropGoal = 0.1f * k;
                tg.SetFill(k);
                yield return null;
            }

            Current = State.Strike;
            tg.Flash();
            poseSpeed = 36f;
            pose.Clear();
            Pose("Pivot_ArmUpper_L", -15f, 0, 0); Pose("Pivot_ArmUpper_R", -15f, 0, 0);
            Pose("Pivot_Spine", 34f, 0, 0);
            hipsDropGoal = 0.35f;
            // A centre blast of 0.3 of max HP, followed by a separate shockwave.
            DamageCircle(center, 3.8f, 0.3f);
            BossFx.Impact(center, 3.8f, new Color(0.8f, 0.5f, 0.4f, 0.85f), 0.55f);
            BossFx.Play("shock", 1f, 1f);
            // expanding shockwave ring
            var ring = Telegraph.Flat("Shockwave", Telegraph.RingMesh(0.88f, 1f, 48), new Color(1f, 0.55f, 0.35f, 0.75f), center + Vector3.up * 0.1f);
            fx.Add(ring);
            var hit = new HashSet<Combatant>();
            float r = 3.8f;
            // The radius grows by 9.5 per second from 3.8 to 12.5, taking about 0.92 s.
            while (r < 12.5f)
            {
                r += 9.5f * Time.deltaTime;
                ring.transform.position = center + Vector3.up * 0.1f;
                ring.transform.localScale = new Vector3(r, 1f, r);
                // Alpha is 1.2 − r / 12.5, clamped: about 0.9 at the start and 0.2 at the edge.
                Telegraph.SetColor(ring.GetComponent<Renderer>(), new Color(1f, 0.55f, 0.35f, Mathf.Clamp01(1.2f - r / 12.5f)));
                // Hits units within 0.75 of the moving edge, once each. The centre blast uses no
                // set, so a unit hit there can also be hit by the ring.
                DamageRing(center, r, 0.75f, 0.24f, hit);
                yield return null;
            }
            fx.Remove(ring); if (ring != null) Destroy(ring);
            tg.Destroy(); live.Remove(tg);
            yield return Recover(0.7f);
        }

        // Orb burst: a ring of glowing projectiles fired outward from the boss.
        IEnumerator OrbRoutine()
        {
            // The boss turns toward the target through the whole windup.
            Current = State.Windup;
            StopMoving();
            float wind = Wind(1f);
            BossFx.Play("windup", 0.6f, 1.3f);
            var tg = Telegraph.Disc(transform.position, 3f);
            live.Add(tg);

            for (float t = 0f; t < wind; t += Time.deltaTime)
            {
                float k = t / wind;
                var target = Target;
                if (target != null) Face(Flat(target.transform.position - transform.position), 200f);
                tg.SetPosition(transform.position);
                tg.SetFill(k);
                poseSpeed = 9f;
                pose.Clear();
                Pose("Pivot_ArmUpper_L", -60f * k, 0, 55f * k);
                Pose("Pivot_ArmUpper_R", -60f * k, 0, -55f * k);
                Pose("Pivot_Head", -20f * k, 0, 0);
                SetHairGlow(Mathf.Lerp(1.6f, 3.5f, k));
                yield return null;
            }

            Current = State.Strike;
            // The telegraph is removed at release rather than flashed.
            tg.Destroy(); live.Remove(tg);
            poseSpeed = 30f;
            pose.Clear();
            Pose("Pivot_ArmUpper_L", -95f, 0, 20f);
            Pose("Pivot_ArmUpper_R", -95f, 0, -20f);
            Pose("Pivot_Spine", 12f, 0, 0);

            int count = 12;
            BossFx.Play("orb", 1f, 1f);
            BossFx.Burst(transform.position + Vector3.up * 1.5f, new Color(0.6f, 0.9f, 1f, 0.9f), 16, 7f, 0.6f, 0.2f, 0f, 0.1f);
            BossFx.Shake(0.15f, 0.2f);
            // A random offset rotates the ring each time; 12 orbs sit 30° apart.
            float offset = Random.value * 360f;
            for (int i = 0; i < count; i++)
            {
                float a = offset + i * 360f / count;
                SpawnOrb(Quaternion.Euler(0, a, 0) * Vector3.forward);
            }
            SetHairGlow(1.6f);
            yield return new WaitForSeconds(0.5f);
            yield return Recover(0.6f);
        }

        // Breath (the dragon's): a long sweep of fire across the boss's front.
        IEnumerator BreathRoutine()
        {
            // The cone follows the boss's facing, which tracks the target for the first 70% of the
            // windup.
            Current = State.Windup;
            StopMoving();
            float wind = Wind(1.5f);
            BossFx.Play("windup", 0.9f, 0.6f);
            BossFx.Play("roar", 0.8f, 0.9f);
            var dir = Flat(transform.forward).normalized;
            var tg = Telegraph.Cone(transform.position, dir, 15f, 100f);
            live.Add(tg);
            // t advances after the yield, so the first frame shows k = 0.
            for (float t = 0f; t < wind;)
            {
                float k = t / wind;
                var breatheAt = Target;
                if (breatheAt != null && k < 0.7f)
                    Face(Flat(breatheAt.transform.position - transform.position), 200f);
                dir = Flat(transform.forward).normalized;
                tg.SetPosition(transform.position);
                tg.SetRotation(Quaternion.LookRotation(dir, Vector3.up));
                tg.SetFill(k);
                if (Random.value < 0.4f)
                    BossFx.Rise(transform.position + dir * 3.2f + Vector3.up * 3f,
                        new Color(1f, 0.55f, 0.1f, 0.9f), 1.2f, 0.5f, 0.3f);
                yield return null;
                t += Time.deltaTime;
            }

            Current = State.Strike;
            tg.Flash();
            BossFx.Play("whoosh", 1f, 0.7f);
            BossFx.Shake(0.2f, 1.4f);
            // baseDir is the facing at the end of the windup, and the stream sweeps ±42° around
            // it.
            var baseDir = dir;
            var mouth = transform.position + Vector3.up * 3f;
            var hit = new HashSet<Combatant>();
            for (float t = 0f; t < 1.4f;)
            {
                float k = t / 1.4f;
                // the stream sweeps from one side of the cone to the other
                var beamDir = Quaternion.AngleAxis(Mathf.Lerp(-42f, 42f, k), Vector3.up) * baseDir;
                // Four flame particles per frame along the beam, at random reach from 2.5 to 14.5,
                // lower and redder the farther out they are.
                for (int s = 0; s < 4; s++)
                {
                    float reach = 2.5f + Random.value * 12f;
                    BossFx.Burst(mouth + beamDir * reach + Vector3.down * Mathf.Lerp(0.2f, 2.5f, reach / 15f)
                            + new Vector3(Random.value - 0.5f, Random.value - 0.5f, Random.value - 0.5f) * 0.8f,
                        Color.Lerp(new Color(1f, 0.85f, 0.3f, 1f), new Color(1f, 0.3f, 0.05f, 0.9f), reach / 15f),
                        1, 3f, 0.5f, 0.45f, -1f, 0.2f);
                }
                if (Random.value < 0.35f)
                    BossFx.Burst(transform.position + beamDir * Random.Range(4f, 15f) + Vector3.up * 0.2f,
                        new Color(0.25f, 0.1f, 0.05f, 0.8f), 1, 2f, 0.7f, 0.6f, 0f, 0.5f);
                var origin = transform.position;
                // each victim is hit once per breath
                ForEachVictim(c =>
                {
                    var to = Flat(c.transform.position - origin);
                    // Within 15 units, a unit is hit if it is within 13° of the current beam or
                    // closer than 1.5; the set limits each unit to one 0.3 hit per breath.
                    if (to.magnitude > 15f) return false;
                    return to.magnitude < 1.5f || Vector3.Angle(beamDir, to) <= 13f;
                }, 0.3f, hit);
                yield return null;
                t += Time.deltaTime;
            }
            tg.Destroy(); live.Remove(tg);
            // Punished recovery of 1.1 s.
            yield return Recover(1.1f, punish: true);
        }

        // Meteor: a glowing body falls onto an eruption spot while its telegraph fills.
        IEnumerator MeteorFall(Vector3 spot, float seconds)
        {
            // Used only by the dragon's eruption; the fall time equals its mark's fill time, so
            // the meteor lands as the blast goes off.
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.name = "BossMeteor";
            if (glowMaterial == null)
            {
                glowMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                glowMaterial.SetColor("_BaseColor", new Color(0.6f, 0.9f, 1f));
            }
            // Each meteor gets its own material, destroyed after the fall.
            var m = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            m.SetColor("_BaseColor", new Color(1f, 0.55f, 0.12f));
            var r = go.GetComponent<Renderer>(); r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            fx.Add(go);
            // Starts 34 units up, offset 7 and 5 sideways from the spot.
            var from = spot + new Vector3(7f, 34f, 5f);
            go.transform.localScale = Vector3.one * 2f;
            // Stops early if the meteor was destroyed elsewhere, for example by ClearLive.
            for (float t = 0f; t < seconds && go != null; t += Time.deltaTime)
            {
                float k = Mathf.Clamp01(t / seconds);
                // k² eases in, so the meteor speeds up toward the ground and ends 0.8 above the
                // spot.
                go.transform.position = Vector3.Lerp(from, spot + Vector3.up * 0.8f, k * k);
                if (Random.value < 0.7f)
                    BossFx.Burst(go.transform.position, new Color(1f, 0.5f, 0.1f, 0.9f),
                        1, 2f, 0.5f, 0.45f, 0f, 0.2f);
                yield return null;
            }
            fx.Remove(go);
            if (go != null) Destroy(go);
            Destroy(m);
        }

        // Eruption: a staggered chain of ground blasts around the target, each
        // telegraphed before it goes off.
        IEnumerator EruptionRoutine()
        {
            Current = State.Windup;
            StopMoving();
            float wind = Wind(1.35f);
            BossFx.Play("windup", 0.8f, 0.6f);
            BossFx.Play("roar", 0.6f, 0.8f);
            var target = Target;
            // The first blast lands on the target's position, or 5 units ahead if there is no
            // target.
            var center = target != null ? target.transform.position : transform.position + transform.forward * 5f;
            center.y = home.y;   // the arena's surface, not the target's step

            // Five blasts: the first on the centre, the rest at random distances of 3.5 to 8 from
            // it.
            const int Blasts = 5;
            var spots = new Vector3[Blasts];
            var marks = new Telegraph[Blasts];
            var done = new bool[Blasts];
            spots[0] = center;
            for (int i = 1; i < Blasts; i++)
            {
                // ring around the first spot for the rest
                Vector3 p;
                int retries = 0;
                do
                {
                    float a = Random.value * Mathf.PI * 2f;
                    p = center + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * Random.Range(3.5f, 8f);
                    retries++;
                    // Up to 8 tries to keep a spot within ArenaRadius − 1 of home; after the
                    // eighth, the last candidate is used.
                    if (retries >= 8) break;
                } while (Flat(p - home).magnitude > ArenaRadius - 1f);
                spots[i] = p;
            }
            float stagger = 0.22f;
            // Runs until the last mark, started 4 × 0.22 s late, has filled, plus 0.1 s; a 1.35 s
            // windup gives 2.33 s in all.
            float runTotal = wind + stagger * (Blasts - 1) + 0.1f;
            float elapsed = 0f;
            for (; elapsed < runTotal; elapsed += Time.deltaTime)
            {
                // k passes 1 after the windup; the poses clamp it, and Mathf.Lerp clamps the glow.
                float k = elapsed / wind;
                poseSpeed = 8f; pose.Clear();
                Pose("Pivot_ArmUpper_L", -120f * Mathf.Clamp01(k), 0, 25f);
                Pose("Pivot_ArmUpper_R", -120f * Mathf.Clamp01(k), 0, -25f);
                Pose("Pivot_Spine", -10f * Mathf.Clamp01(k), 0, 0);
                hipsDropGoal = 0.08f * Mathf.Clamp01(k);
                SetHairGlow(Mathf.Lerp(1.6f, 3.2f, k));
                for (int i = 0; i < Blasts; i++)
                {
                    // Each mark appears 0.22 s after the previous one and fills over a full windup
                    // of its own.
                    float ti = elapsed - i * stagger;
                    if (ti < 0f) continue;
                    if (marks[i] == null)
                    {
                        marks[i] = Telegraph.Disc(spots[i], 4.2f);
                        live.Add(marks[i]);
                        // Dragon meteors start per mark as it appears.
                        if (Kind == Variant.Dragon) StartCoroutine(MeteorFall(spots[i], wind));
                    }
                    float fill = ti / wind;
                    marks[i].SetFill(fill);
                    // done limits each spot to one blast of 0.26 max HP in a 4.2 radius.
                    if (fill >= 1f && !done[i])
                    {
                        done[i] = true;
                        marks[i].Flash();
                        DamageCircle(spots[i], 4.2f, 0.26f);
                        BossFx.Burst(spots[i] + Vector3.up * 0.2f, new Color(1f, 0.55f, 0.12f, 1f), 12, 9f, 0.8f, 0.3f, 9f, 1.6f);
                        BossFx.Burst(spots[i] + Vector3.up * 0.2f, new Color(0.25f, 0.12f, 0.1f, 0.9f), 5, 4f, 0.9f, 0.5f, 2f, 1f);
                        BossFx.Play("shock", 0.55f, 1.4f);
                        BossFx.Shake(0.18f, 0.2f);
                    }
                }
                yield return null;
            }
            poseSpeed = 30f; pose.Clear();
            Pose("Pivot_ArmUpper_L", -20f, 0, 0); Pose("Pivot_ArmUpper_R", -20f, 0, 0);
            Pose("Pivot_Spine", 24f, 0, 0);
            yield return new WaitForSeconds(0.3f);

            // Marks are kept until the end, then removed together.
            for (int i = 0; i < Blasts; i++)
            {
                if (marks[i] != null) { marks[i].Destroy(); live.Remove(marks[i]); }
            }
            SetHairGlow(1.6f);
            // Punished recovery of 0.9 s.
            yield return Recover(0.9f, punish: true);
        }

        IEnumerator Recover(float seconds, bool punish = false)
        {
            // The shared ending of the attacks: it holds for the given seconds, hunched if punish
            // is set, then returns to Approach with a short think.
            Current = State.Recover;
            poseSpeed = 7f;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                pose.Clear();
                if (punish)
                {
                    Pose("Pivot_Spine", 30f, 0, 0);
                    Pose("Pivot_Head", 20f, 0, 0);
                    Pose("Pivot_ArmUpper_L", 8f, 0, 10f);
                    Pose("Pivot_ArmUpper_R", 8f, 0, -10f);
                    hipsDropGoal = 0.25f;
                }
                yield return null;
            }
            hipsDropGoal = 0f;
            pose.Clear();
            Current = State.Approach;
            // 0.665 s, or 0.385 s in phase 2, after PaceScale.
            think = (Phase2 ? 0.55f : 0.95f) * PaceScale;
            // Clears the handle once the attack has finished.
            attackCo = null;
        }

        void SpawnOrb(Vector3 dir)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.name = "BossOrb";
            // Starts 1.4 out along dir, at a height of 1.3.
            go.transform.position = transform.position + Vector3.up * 1.3f + dir * 1.4f;
            go.transform.localScale = Vector3.one * 0.75f;
            var r = go.GetComponent<Renderer>();
            // One glow material is created on first use and shared by all orbs.
            if (glowMaterial == null)
            {
                glowMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                glowMaterial.SetColor("_BaseColor", new Color(0.6f, 0.9f, 1.0f));
            }
            r.sharedMaterial = glowMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // Each orb lives 2.8 s and so travels 21 units at 7.5 per second.
            orbs.Add(new Orb { t = go.transform, dir = dir, life = 2.8f });
        }

        void UpdateOrbs()
        {
            // Iterates backwards so RemoveAt leaves the indices still to visit valid.
            for (int i = orbs.Count - 1; i >= 0; i--)
            {
                var o = orbs[i];
                // Orbs destroyed elsewhere are dropped from the list.
                if (o.t == null) { orbs.RemoveAt(i); continue; }
                o.life -= Time.deltaTime;
                o.t.position += o.dir * (7.5f * Time.deltaTime);

                bool done = false;
                for (int k = 0; k < Combatant.All.Count && !done; k++)
                {
                    var c = Combatant.All[k];
                    if (c == null || c.Faction != Faction.Player || !c.IsTargetable || c.Invulnerable) continue;
                    // Hits when within 1 unit of a point 0.7 above the unit's feet. A hit ends the
                    // orb, so each orb damages at most one unit, for 0.2 max HP.
                    if ((c.transform.position + Vector3.up * 0.7f - o.t.position).sqrMagnitude <= 1f)
                    {
                        HurtPlayerSide(c, 0.2f);
                        done = true;
                    }
                }
                if (done || o.life <= 0f)
                {
                    Destroy(o.t.gameObject);
                    orbs.RemoveAt(i);
                }
            }
        }

        // ---------------- damage + posing helpers ----------------

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        static Vector3 Flat3(Vector3 v) { v.y = 0f; return v; }

        // Every boss hit on the player side goes through here. Tamers take half and
        // are never killed by the boss.
        void HurtPlayerSide(Combatant c, float fraction)
        {
            // Tamers take half the fraction.
            bool isTamer = c.GetComponent<TamerCombat>() != null;
            float frac = (isTamer ? fraction * 0.5f : fraction) * DamageScale;
            // Rounded to whole HP with a floor of 1. Example: 0.38 on a 200 HP non-tamer with
            // multiplier 1 gives 200 × 0.57 = 114.
            int dmg = Mathf.Max(1, Mathf.RoundToInt(c.MaxHp * frac * c.DamageTakenMultiplier));

            // A tamer keeps at least 1 HP; at 1 HP the cap is 0 and no damage is applied.
            if (isTamer) dmg = Mathf.Min(dmg, Mathf.Max(0, c.Hp - 1));

            if (dmg > 0) c.ApplyDamage(Self, dmg);
        }

        /// <summary>Damages every live, targetable, vulnerable player-side combatant
        /// that <paramref name="inside"/> accepts, skipping (and then recording) those
        /// already in <paramref name="already"/>.</summary>
        void ForEachVictim(System.Func<Combatant, bool> inside, float fraction, HashSet<Combatant> already = null)
        {
            // Scans Combatant.All on each call with the same filters as the other hit checks.
            for (int i = 0; i < Combatant.All.Count; i++)
            {
                var c = Combatant.All[i];
                if (c == null || c.Faction != Faction.Player || !c.IsTargetable || c.Invulnerable) continue;
                if (already != null && already.Contains(c)) continue;
                if (!inside(c)) continue;
                // A unit is recorded before it takes damage, so later frames of the same attack
                // skip it.
                already?.Add(c);
                HurtPlayerSide(c, fraction);
            }
        }

        void DamageCircle(Vector3 center, float radius, float fraction)
        {
            // A one-off hit with no set: every unit inside takes damage on this call.
            ForEachVictim(c => Flat(c.transform.position - center).sqrMagnitude <= radius * radius, fraction);
        }

        // Only damage a target that isn't already in the set, adding them on hit - so a
        // moving hit area ticks each one once.
        void DamageNear(Vector3 center, float radius, float fraction, HashSet<Combatant> already)
        {
            ForEachVictim(c => Flat(c.transform.position - center).sqrMagnitude <= radius * radius, fraction, already);
        }

        void DamageRing(Vector3 center, float radius, float thickness, float fraction, HashSet<Combatant> already)
        {
            // Hits units whose flat distance from the centre is within thickness of radius, a band
            // twice the thickness wide.
            ForEachVictim(c => Mathf.Abs(Flat(c.transform.position - center).magnitude - radius) <= thickness, fraction, already);
        }

        void DamageCone(Vector3 apex, Vector3 forward, float radius, float angle, float fraction)
        {
            var fwd = Flat(forward).normalized;
            ForEachVictim(c =>
            {
                var to = Flat(c.transform.position - apex);
                if (to.magnitude > radius) return false;
                // Units within 0.5 of the apex are hit at any angle; farther out, the angle must
                // be within half the span, 75° for the sweep.
                return to.magnitude < 0.5f || Vector3.Angle(fwd, to) <= angle * 0.5f;
            }, fraction);
        }

        void Face(Vector3 dir, float degPerSec)
        {
            // Skips near-zero directions, which give LookRotation no usable heading.
            if (dir.sqrMagnitude < 0.001f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), degPerSec * Time.deltaTime);
        }

        void ClearLive()
        {
            // Called on stagger, death, reset and destroy; it removes telegraphs and effect
            // objects but leaves orbs alone.
            CataclysmActive = false;
            coverSpots.Clear();
            foreach (var t in live) t.Destroy();
            live.Clear();
            foreach (var g in fx) if (g != null) Destroy(g);
            fx.Clear();
        }

        void Pulse(Vector3 at, float radius, Color color)
        {
            // Pulse rings belong to their own coroutine, not to fx.
            var go = Telegraph.Flat("Pulse", Telegraph.RingMesh(0.85f, 1f, 48), color, at + Vector3.up * 0.12f);
            StartCoroutine(PulseRoutine(go, radius, color));
        }

        IEnumerator PulseRoutine(GameObject go, float radius, Color color)
        {
            float t = 0f;
            while (t < 0.35f && go != null)
            {
                float k = t / 0.35f;
                // The radius eases out from 0.5 to the given radius over 0.35 s; at half time it
                // is 1 − 0.25 = 0.75 of the way.
                float r = Mathf.Lerp(0.5f, radius, 1f - (1f - k) * (1f - k));
                go.transform.localScale = new Vector3(r, 1f, r);
                Telegraph.SetColor(go.GetComponent<Renderer>(), new Color(color.r, color.g, color.b, color.a * (1f - k)));
                yield return null;
                t += Time.deltaTime;
            }
            if (go != null) Destroy(go);
        }

        void SetHairGlow(float strength)
        {
            // A strength of 0.6 or less gives no glow; 1.6 gives 0.22 and 4 gives about 0.75 times
            // AuraColor.
            float g = Mathf.Max(0f, strength - 0.6f) * 0.22f;
            for (int i = 0; i < body.Count; i++)
            {
                if (body[i] == null) continue;
                // Reads the renderer's current block first, so other properties already in it are
                // kept.
                body[i].GetPropertyBlock(block);
                block.SetColor(EmissionId, AuraColor * g);
                body[i].SetPropertyBlock(block);
            }
        }

        // ---------------- pose system ----------------

        void Pose(string bone, float x, float y = 0f, float z = 0f)
        {
            // Replaces any earlier target for the same bone this frame.
            pose[bone] = new Vector3(x, y, z);
        }

        // Maps the rig's bone names ("Spine", "UpperArm.L", ...) to the logical pivots
        // the poses use, then records each pivot's rest rotation.
        void MapBones()
        {
            // The dragon maps no bones, so posedOrder stays empty and ApplyPose returns at once.
            if (Kind == Variant.Dragon) { DragonSetup(); return; }
            var all = new Dictionary<string, Transform>();
            // If two transforms share a name, the later one wins.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                all[t.name] = t;

            string[] centers = { "Hips", "Pivot_Hips", "Spine", "Pivot_Spine", "Chest", "Pivot_Chest", "Neck", "Pivot_Neck", "Head", "Pivot_Head" };
            // The array holds pairs of rig name and pivot name; bones the rig lacks are skipped.
            for (int i = 0; i < centers.Length; i += 2)
                if (all.TryGetValue(centers[i], out var t)) logical[centers[i + 1]] = t;

            // .L on the character's own left side, whichever side the rig puts it on
            string[] paired = { "UpperArm", "Pivot_ArmUpper", "LowerArm", "Pivot_ArmLower", "UpperLeg", "Pivot_LegUpper", "LowerLeg", "Pivot_LegLower" };
            for (int i = 0; i < paired.Length; i += 2)
            {
                if (!all.TryGetValue(paired[i] + ".L", out var a) || !all.TryGetValue(paired[i] + ".R", out var b)) continue;
                // Whichever of the .L and .R pair lies at the greater local x in the boss root's
                // space becomes _L; both bones must exist for either to be mapped.
                bool aIsLeft = transform.InverseTransformPoint(a.position).x > transform.InverseTransformPoint(b.position).x;
                logical[paired[i + 1] + "_L"] = aIsLeft ? a : b;
                logical[paired[i + 1] + "_R"] = aIsLeft ? b : a;
            }

            // the two hair chains, numbered in order
            int n = 0;
            // Hair bones are numbered from 0 in list order, skipping missing names, so indices
            // stay consecutive; ApplyPose sways indices 0 to 9.
            foreach (var name in new[] { "HairA.1", "HairA.2", "HairA.3", "HairA.4", "HairA.5", "HairA.6", "HairB.1", "HairB.2", "HairB.3", "HairB.4" })
                if (all.TryGetValue(name, out var t)) logical["Pivot_Hair_" + (n++)] = t;

            var posed = new List<KeyValuePair<string, Transform>>(logical);
            // Shallower transforms come first, so ancestors are written before descendants in
            // ApplyPose.
            posed.Sort((x, y) => Depth(x.Value).CompareTo(Depth(y.Value)));
            posedOrder.AddRange(posed);
            // Rest rotations are stored relative to the root, so they stay valid as the boss
            // turns.
            foreach (var kv in posed)
                restRot[kv.Value] = Quaternion.Inverse(transform.rotation) * kv.Value.rotation;

            // the hips' rest position, so the height drop is applied relative to it
            if (logical.TryGetValue("Pivot_Hips", out var hipsT))
                hipsRestLocalToRoot = transform.InverseTransformPoint(hipsT.position);
        }

        /// <summary>
        /// Counts the parents above t, up to the scene root.
        /// </summary>
        static int Depth(Transform t)
        {
            int d = 0;
            while (t.parent != null) { d++; t = t.parent; }
            return d;
        }

        // delta of the closest ancestor that was posed this frame, else identity
        Quaternion NearestPosedAncestorDelta(Transform t)
        {
            // Walks up, stopping at the boss root; the first posed ancestor's delta already
            // includes its own ancestors' offsets.
            for (var p = t.parent; p != null && p != transform; p = p.parent)
                if (delta.TryGetValue(p, out var d)) return d;
            return Quaternion.identity;
        }

        void ApplyPose()
        {
            // Empty for the dragon or for a rig with no matching bones.
            if (posedOrder.Count == 0) return;
            // A frame-rate independent blend factor: poseSpeed 8 at 60 fps gives about 0.125 per
            // frame.
            float k = 1f - Mathf.Exp(-poseSpeed * Time.deltaTime);

            var vel = agent != null && agent.isOnNavMesh ? agent.velocity : Vector3.zero;
            // Walk-cycle strength from 0 to 1, full at 2.5 units/s of agent speed, and only in
            // Approach.
            float moving = Mathf.Clamp01(vel.magnitude / 2.5f) * (Current == State.Approach ? 1f : 0f);
            // The charge also advances walkPhase directly.
            walkPhase += vel.magnitude * Time.deltaTime * 2.2f;

            procedural.Clear();
            // Breathing moves the chest and arms at all times.
            float breathe = Mathf.Sin(Time.time * 1.6f);
            AddProc("Pivot_Chest", breathe * 1.8f, 0, 0);
            AddProc("Pivot_ArmUpper_L", 0, 0, breathe * 1.5f);
            AddProc("Pivot_ArmUpper_R", 0, 0, -breathe * 1.5f);
            if (moving > 0.01f)
            {
                float s = Mathf.Sin(walkPhase);
                AddProc("Pivot_LegUpper_L", s * 28f * moving, 0, 0);
                AddProc("Pivot_LegUpper_R", -s * 28f * moving, 0, 0);
                AddProc("Pivot_LegLower_L", Mathf.Max(0f, -s) * 36f * moving, 0, 0);
                AddProc("Pivot_LegLower_R", Mathf.Max(0f, s) * 36f * moving, 0, 0);
                AddProc("Pivot_ArmUpper_L", -s * 14f * moving, 0, 0);
                AddProc("Pivot_ArmUpper_R", s * 14f * moving, 0, 0);
                AddProc("Pivot_Spine", 4f * moving, Mathf.Sin(walkPhase) * 3f, 0);
            }
            // hair sways, more so while walking
            for (int i = 0; i < 10; i++)
            {
                // Hair sway gains up to 10° extra while walking; indices with no bone are never
                // read.
                float sway = Mathf.Sin(Time.time * 1.7f + i * 0.9f) * 6f + moving * 10f;
                AddProc("Pivot_Hair_" + i, sway, Mathf.Sin(Time.time * 1.3f + i) * 4f, 0);
            }

            // Rebuilt every frame in parent-first order.
            delta.Clear();
            var parentRot = transform.rotation;
            foreach (var kv in posedOrder)
            {
                var total = Vector3.zero;
                if (pose.TryGetValue(kv.Key, out var p)) total += p;
                if (procedural.TryGetValue(kv.Key, out var q)) total += q;

                // hair follows at its own fixed rate; everything else at poseSpeed
                bool isChain = kv.Key.StartsWith("Pivot_Hair");
                if (!smooth.TryGetValue(kv.Key, out var cur)) cur = Vector3.zero;
                // Hair eases at a fixed rate of 6 per second; other bones ease at poseSpeed.
                cur = Vector3.Lerp(cur, total, isChain ? 1f - Mathf.Exp(-6f * Time.deltaTime) : k);
                smooth[kv.Key] = cur;

                // parent-aware: a bone inside a posed parent's chain composes on top of it
                var localDelta = NearestPosedAncestorDelta(kv.Value) * Quaternion.Euler(cur);
                // Stored so posed descendants inherit this offset.
                delta[kv.Value] = localDelta;
                // World rotation is root rotation × stacked offset × rest, so offsets act in root
                // space rather than in each bone's local space.
                kv.Value.rotation = parentRot * localDelta * restRot[kv.Value];
            }

            // the hips drop toward the ground by hipsDrop, plus a small walking bob
            hipsDrop = Mathf.Lerp(hipsDrop, hipsDropGoal, 1f - Mathf.Exp(-9f * Time.deltaTime));
            // The hips are repositioned, lowered from rest by the eased drop plus a walking bob of
            // up to 0.05.
            if (logical.TryGetValue("Pivot_Hips", out var hips))
            {
                float bob = hipsDrop + (moving > 0.01f ? Mathf.Abs(Mathf.Sin(walkPhase)) * 0.05f * moving : 0f);
                hips.position = transform.TransformPoint(hipsRestLocalToRoot + Vector3.down * bob);
            }
        }

        void AddProc(string bone, float x, float y, float z)
        {
            // Adds to any existing entry, so a bone can carry breathing and walk offsets together;
            // a missing entry starts at zero.
            procedural.TryGetValue(bone, out var p);
            procedural[bone] = p + new Vector3(x, y, z);
        }

        // ================= Dragon =================
        // The dragon drives its own Animator; this only layers hover height and pitch
        // over its model.
        void DragonSetup()
        {
            // Expects a child named Model to lift and tilt, and an Animator somewhere below.
            dragonModel = transform.Find("Model");
            dragonAnim = GetComponentInChildren<Animator>(true);
            hoverNow = hoverGoal = Hover;
        }

        void DragonTrigger(string trigger)
        {
            // Triggers are dropped when there is no active Animator.
            if (dragonAnim != null && dragonAnim.isActiveAndEnabled)
                dragonAnim.SetTrigger(trigger);
        }

        /// <summary>Sets the dragon's hover height and pitch goals, and its animation
        /// triggers, for each state.</summary>
        void OnState(State from, State to)
        {
            // Other variants ignore state changes here.
            if (Kind != Variant.Dragon) return;
            switch (to)
            {
                case State.Windup:
                    // lastAttack 0 is the slam: the dragon rises to 6.5 and pitches up, then drops
                    // to 0.35 on the strike.
                    hoverGoal = lastAttack == 0 ? 6.5f : 3.2f;
                    pitchGoal = lastAttack == 0 ? -20f : -14f;
                    break;
                case State.Strike:
                    hoverGoal = lastAttack == 0 ? 0.35f : 1.2f;
                    pitchGoal = 18f;
                    // Breath, wave slam, cataclysm, Doom and the orb pick numbered 5 use the
                    // Attack2 trigger; other attacks use Attack.
                    DragonTrigger(lastAttack == 8 || lastAttack == 3 || lastAttack == 7 || lastAttack == 5 ? "Attack2" : "Attack");
                    break;
                case State.Staggered:
                    hoverGoal = 0.2f;
                    pitchGoal = 24f;
                    DragonTrigger("Hit");
                    break;
                case State.Dead:
                    hoverGoal = 0f;
                    pitchGoal = 10f;
                    break;
                default:
                    hoverGoal = Hover;
                    pitchGoal = 0f;
                    break;
            }
        }

        /// <summary>Eases the model's height and pitch toward their goals, with an idle
        /// bob while it is not staggered or dead.</summary>
        void DragonLate()
        {
            if (dragonModel == null) return;
            // Faster easing during a strike, so the dive lands with the hit.
            float rate = Current == State.Strike ? 16f : 4.5f;
            float k = 1f - Mathf.Exp(-rate * Time.deltaTime);
            hoverNow = Mathf.Lerp(hoverNow, hoverGoal, k);
            pitchNow = Mathf.Lerp(pitchNow, pitchGoal, k);
            // An idle bob of ±0.18, except when staggered or dead.
            float idle = Current == State.Staggered || Current == State.Dead
                ? 0f : Mathf.Sin(Time.time * 1.9f) * 0.18f;
            var p = dragonModel.localPosition;
            p.y = hoverNow + idle;
            dragonModel.localPosition = p;
            dragonModel.localRotation = Quaternion.Euler(pitchNow, 0f, 0f);
        }

        Transform dragonModel;
        Animator dragonAnim;
        /// <summary>
        /// Resting hover height of the dragon model.
        /// </summary>
        const float Hover = 2.4f;
        float pitchNow, pitchGoal, hoverNow = Hover, hoverGoal = Hover, lastDragonHit;
        const float EruptionRadius = 2.7f;

        /// <summary>
        /// One orb projectile: its transform, its unit travel direction and its remaining life in
        /// seconds.
        /// </summary>
        sealed class Orb
        {
            public Transform t;
            public Vector3 dir;
            public float life;
        }
    }
}
