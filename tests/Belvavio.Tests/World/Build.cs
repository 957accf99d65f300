using UnityEngine;

namespace Belvavio.Tests.World
{
    /// A scene's object: its serialized fields (name, value pairs) are set before its Awake, as a scene loads them.
    static class Build
    {
        public static T Add<T>(string name, params object[] fields) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var c = go.AddComponent<T>();
            // Fields alternate name and value. An odd count throws IndexOutOfRangeException on the
            // last name.
            for (int i = 0; i < fields.Length; i += 2) c.Set((string)fields[i], fields[i + 1]);
            go.SetActive(true);
            return c;
        }
    }
}
