/*
 * Registers each enabled giver in a shared static list, reports a conversation to the server,
 * raises OpenRequested, and draws a floating marker above the NPC. Start builds the marker as a
 * hidden child TextMesh. Each LateUpdate asks QuestService for the NPC's marker state and shows
 * "?" for 2 or "!" for any other positive value, then turns the text toward the camera and bobs
 * it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Belvavio.Core.Quests;

namespace Belvavio.Gameplay.Quests
{
    /// <summary>
    /// An NPC whose dialogue goes to the server. Shows a floating "!" when a
    /// quest is available and "?" when a reward is ready to take; talking raises
    /// OpenRequested for the quest panel.
    /// </summary>
    public class QuestGiver : MonoBehaviour
    {
        /// <summary>
        /// OnEnable and OnDisable keep this list in step, and QuestPrompt scans it every frame for
        /// the nearest giver.
        /// </summary>
        public static readonly List<QuestGiver> All = new List<QuestGiver>();
        public static event Action<QuestGiver> OpenRequested;

        /// <summary>Set while the quest panel is on screen, so no second
        /// conversation is started.</summary>
        public static bool PanelOpen { get; set; }

        [SerializeField] private string npcId = "ren";
        [SerializeField] private float markerHeight = 2.4f;

        public string NpcId => npcId;
        public string DisplayName => QuestCatalog.NpcName(npcId);

        /// <summary>
        /// The Contains check keeps a giver from being listed twice.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        public void Talk()
        {
            // The server is told first, and only then do panel listeners receive this giver.
            Account.ServerSync.Simple("talk", "npc", npcId);
            OpenRequested?.Invoke(this);
        }

        private TextMesh marker;

        private void Start()
        {
            GameObject m = new GameObject("QuestMarker");
            m.transform.SetParent(transform, false);
            m.transform.localPosition = new Vector3(0f, markerHeight, 0f);
            marker = m.AddComponent<TextMesh>();
            marker.anchor = TextAnchor.MiddleCenter;
            marker.alignment = TextAlignment.Center;
            marker.fontSize = 120;
            marker.characterSize = 0.06f;
            marker.fontStyle = FontStyle.Bold;
            marker.font = QuestFont.Get();
            m.GetComponent<MeshRenderer>().sharedMaterial = marker.font.material;
            m.GetComponent<MeshRenderer>().sharedMaterial.color = Color.white;
            m.SetActive(false);
        }

        private void LateUpdate()
        {
            if (marker == null) return;

            int state = QuestService.NpcMarker(npcId);
            bool show = state > 0;
            // SetActive is only called when visibility actually changes.
            if (marker.gameObject.activeSelf != show) marker.gameObject.SetActive(show);
            if (!show) return;

            marker.text = state == 2 ? "?" : "!";
            marker.color = state == 2
                ? new Color(0.55f, 0.85f, 1f)
                : new Color(1f, 0.85f, 0.2f);

            Camera cam = Camera.main;
            if (cam != null)
                marker.transform.rotation = Quaternion.LookRotation(
                    marker.transform.position - cam.transform.position);

            // Bobs up to 0.08 above and below markerHeight; with Time.time times 3, one full cycle
            // lasts about 2.1 seconds.
            marker.transform.localPosition = new Vector3(0f,
                markerHeight + Mathf.Sin(Time.time * 3f) * 0.08f, 0f);
        }
    }
}
