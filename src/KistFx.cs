/*
 * Plays feedback effects for deposits, takes and anchor placement, each behind a config toggle.
 * Spawn is the shared path: it looks a prefab up by name in ZNetScene and instantiates it. An
 * empty name or a missing scene returns null quietly, while an unknown name logs one warning per
 * effect slot. Amplify multiplies the volume of every ZSFX under the spawned objects. The anchor
 * effect runs as a coroutine on Main.Instance: it drops a falling prefab toward the ground, then
 * spawns the impact visual and sound there.
 */
using System.Collections;
using UnityEngine;

namespace ThorsKist
{
    public static class KistFx
    {
        /// <summary>
        /// One flag per configurable prefab, so each bad name warns only once for the life of the
        /// process, not on every use.
        /// </summary>
        private static bool _warnedDepositSfx;
        private static bool _warnedDepositVfx;
        private static bool _warnedAnchorSfx;
        private static bool _warnedAnchorVfx;
        private static bool _warnedAnchorFall;

        // Deposit is a thin wrapper that finds the local player and delegates to the
        // position-based overload, so callers without a player can still fire the
        // effect by position.
        public static void Deposit()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            DepositAt(p.GetCenterPoint());
        }

        public static void DepositAt(Vector3 pos)
        {
            if (Main.DepositSound.Value)
                Spawn(Main.DepositSfxPrefab.Value, pos, Main.DepositVolume.Value, ref _warnedDepositSfx);
            if (Main.DepositVfx.Value)
                Spawn(Main.DepositVfxPrefab.Value, pos, 1f, ref _warnedDepositVfx);
        }

        // Vanilla has no "withdraw" piece effect, so this borrows the item pickup one and
        // scales its volume.
        public static void Take()
        {
            if (!Main.TakeSound.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // With no pickup effects configured on the player, nothing plays.
            if (p.m_pickupEffects == null || !p.m_pickupEffects.HasEffects()) return;
            // Spawns at the player's transform position, not at the centre point that Deposit
            // uses.
            Amplify(p.m_pickupEffects.Create(p.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID)), Main.TakeVolume.Value);
        }

        // Plays the anchor's fall and slam at the resolved ground position.
        public static void Anchor(Vector3 groundPos)
        {
            if (!Main.AnchorEffects.Value) return;
            if (Main.Instance == null) return;
            // A coroutine needs a MonoBehaviour host. Without Main.Instance, no anchor effect
            // plays.
            Main.Instance.StartCoroutine(Slam(groundPos));
        }

        private static IEnumerator Slam(Vector3 groundPos)
        {
            // The clamps keep the drop at least 1 unit high and at least 0.05 s long, which also
            // prevents dividing by zero.
            float height = Mathf.Max(1f, Main.AnchorDropHeight.Value);
            float fall = Mathf.Max(0.05f, Main.AnchorDropSeconds.Value);

            // If the fall prefab is empty or unknown, falling is null but the wait still runs, so
            // the slam still arrives after the delay.
            GameObject falling = Spawn(Main.AnchorFallVfxPrefab.Value, groundPos + Vector3.up * height, 1f, ref _warnedAnchorFall);

            float t = 0f;
            while (t < fall)
            {
                t += Time.deltaTime;
                if (falling != null)
                {
                    float lerp = Mathf.Clamp01(t / fall);
                    // Squaring gives an accelerating drop. Halfway through the time, the object
                    // has covered a quarter of the height, for example 2.5 of 10 units.
                    lerp = lerp * lerp;
                    falling.transform.position = Vector3.Lerp(groundPos + Vector3.up * height, groundPos, lerp);
                }
                yield return null;
            }

            if (falling != null) Object.Destroy(falling);

            Spawn(Main.AnchorVfxPrefab.Value, groundPos, 1f, ref _warnedAnchorVfx);
            Spawn(Main.AnchorSfxPrefab.Value, groundPos, Main.AnchorVolume.Value, ref _warnedAnchorSfx);
        }

        private static GameObject Spawn(string prefabName, Vector3 pos, float volume, ref bool warned)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            if (ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                if (!warned)
                {
                    warned = true;
                    Main.Log.LogWarning($"ThorsKist: no prefab named '{prefabName}'. Check the Feedback section of the config.");
                }
                return null;
            }
            GameObject spawned = Object.Instantiate(prefab, pos, Quaternion.identity);
            Amplify(spawned, volume);
            return spawned;
        }

        // Effect lists create an array of objects; each one gets the same volume
        // scaling the single-object case uses.
        private static void Amplify(GameObject[] objects, float volume)
        {
            if (objects == null) return;
            foreach (GameObject go in objects) Amplify(go, volume);
        }

        private static void Amplify(GameObject go, float volume)
        {
            // A factor of 1 is skipped. Because the modifier is multiplied, applying this twice to
            // the same object compounds it.
            if (go == null || Mathf.Approximately(volume, 1f)) return;
            foreach (ZSFX sfx in go.GetComponentsInChildren<ZSFX>(true))
                sfx.SetVolumeModifier(sfx.GetVolumeModifier() * volume);
        }
    }
}
