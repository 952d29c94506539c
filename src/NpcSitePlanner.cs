/*
 * Picks deterministic trader sites from a world id, leaving terrain checks to the caller's
 * suitable(x, z) callback. Plan spreads up to 20 sites over two rings around the origin and keeps
 * them at least 850 units apart. PlanNearSpawn finds one site near a given point and does not
 * check spacing against other sites.
 */
using System;
using System.Collections.Generic;

namespace ValheimMarket
{
    static class NpcSitePlanner
    {
        internal const int TargetCount = 20;
        internal const double MinimumSpacing = 850;
        internal sealed class Site { internal readonly int Index; internal readonly double X, Z; internal Site(int index, double x, double z) { Index = index; X = x; Z = z; } }
        internal static List<Site> Plan(long worldId, Func<double, double, bool> suitable)
        {
            var result = new List<Site>(TargetCount);
            // Every ring slot is offset from this shared base angle, so the layout rotates from
            // one world to the next.
            var firstAngle = new Random((int)(worldId ^ (worldId >> 32))).NextDouble() * Math.PI * 2;
            for (int n = 0; n < TargetCount; ++n)
            {
                var random = new Random((int)(worldId ^ (worldId >> 32)) ^ n * 73856093 ^ 19349663);
                // Sites 0–9 form the inner ring at radius 2600 and sites 10–19 the outer ring at
                // 6100, each holding ten slots a tenth of a turn apart. The outer ring shifts by
                // half a slot: n = 13 sits at firstAngle + 2π·3.5/10.
                int ring = n / 10;
                double anchor = firstAngle + Math.PI * 2 * ((n % 10) + ring * 0.5) / 10, radius = ring == 0 ? 2600 : 6100;
                for (int attempt = 0; attempt < 768; ++attempt)
                {
                    double angle, distance;
                    // The first 384 tries jitter around the slot anchor, by ±0.275 rad inside or
                    // ±0.17 rad outside and ±1200 in distance. Later tries fall back to any angle
                    // at distance 1000–8400.
                    if (attempt < 384)
                    {
                        angle = anchor + (random.NextDouble() - 0.5) * (ring == 0 ? 0.55 : 0.34);
                        distance = radius + (random.NextDouble() - 0.5) * 2400;
                    }
                    else
                    {
                        angle = firstAngle + random.NextDouble() * Math.PI * 2;
                        distance = 1000 + random.NextDouble() * 7400;
                    }
                    var x = Math.Cos(angle) * distance; var z = Math.Sin(angle) * distance;
                    // Squared distances are compared, so no square root is needed for the 850
                    // spacing test.
                    if (suitable(x, z) && !result.Exists(s => (s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) < MinimumSpacing * MinimumSpacing))
                    {
                        result.Add(new Site(n, x, z)); break;
                    }
                }
            }
            // A slot that fails all 768 tries is skipped, so the list can hold fewer than 20 sites
            // and its Index values can have gaps.
            return result;
        }

        internal static Site PlanNearSpawn(long worldId, double centerX, double centerZ, Func<double, double, bool> suitable)
        {
            var random = new Random((int)(worldId ^ (worldId >> 32)) ^ 15485863);
            for (int attempt = 0; attempt < 2048; ++attempt)
            {
                double angle = random.NextDouble() * Math.PI * 2;
                // Searches 180–550 from the centre for the first 512 tries, then widens to
                // 120–800; after 2048 failures it returns null.
                double distance = attempt < 512 ? 180 + random.NextDouble() * 370 : 120 + random.NextDouble() * 680;
                var x = centerX + Math.Cos(angle) * distance;
                var z = centerZ + Math.Sin(angle) * distance;
                if (suitable(x, z)) return new Site(-1, x, z);
            }
            return null;
        }
    }
}
