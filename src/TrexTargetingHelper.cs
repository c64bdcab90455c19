using System.Diagnostics;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace JPOGTrex;

// Who the TRex is chasing, how close it is to them (the bite range / vertical reach check), and
// what happens when the target is lost (going to their last known position).
class TrexTargetingHelper
{
    private readonly JPOGTrexAI trexAI;

    /// <summary>
    /// With default settings, these numbers decide chase, bite and give-up timing.
    /// </summary>
    private readonly float attackRange = 8f;
    private readonly float maxBiteHeight = 6f;
    private readonly float maxBiteDepth = 2f;
    private readonly float maxSearchTime = 20f;
    private readonly float navMeshSnapRadius = 3f;
    private readonly float maxUnreachableTime = 5f;
    /// <summary>
    /// Reused for every path query to avoid allocating a new path each call.
    /// </summary>
    private readonly NavMeshPath path = new();

    /// <summary>
    /// -1 means the target is currently reachable, or there is no target.
    /// </summary>
    private float unreachableSince = -1f;
    private int visionRangeChase = 50;

    public bool IsMovingTowardsLastKnownPosition { get; private set; }
    public Vector3 LastKnownPosition { get; private set; }
    public float TimeSinceLostPlayer { get; private set; }

    // True once the Trex has been heading to the last known position for too long; the state
    // machine uses that to give up and go back to normal roaming rather than travel forever.
    public bool HasSearchTimedOut => TimeSinceLostPlayer >= maxSearchTime;

    // True once the target has been continuously unreachable for longer than maxUnreachableTime,
    // so the state machine can drop a target no matter where it is (sky, another floor)
    // instead of staying in the chase state forever.
    public bool HasBeenUnreachableTooLong => unreachableSince >= 0f && Time.time - unreachableSince >= maxUnreachableTime;

    /// <summary>
    /// Default 50 m; replaced by Configure.
    /// </summary>
    public int VisionRangeChase => visionRangeChase;

    public float AttackRange => attackRange;

    public TrexTargetingHelper(JPOGTrexAI trexAI)
    {
        this.trexAI = trexAI;
    }

    [Conditional("DEBUG")]
    void LogIfDebugBuild(string text)
    {
        Plugin.Logger.LogInfo(text);
    }

    public void Configure(int visionRangeChase)
    {
        this.visionRangeChase = visionRangeChase;
    }

    // Called every update while the Trex is out heading to its last known position.
    public void Tick(float deltaTime)
    {
        // The search time only advances while heading to the last known position.
        if (IsMovingTowardsLastKnownPosition) TimeSinceLostPlayer += deltaTime;
    }

    public void ResetLostPlayer()
    {
        IsMovingTowardsLastKnownPosition = false;
        TimeSinceLostPlayer = 0f;
        unreachableSince = -1f;
    }

    // A target is reachable when it is either within bite reach right now, or actually pathable.
    public bool IsPlayerReachable(PlayerControllerB player)
    {
        // The bite-reach test short-circuits the path calculation.
        return IsWithinBiteReach(player) || IsReachableByPath(player);
    }

    // Snap the player's own position to the nearest navigable point and ask the NavMesh for a
    // complete path to it.
    public bool IsReachableByPath(PlayerControllerB player)
    {
        // The snap is limited to 3 m and the agent's own area mask.
        if (!NavMesh.SamplePosition(player.transform.position, out NavMeshHit navHit, navMeshSnapRadius,
                trexAI.agent.areaMask))
            return false; // Player is not on or near the navigable mesh (e.g. up on a ledge)

        // A partial path counts as unreachable.
        return trexAI.agent.CalculatePath(navHit.position, path) && path.status == NavMeshPathStatus.PathComplete;
    }

    // The basic criteria for a new target: targetable, not in the ship, and reachable.
    public bool IsValidNewTarget(PlayerControllerB player)
    {
        return trexAI.PlayerIsTargetable(player) &&
               !player.isInHangarShipRoom &&
               IsPlayerReachable(player);
    }

