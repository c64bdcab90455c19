using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Random = System.Random;

namespace JPOGTrex;

// How the TRex roams about / idles around when it has no target (the RoamingBase state).
// Picks nearby points it can actually path to, remembers where it has been recently so it
// doesn't keep going back, and gives up on a point that is blocked or too slow to reach.
class TrexRoamingHelper
{
    /// <summary>
    /// All positions, the random source and the navigation come from this AI. Only the roam target
    /// and recent-point memory live here.
    /// </summary>
    private readonly JPOGTrexAI trexAI;

    /// <summary>
    /// Oldest first; trimmed from the front.
    /// </summary>
    private readonly List<Vector3> recentRoamPoints = new();

    private readonly float maxRoamTurnAngle = 70.0f;

    private readonly float minFallbackRoamDistance = 15.0f;
    private readonly float roamArriveDistance = 8.0f;
    private readonly float roamTimeout = 60.0f;
    private readonly int maxRoamPathAttempts = 8;
    private readonly int minRememberedRoamPoints = 5;
    private readonly int maxRememberedRoamPoints = 10;
    private readonly float rememberedRoamPointRadius = 25.0f;

    private readonly float stuckCheckInterval = 5.0f;
    private readonly float stuckDistance = 0.5f;

    private float minRoamDistance = 50.0f;
    private float maxRoamDistance = 130.0f;

    private bool hasRoamTarget;
    private Vector3 roamTarget;
    private float roamStartTime;
    private Vector3 lastStuckCheckPosition;
    private float lastStuckCheckTime;

    public TrexRoamingHelper(JPOGTrexAI trexAI)
    {
        this.trexAI = trexAI;
    }

    [Conditional("DEBUG")]
    void LogIfDebugBuild(string text)
    {
        Plugin.Logger.LogInfo(text);
    }

    public void Configure(float minRoamDistance, float maxRoamDistance)
    {
        this.minRoamDistance = minRoamDistance;
        // Max is raised to at least min, so the roam band is never empty by inversion.
        this.maxRoamDistance = Mathf.Max(maxRoamDistance, minRoamDistance);
    }

    public void ResetRoamTarget()
    {
        hasRoamTarget = false;
    }

    // Continuously does roaming in RoamingBase
    public void UpdateRoaming()
    {
        if (hasRoamTarget)
        {
            Vector3 toTarget = roamTarget - trexAI.transform.position;
            toTarget.y = 0;

            // Arrival is measured horizontally (8 m). IsStuck is only evaluated when the first two
            // tests fail, and it moves its own sample point.
            if (toTarget.magnitude < roamArriveDistance ||
                Time.time - roamStartTime > roamTimeout ||
                IsStuck())
            {
                // Once we have reached it, we are done with it. If we maybe took a long time
                // to reach it, and maybe it's indeed out of our reach, we are done with it. Likewise
                // if we are really stuck.
                hasRoamTarget = false;
            }
        }

        // When no candidate gets a path, the target stays unset and the next call tries again.
        if (!hasRoamTarget) PickRoamTarget();
    }

    bool IsStuck()
    {
        // Samples at most every 5 s. Moving less than 0.5 m over one interval counts as stuck.
        if (Time.time - lastStuckCheckTime < stuckCheckInterval) return false;

        Vector3 currentPosition = trexAI.transform.position;

        // Not stuck while stunned (the stun holds it still on purpose)
        bool stuck = trexAI.stunNormalizedTimer <= 0f &&
                     Vector3.Distance(currentPosition, lastStuckCheckPosition) < stuckDistance;

        lastStuckCheckPosition = currentPosition;
        lastStuckCheckTime = Time.time;
        return stuck;
    }

    void PickRoamTarget()
    {
        List<Vector3> orderedCandidates = GetRoamCandidates(avoidRecentPoints: true);

        // If everything nearby has recently been visited, it's okay to visit again.
        if (orderedCandidates.Count == 0) orderedCandidates = GetRoamCandidates(avoidRecentPoints: false);

        Vector3 currentPosition = trexAI.transform.position;
        // Path checks are limited to the first 8 candidates, because each one asks for a path.
        for (int i = 0; i < orderedCandidates.Count && i < maxRoamPathAttempts; i++)
        {
            if (trexAI.SetDestinationToPosition(orderedCandidates[i], checkForPath: true))
            {
                roamTarget = orderedCandidates[i];
                roamStartTime = Time.time;
                lastStuckCheckPosition = currentPosition;
                lastStuckCheckTime = Time.time;
                hasRoamTarget = true;
                RememberRoamPoint(roamTarget);
                return;
            }
        }
    }

    // Valid nearby targets categorised by how close they are to the direction the Trex is facing
    List<Vector3> GetRoamCandidates(bool avoidRecentPoints)
    {
        Vector3 currentPosition = trexAI.transform.position;
        Vector3 facing = trexAI.transform.forward;
        facing.y = 0;

        List<Vector3> primaryCandidates = new();
        List<Vector3> secondaryCandidates = new();
        List<Vector3> tertiaryCandidates = new();

        foreach (GameObject nodeObj in trexAI.allAINodes)
        {
            if (nodeObj == null) continue;
            if (avoidRecentPoints && IsNearRecentRoamPoint(nodeObj.transform.position)) continue;

            Vector3 toNode = nodeObj.transform.position - currentPosition;
            toNode.y = 0;
            float distance = toNode.magnitude;

            // Bands with defaults 50–130 m: a node 60 m away at 90° off facing is secondary. A
            // node 20 m away is tertiary; one under 15 m is dropped.
            if (distance < minRoamDistance)
            {
                if (distance >= minFallbackRoamDistance) tertiaryCandidates.Add(nodeObj.transform.position);
                continue;
            }

            if (distance > maxRoamDistance) continue;

            // Both vectors are flattened, so this is a yaw-only angle.
            float angle = Vector3.Angle(facing, toNode);
            if (angle <= maxRoamTurnAngle) primaryCandidates.Add(nodeObj.transform.position);
            else secondaryCandidates.Add(nodeObj.transform.position);
        }

        List<Vector3> orderedCandidates = new();
        foreach (List<Vector3> candidates in new[] { primaryCandidates, secondaryCandidates, tertiaryCandidates })
        {
            // Each band is shuffled separately, so earlier bands always come first.
            Shuffle(candidates);
            orderedCandidates.AddRange(candidates);
        }
        return orderedCandidates;
    }

    bool IsNearRecentRoamPoint(Vector3 point)
    {
        foreach (Vector3 recent in recentRoamPoints)
        {
            // Full 3D distance, unlike the flattened roam distances.
            if (Vector3.Distance(point, recent) < rememberedRoamPointRadius) return true;
        }
        return false;
    }

    void RememberRoamPoint(Vector3 point)
    {
        recentRoamPoints.Add(point);
        // Random.Next's upper bound is exclusive, hence the +1: the memory holds 5 to 10 points,
        // rerolled on each add.
        int limit = trexAI.EnemyRandom.Next(minRememberedRoamPoints, maxRememberedRoamPoints + 1);
        while (recentRoamPoints.Count > limit) recentRoamPoints.RemoveAt(0);
    }

    void Shuffle(List<Vector3> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // Fisher–Yates: j ranges over 0..i inclusive.
            int j = trexAI.EnemyRandom.Next(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
