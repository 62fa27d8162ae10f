using System.Collections.Generic;

namespace WelteNex
{
    /// <summary>
    /// An engine key that uiapp has opened, with what it was opened for.
    /// </summary>
    public class SyncKey
    {
        public string Description { get; private set; }

        public SyncKey(string description)
        {
            Description = description;
        }
    }

    /// <summary>
    /// The engine keys that are open now; uiapp adds a key when it opens one and removes it once
    /// the key is closed, so a key left here was never closed.
    /// </summary>
    public static class KeyChain
    {
        public static readonly Dictionary<int, SyncKey> OpenKeys = new Dictionary<int, SyncKey>();

        public static void AddKeyToChain(int key, SyncKey syncKey)
        {
            OpenKeys[key] = syncKey;
        }

        public static void RemoveKeyFromChain(int key)
        {
            OpenKeys.Remove(key);
        }
    }
}