    // Keeps track of how long the target has been unreachable, resetting the moment it isn't.
    public void UpdateUnreachableTimer()
    {
        // No target, or a reachable one, clears the timer.
        if (trexAI.targetPlayer == null || IsPlayerReachable(trexAI.targetPlayer))
        {
            unreachableSince = -1f;
            return;
        }

        // Only the first unreachable update stamps the time, so the span is continuous.
        if (unreachableSince < 0f) unreachableSince = Time.time;
    }

    // A player is within bite reach if they are not too far above or below the Trex,
    // and within its attack range.
    bool IsWithinBiteReach(PlayerControllerB player)
    {
        // Reach is up to 6 m above and 2 m below, within 8 m in 3D. Example: 5 m up and 6 m across
        // gives about 7.8 m, which is in reach.
        float verticalDifference = player.transform.position.y - trexAI.transform.position.y;
        return verticalDifference <= maxBiteHeight &&
               verticalDifference >= -maxBiteDepth &&
               Vector3.Distance(trexAI.transform.position, player.transform.position) <= attackRange;
    }

    // Picks the closest player with an unobstructed line of sight (preferring long range first,
    // then falling back to short range "sense" range).
    public bool FoundClosestPlayerInRange(float range = 15f, float senseRange = 5f)
    {
        trexAI.TargetClosestPlayer(
            requireLineOfSight: true, // first pass: long range, must be seen
            viewWidth: 60f
        );

        // No target: close sense only. This is strictly closer range so that a player who is
        // REALLY close can be detected if that otherwise fails.
        if (trexAI.targetPlayer == null)
        {
            trexAI.TargetClosestPlayer(
                requireLineOfSight: false,
                viewWidth: 70f
            );
            // The tighter range only applies when the first, sight-based pass found nobody.
            range = senseRange;
        }

        // Very discriminate checks.
        if (trexAI.targetPlayer != null &&
            Vector3.Distance(trexAI.transform.position, trexAI.targetPlayer.transform.position) < range &&
            !trexAI.targetPlayer.isInHangarShipRoom &&
            IsPlayerReachable(trexAI.targetPlayer))
        {
            return true;
        }

        // Any failed check clears the target, so a false result never leaves a stale one.
        trexAI.targetPlayer = null;
        return false;
    }

    public bool IsTargetTargetable()
    {
        // With no target this returns true.
        if (trexAI.targetPlayer != null && !trexAI.PlayerIsTargetable(trexAI.targetPlayer))
        {
            return false;
        }

        return true;
    }

    // Used to transition from chase state to grab state when the player is super close.
    // False if there is no target yet or not yet in grab range.
    public bool IsInGrabRange()
    {
        return trexAI.targetPlayer != null && IsWithinBiteReach(trexAI.targetPlayer);
    }

    public bool IsTargetLostFromSight()
    {
        if (trexAI.targetPlayer == null)
            return false;

        Vector3 lastKnownPos = trexAI.targetPlayer.transform.position;
        // Both conditions are needed: beyond visionRangeChase and without line of sight.
        return Vector3.Distance(trexAI.transform.position, lastKnownPos) > visionRangeChase &&
               !trexAI.CheckLineOfSightForPosition(lastKnownPos, 45f);
    }

    // Lost contact of player; go for last known position
    public void StartMovingToLastKnownPosition()
    {
        if (trexAI.targetPlayer == null)
            return;

        // The position is recorded before the target is cleared; the order matters.
        LastKnownPosition = trexAI.targetPlayer.transform.position;
        trexAI.targetPlayer = null;
        IsMovingTowardsLastKnownPosition = true;
        TimeSinceLostPlayer = 0f;
        trexAI.SetDestinationToPosition(LastKnownPosition);
    }

    public bool ReachedLastKnownPosition()
    {
        // Arrival is within 10 m in 3D. The flag is cleared, so this reports true only once.
        if (IsMovingTowardsLastKnownPosition && Vector3.Distance(trexAI.transform.position, LastKnownPosition) < 10f)
        {
            IsMovingTowardsLastKnownPosition = false;
            return true;
        }

        return false;
    }
}
