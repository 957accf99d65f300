/*
 * Keeps the save as indented JSON in one file under Unity's persistent data path. Load and Peek
 * both parse the file and run Upgrade on it. Load falls back to a new SaveData and copies an
 * unreadable file aside, while Peek returns null. Save writes a .tmp file, deletes the old file
 * and moves the new one into place. StartNewCharacter backs up any old file, saves a fresh
 * character and tells ServerSync.
 */
using System;
using System.IO;
using UnityEngine;
using Belvavio.Core.Save;

namespace Belvavio.Gameplay.Save
{
    /// <summary>
    /// Reads and writes the save as JSON in the persistent data folder. A save
    /// is written to a temporary file first and then moved into place.
    /// </summary>
    public static class SaveStore
    {
        public static string PathOnDisk =>
            Path.Combine(Application.persistentDataPath, "belvavio_save.json");

        public static SaveData Load()
        {
            try
            {
                if (File.Exists(PathOnDisk))
                {
                    SaveData data = JsonUtility.FromJson<SaveData>(File.ReadAllText(PathOnDisk));
                    // A null parse result falls through to a fresh SaveData without making any
                    // backup.
                    if (data != null)
                    {
                        data.Upgrade();
                        return data;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Belvavio] Could not read save, starting fresh: " + e.Message);
                try
                {
                    // The copy is named with the local time down to the second; overwrite is on,
                    // so a second failure within the same second replaces that backup.
                    if (File.Exists(PathOnDisk))
                        File.Copy(PathOnDisk, PathOnDisk + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                }
                catch (Exception copyError)
                {
                    Debug.LogWarning("[Belvavio] Could not back up the unreadable save: " + copyError.Message);
                }
            }
            return new SaveData();
        }

        public static void Save(SaveData data)
        {
            try
            {
                string tmp = PathOnDisk + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(data, true));
                // File.Move throws when the destination exists, so the old file is removed first.
                if (File.Exists(PathOnDisk)) File.Delete(PathOnDisk);
                File.Move(tmp, PathOnDisk);
            }
            catch (Exception e)
            {
                // Failures are only logged, and the caller gets no signal.
                Debug.LogWarning("[Belvavio] Save failed: " + e.Message);
            }
        }

        public static void Delete()
        {
            // There is no try here, so errors reach the caller.
            if (File.Exists(PathOnDisk)) File.Delete(PathOnDisk);
        }

        /// <summary>The save on disk, or null when there is none or it cannot be read.</summary>
        public static SaveData Peek()
        {
            try
            {
                if (!File.Exists(PathOnDisk)) return null;
                SaveData data = JsonUtility.FromJson<SaveData>(File.ReadAllText(PathOnDisk));
                if (data != null) data.Upgrade();
                return data;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Belvavio] Could not read save: " + e.Message);
                return null;
            }
        }

        /// <summary>Backs up the old save, then writes and announces a fresh character.</summary>
        public static SaveData StartNewCharacter(string gender)
        {
            try
            {
                if (File.Exists(PathOnDisk))
                    File.Copy(PathOnDisk, PathOnDisk + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Belvavio] Could not back up the old save: " + e.Message);
            }

            SaveData data = SaveData.NewCharacter(gender);
            // Save swallows its own errors, so the server is told of the new character even if the
            // write failed.
            Save(data);
            Account.ServerSync.NewCharacter(data.gender);
            return data;
        }
    }
}
