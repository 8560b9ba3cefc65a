using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Hunted;

internal partial class Bot
{
    /// <summary>
    /// How dangerous the path last computed by <see cref="TryPath"/> is: places with nowhere to
    /// hide, stretches near the killer or where it could get there first, and bombers or monsters.
    /// </summary>
    private float PathRisk(int corners, float speed)
    {
        float risk = 0f;
        bool killerKnown = KillerKnown;
        float killerSpeed = Mathf.Max(0.1f, KillerTopSpeed);
        float along = 0f;
        for (int i = 1; i < corners; i++)
        {
            Vector3 a = Corners[i - 1], b = Corners[i];
            float length = Vector3.Distance(a, b);
            along += length;
            if (KillerRoomRules.CannotHideAt(b)) risk += 40f;
            if (killerKnown)
            {
                float close = DistanceToSegment(_lastKnown, a, b);
                if (close < 5f) risk += (5f - close) * 12f;

                // When you arrive at this corner, and when the killer could arrive at the same one.
                float youAt = along / speed;
                // The killer only has to get within 2 m of the corner.
                float killerAt = Mathf.Max(0f, Vector3.Distance(_lastKnown, b) - 2f) / killerSpeed;
                if (killerAt < youAt && youAt < 8f)
                {
                    // Reached 12 m along at 4 m/s is 3 s: 25 × (1 − 3/8) ≈ 15.6.
                    risk += 25f * (1f - (youAt / 8f));
                }
            }
            foreach (var (bang, _) in _bangs)
            {
                if (DistanceToSegment(bang, a, b) < 5f) risk += 30f;
            }
        }
        return risk;
    }

    private static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        // For a zero-length leg this is the distance to a.
        float t = ab.sqrMagnitude > 0.001f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector3.Distance(point, a + (ab * t));
    }

    /// <summary>
    /// Whether the line from the killer to <paramref name="spot"/> is clear - if it is, the killer
    /// can already see what is being walked into.
    /// </summary>
    private bool InKillerSight(Vector3 spot)
    {
        return KillerKnown && !Physics.Linecast(_lastKnown, spot + (Vector3.up * 0.5f), SightMask,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Scores 12 random path points, plus every truck point once the trucks are open. If none
    /// scores, it returns where the bot stands.
    /// </summary>
    private Vector3 PickRoute(bool run)
    {
        var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || points.Count == 0)
        {
            return transform.position;  // a level with no path points at all
        }
        var best = transform.position;
        float bestScore = float.MinValue;
        float speed = run ? RunSpeed : WalkSpeed;
        bool trucksOpen = ExtractionState.TrucksOpen;
        for (int i = 0; i < 12; i++)
        {
            ScoreCandidate(points[Random.Range(0, points.Count)]);
        }
        if (trucksOpen)
        {
            foreach (LevelPoint point in points.Where(p => p != null && p.Truck))
            {
                ScoreCandidate(point);
            }
        }
        return best;

        void ScoreCandidate(LevelPoint point)
        {
            // A truck is only somewhere to go once the trucks are open, by the point's own flag or its room's.
            if (point == null || point.Truck && !trucksOpen || point.Room != null && point.Room.Truck && !trucksOpen) return;
            Vector3 destination = point.transform.position;
            // Under 5 m is ignored, so a route always goes somewhere.
            if (!TryPath(destination, out int corners, out float length) || length < 5f) return;
            // Distance costs less while boosted.
            float score = -PathRisk(corners, speed) - (Boosted ? 0.03f : 0.15f) * length;
            if (KillerKnown)
            {
                // Up to 60 for distance from the killer, plus 15 when out of its sight.
                score += Mathf.Min(60f, Vector3.Distance(destination, _lastKnown));
                if (!InKillerSight(destination)) score += 15f;
            }
            foreach (var (bang, _) in _bangs)
            {
                score += Mathf.Min(25f, Vector3.Distance(destination, bang));
            }
            if (point.ConnectedPoints != null && point.ConnectedPoints.Count <= 1 && !point.Truck) score -= 12f;  // a dead end
            if (KillerRoomRules.CannotHideAt(destination)) score -= 60f;  // nowhere to vanish there

            // Spread out: somewhere another bot is already heading is worth less.
            foreach (Bot other in All)
            {
                if (other != this && other != null && other._agent != null && other._agent.isOnNavMesh
                    && Vector3.Distance(other._agent!.destination, destination) < 6f)
                {
                    score -= 8f;
                }
            }
            // +60 makes an open truck the likely pick.
            if (trucksOpen && point.Truck) score += 60f;
            if (score > bestScore)
            {
                bestScore = score;
                best = destination;
            }
        }
    }
}
