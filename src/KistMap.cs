/*
 * Keeps one minimap pin at the hird's anchor, labelled with the hird name. Tick limits updates to
 * once per second of real time. Sync replaces the pin whenever the anchor or name changes, and
 * drops it when the option is off or the player has no hird. IsProtected lets callers recognise
 * this pin, and reports false while Drop is removing it. The chest icon is looked up once and then
 * reused.
 */
using UnityEngine;

namespace ThorsKist
{
    public static class KistMap
    {
        /// <summary>
        /// _pinnedAt and _pinnedName record what the pin was made for, so Sync can skip work when
        /// nothing has changed.
        /// </summary>
        private static Minimap.PinData _pin;
        private static Vector3 _pinnedAt;
        private static string _pinnedName;
        private static float _nextSync;
        private static bool _removingOurOwn;

        // Cached once: the icon on the map should be a chest, since that's what the
        // anchor is.
        private static Sprite _icon;
        private static bool _iconResolved;

        public static bool IsProtected(Minimap.PinData pin) => !_removingOurOwn && pin != null && pin == _pin;
        /// <summary>
        /// Clears only the reference; the pin stays on the map.
        /// </summary>
        public static void Forget() { _pin = null; }

        public static void Tick()
        {
            // Uses real time, so the one-second throttle ignores the game's time scale.
            if (Time.realtimeSinceStartup < _nextSync) return;
            _nextSync = Time.realtimeSinceStartup + 1f;
            Sync();
        }

        public static void Sync()
        {
            // Without a minimap, the old pin reference is dropped without calling RemovePin.
            if (Minimap.instance == null) { _pin = null; return; }

            if (!Main.MapPin.Value || !KistClient.InHird) { Drop(); return; }

            Vector3 anchor = KistClient.Hird.Anchor;
            string name = KistClient.Hird.Name;
            // Unity's Vector3 equality is approximate, so tiny float drift in the anchor does not
            // trigger a rebuild.
            if (_pin != null && _pinnedAt == anchor && _pinnedName == name) return;

            Drop();
            _pin = Minimap.instance.AddPin(anchor, Minimap.PinType.Icon3, name, false, false, 0L, default(Splatform.PlatformUserID));
            if (_pin != null)
            {
                Sprite icon = ChestIcon();
                if (icon != null) _pin.m_icon = icon;
            }
            _pinnedAt = anchor;
            _pinnedName = name;
        }

        private static void Drop()
        {
            if (_pin == null) return;
            if (Minimap.instance != null)
            {
                _removingOurOwn = true;
                // The finally block resets the flag even if RemovePin throws, so IsProtected
                // cannot get stuck returning false.
                try { Minimap.instance.RemovePin(_pin); }
                finally { _removingOurOwn = false; }
            }
            _pin = null;
        }

        // Prefers the configured pin prefab, then falls back to any vanilla chest piece
        // the scene has.
        private static Sprite ChestIcon()
        {
            if (_iconResolved) return _icon;
            if (ZNetScene.instance == null) return null;  // not resolved yet - try again on a later sync
            // The flag is set before the search, so a failed search is not retried and later calls
            // return null.
            _iconResolved = true;

            // The configured prefab is tried first. An empty config entry is skipped by the check
            // below.
            string[] candidates = { Main.MapPinPrefab.Value, "piece_chest_wood", "piece_chest_treasure", "piece_chest", "piece_chest_private", "piece_chest_blackmetal" };
            foreach (string name in candidates)
            {
                if (string.IsNullOrEmpty(name)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null || piece.m_icon == null) continue;
                _icon = piece.m_icon;
                Main.Log.LogInfo($"ThorsKist: map pin using the icon from '{name}'.");
                return _icon;
            }
            Main.Log.LogWarning("ThorsKist: found no chest prefab for the map pin icon; falling back to a plain map pin.");
            return null;
        }
    }
}
