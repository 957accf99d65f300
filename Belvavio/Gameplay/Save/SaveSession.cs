using System;
using UnityEngine;
using Belvavio.Core.Items;
using Belvavio.Core.Save;

namespace Belvavio.Gameplay.Save
{
    /// <summary>
    /// Holds the loaded save with its clock, inventory and bag. Runs early so
    /// other systems can reach it from their own Awake.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class SaveSession : MonoBehaviour
    {
        public static SaveSession Instance { get; private set; }

        /// <summary>When off, the save file is neither read nor written.</summary>
        [SerializeField] private bool useSaveFile = true;

        public SaveData Data { get; private set; }
        public DeviceClock Clock { get; private set; }
        /// <summary>Every item the tamer carries, saved and shown.</summary>
        public Inventory Inventory { get; private set; }
        /// <summary>The equipped and locked items.</summary>
        public BagState Bag { get; private set; }

        [System.Serializable]
        public class StartingItem { public string itemId; public int count; }

        /// <summary>
        /// Granted once to a save that has not received them yet.
        /// </summary>
        [SerializeField, Tooltip("Given once to a brand-new save")]
        private StartingItem[] startingItems = new StartingItem[0];

        public DateTime Now => Clock.UtcNow;

        private void Awake()
        {
            // Set before the save is read, so any component whose Awake runs after this one (order
            // -100) already finds the session.
            Instance = this;
            Data = useSaveFile ? SaveStore.Load() : new SaveData();
            Clock = new DeviceClock(Data);
            Inventory = new Inventory(Data.items);
            Bag = new BagState(Data.equippedItems, Data.lockedItems);

            // The flag lives in the save data, so the grant repeats only for a save that never got
            // it. With useSaveFile off, every run starts from a new SaveData and grants again.
            if (!Data.startingItemsGranted)
            {
                foreach (StartingItem s in startingItems)
                    if (s != null) Inventory.Add(s.itemId, s.count);
                Data.startingItemsGranted = true;
            }
        }

        private void OnDestroy()
        {
            // Clear only if this is the live instance, so destroying a second copy leaves the
            // active session reachable.
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        private void OnApplicationPause(bool paused)
        {
            // Saves when the app goes to the background, not when it resumes. A paused app may be
            // ended without OnApplicationQuit.
            if (paused) Persist();
        }

        private void OnApplicationQuit()
        {
            Persist();
        }

        public void Persist()
        {
            if (Data == null || Account.ServerSync.Reloading) return;
            DateTime _ = Now;          // bank an advanced clock
            if (useSaveFile)
            {
                SaveStore.Save(Data);
                Account.ServerSync.QueuePrefs(Data);
            }
        }
    }
}
