using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BuildCameraPlus
{
    // Plants grow faster with rain and bees nearby.
    [HarmonyPatch]
    internal static class Growth
    {
        private static readonly AccessTools.FieldRef<Plant, ZNetView> View =
            AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");

        /// <summary>
        /// The time of the last update, per plant; a plant that is gone drops out with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Plant, StrongBox<float>> lastSeen = new ConditionalWeakTable<Plant, StrongBox<float>>();

        private static readonly System.Reflection.MethodInfo CheckBiome =
            AccessTools.Method(typeof(Beehive), "CheckBiome");

        private static readonly System.Reflection.MethodInfo HaveFreeSpace =
            AccessTools.Method(typeof(Beehive), "HaveFreeSpace");

        private const string BonusKey = "BuildCameraPlus_bonus";

        private static bool On => Plugin.modEnabled.Value && Plugin.growthEnabled.Value;

        internal static float Speed(Plant plant)
        {
            float speed = 1f;

            // The two multipliers stack: rain at 1.5 and bees at 2 give 3.
            if (EnvMan.IsWet()) speed *= Plugin.rainMultiplier.Value;
            if (BeesNear(plant.transform.position)) speed *= Plugin.beeMultiplier.Value;

            return speed;
        }

        private static bool BeesNear(Vector3 pos)
        {
            foreach (Collider c in Physics.OverlapSphere(pos, Plugin.beeRadius.Value))
            {
                Beehive hive = c.GetComponentInParent<Beehive>();
                if (hive == null) continue;

                // Only a hive that works in its biome and still has room for honey counts.
                if ((bool)CheckBiome.Invoke(hive, null) && (bool)HaveFreeSpace.Invoke(hive, null))
                    return true;
            }

            return false;
        }

        // Grant the bonus in a prefix of SUpdate, before the vanilla growth code reads it.
        // The first update seen and a gap of more than a minute earn nothing, so a plant
        // never grows in an instant.
        [HarmonyPatch(typeof(Plant), "SUpdate")]
        [HarmonyPrefix]
        private static void Earn(Plant __instance, float time)
        {
            if (!On) return;

            ZNetView view = View(__instance);
            // Only the owner writes the bonus, so it is not added once per client.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            bool seen = lastSeen.TryGetValue(__instance, out StrongBox<float> before);
            // The time is stored before the early returns, so the next gap is measured from this
            // update.
            lastSeen.AddOrUpdate(__instance, new StrongBox<float>(time));
            if (!seen) return;

            float dt = time - before.Value;
            // For example, dt 10 at speed 3 adds 10 × 2 = 20 seconds of bonus.
            if (dt <= 0f || dt > 60f) return;

            float speed = Speed(__instance);
            // A speed of 1 or less never takes time away.
            if (speed <= 1f) return;

            ZDO zdo = view.GetZDO();
            zdo.Set(BonusKey, zdo.GetFloat(BonusKey) + dt * (speed - 1f));
        }

        // Everything after that reads the plant as if it had been around that long.
        [HarmonyPatch(typeof(Plant), "TimeSincePlanted")]
        [HarmonyPostfix]
        private static void AddBonus(Plant __instance, ref double __result)
        {
            ZNetView view = View(__instance);
            // The bonus is read from the ZDO, so every client sees the same age.
            if (view != null && view.IsValid())
                __result += view.GetZDO().GetFloat(BonusKey);
        }
    }
}
