/*
 * After a scene change, a coroutine waits for the tamer's motor and NavMesh agent, then moves the
 * tamer to the ArrivalPoint whose id matches. It snaps the spot to the NavMesh, turns the tamer to
 * the marker's level forward, brings the active companion beside it, shifts the Cinemachine camera
 * by the same jump and posts the marker's title. It then calls SceneTravel.Arrived and destroys
 * its own GameObject, so each runner serves one Begin call.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AI;
using PrimeTween;
using Unity.Cinemachine;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// After a scene change: wait until the TamerMotor has been placed, then move it
    /// to the named <see cref="ArrivalPoint"/> via NavMesh warp, face the marker's
    /// forward, and re-centre the camera. Self-destructs when done.
    /// ลงฉากใหม่แล้ววางผู้เล่นที่ ArrivalPoint ผ่าน NavMesh แทนการเดาพิกัด
    /// พร้อมหันหน้าไปทิศเดียวกับป้าย แล้วสั่งให้กล้องเข้าหาจุดนั้นทันทีแบบไม่ดึง
    /// </summary>
    internal sealed class SceneArrivalRunner : MonoBehaviour
    {
        public void Begin(string id) => StartCoroutine(Run(id));

        IEnumerator Run(string id)
        {
            // motor + NavMesh are settled by a frame or two after the scene activates
            TamerMotor motor = null;
            NavMeshAgent agent = null;
            // Polls for up to 180 frames, which is about three seconds at 60 fps, and skips the
            // first three. It stops early once the agent is on the NavMesh. If time runs out with
            // a motor but no usable agent, the direct-transform branch below places it.
            for (int i = 0; i < 180; i++)
            {
                yield return null;
                if (i < 3) continue;
                motor = FindAnyObjectByType<TamerMotor>();
                if (motor == null) continue;
                agent = motor.GetComponent<NavMeshAgent>();
                if (agent != null && agent.isOnNavMesh) break;
            }

            if (motor != null)
            {
                ArrivalPoint dest = null;
                // Inactive markers count too; if two markers share an id, the first one found
                // wins.
                foreach (var p in FindObjectsByType<ArrivalPoint>(FindObjectsInactive.Include))
                    if (p.id == id) { dest = p; break; }

                if (dest != null)
                {
                    Vector3 prev = motor.transform.position;
                    Vector3 target = dest.transform.position;
                    // Uses the nearest NavMesh point within 4 units; if there is none, the raw
                    // marker position is kept.
                    if (NavMesh.SamplePosition(target, out var hit, 4f, NavMesh.AllAreas))
                        target = hit.position;

                    if (agent != null && agent.isOnNavMesh)
                    {
                        // Clears the agent's current path so it does not keep walking toward an
                        // old destination after the warp.
                        agent.ResetPath();
                        agent.Warp(target);
                    }
                    else
                    {
                        motor.transform.position = target;
                    }

                    var forward = dest.transform.forward;
                    forward.y = 0f;
                    // Only a level direction is used. A marker pointing nearly straight up or down
                    // has a flat length under 0.1, and the facing is then left unchanged.
                    if (forward.sqrMagnitude > 0.01f)
                        motor.transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);

                    var party = FindAnyObjectByType<PartyFieldController>();
                    if (party != null && party.ActiveBody != null)
                    {
                        var follower = party.ActiveBody.GetComponent<CompanionFollower>();
                        if (follower != null)
                            follower.AppearBesideLeader();
                    }

                    var followCamera = FindAnyObjectByType<CinemachineCamera>();
                    if (followCamera != null)
                        followCamera.OnTargetObjectWarped(motor.transform, target - prev);

                    if (!string.IsNullOrEmpty(dest.title))
                        GameMessages.Post(dest.title);
                }
                else Debug.LogWarning("[SceneArrival] no ArrivalPoint '" + id + "' in this scene");
            }

            // Arrived runs even when no motor or marker was found, so the travel always ends.
            yield return null;
            SceneTravel.Arrived();
            Destroy(gameObject);
        }
    }
}
