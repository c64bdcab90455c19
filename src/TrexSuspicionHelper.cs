using System.Diagnostics;
using GameNetcodeStuff;
using UnityEngine;

namespace JPOGTrex;

// The Trex is not blind: it keeps an eye on moving players.
// Each seen moving player builds suspicion up towards max suspicion, which it then acts on.
class TrexSuspicionHelper
{
    /// <summary>
    /// The suspicion numbers live here; the server RPCs that feed them are on the AI.
    /// </summary>
    private readonly JPOGTrexAI trexAI;

    private float increaseRate;
    private float decreaseRate;
    private float decreaseInterval;
    private float lastSuspicionDecreaseTime;

    // Local sight check state
    private float localPlayerTurnDistance;
    /// <summary>
    /// Starts at 0, so the first tick runs a check immediately.
    /// </summary>
    private float localSightCheckTimer;
    private float lastSightLogTime;
    private readonly float foggyVisionRange = 30f;
    private readonly float proximitySightRange = 3f;

    // The Trex is not blind - it keeps an eye on moving players
    // This manages the suspicion state machine

    public float SuspicionLevel { get; private set; }
    public float MaxSuspicionLevel { get; private set; }

    // The most recent player it has caught moving,
    // null if it hasn't seen anyone since it was last taken.
    public PlayerControllerB? MovingPlayer { get; private set; }

    public TrexSuspicionHelper(JPOGTrexAI trexAI)
    {
        this.trexAI = trexAI;
    }

    [Conditional("DEBUG")]
    void LogIfDebugBuild(string text)
    {
        Plugin.Logger.LogInfo(text);
    }

    public void Configure(float maxSuspicionLevel, float increaseRate, float decreaseRate, float decreaseInterval)
    {
        MaxSuspicionLevel = maxSuspicionLevel;
        this.increaseRate = increaseRate;
        this.decreaseRate = decreaseRate;
        this.decreaseInterval = decreaseInterval;
    }

    // Manual suspicion setters.
    public void SetPercent(float percent)
    {
        // Percent of max, e.g. max 40 and percent 25 gives 10. It is not clamped.
        SuspicionLevel = MaxSuspicionLevel / 100f * percent;
    }

    public void SetMax()
    {
        SuspicionLevel = MaxSuspicionLevel;
    }

    public void OnPlayerSeenMoving(int playerId)
    {
        MovingPlayer = StartOfRound.Instance.allPlayerScripts[playerId];
        // Clamped to 0..MaxSuspicionLevel. Refreshing the decrease timestamp makes decay wait a
        // full interval after the latest sighting.
        SuspicionLevel = Mathf.Clamp(SuspicionLevel + increaseRate, 0, MaxSuspicionLevel);
        lastSuspicionDecreaseTime = Time.time;
    }

    public void DecreaseSuspicion()
    {
        // Decays by at most one step per interval, never below 0.
        if (Time.time - lastSuspicionDecreaseTime >= decreaseInterval)
        {
            SuspicionLevel = Mathf.Clamp(SuspicionLevel - decreaseRate, 0, MaxSuspicionLevel);
            lastSuspicionDecreaseTime = Time.time;
        }
    }

    public bool TryTakeMovingPlayer(out PlayerControllerB? player)
    {
        // If it has not seen a moving player yet, or suspicion has not reached its maximum,
        // the moving player is not handed over.
        player = MovingPlayer;
        if (MovingPlayer == null || SuspicionLevel < MaxSuspicionLevel) return false;

        // Only the handover clears MovingPlayer; suspicion is left as it is.
        MovingPlayer = null;
        return true;
    }

    // Watches the local player directly and relays a moving player in sight onto the
    // server's normal suspicion path (IncreaseSuspicionServerRpc). The check runs once
    // every AI interval.
    public void TickLocalSightCheck(float deltaTime)
    {
        // Counts down by AIIntervalTime, so the check rate does not depend on frame rate.
        localSightCheckTimer -= deltaTime;
        if (localSightCheckTimer <= 0f)
        {
            localSightCheckTimer = trexAI.AIIntervalTime;
            CheckLocalPlayerMovingInSight();
        }
    }

    void CheckLocalPlayerMovingInSight()
    {
        PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
        // Runs on every client for its own player only; dead players and players in the ship room
        // are skipped.
        if (localPlayer == null || localPlayer.isPlayerDead || localPlayer.isInHangarShipRoom) return;

        bool inSight = CanSeePlayer(localPlayer, out string notSeenReason);
        // Movement is only sampled while in sight. This also keeps the turn accumulator from
        // growing out of sight.
        bool moving = inSight && CheckIfPlayerIsMoving(localPlayer);

        if (moving)
            trexAI.IncreaseSuspicionServerRpc((int)localPlayer.playerClientId);

        LogSightCheck(localPlayer, inSight, moving, notSeenReason);
    }

    // A per-player sight check (PlayerIsTargetable, distance vs. vision range/width,
    // Linecast occlusion) against just the local player, so it can say which check failed.
    bool CanSeePlayer(PlayerControllerB player, out string notSeenReason)
    {
        if (!trexAI.PlayerIsTargetable(player))
        {
            notSeenReason = "not targetable";
            return false;
        }

        Vector3 eyePos = trexAI.eye.position;
        Vector3 playerPos = player.gameplayCamera.transform.position;

        // Outside in fog it can't see as far.
        float visionRange = trexAI.VisionRangeLength;
        // In fog, and only outdoors, range is capped at 30 m unless the enemy type sees through
        // fog.
        if (trexAI.isOutside && !trexAI.enemyType.canSeeThroughFog &&
            TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Foggy)
            visionRange = Mathf.Min(visionRange, foggyVisionRange);

        float distance = Vector3.Distance(eyePos, playerPos);
        if (distance >= visionRange)
        {
            notSeenReason = $"too far ({distance:0}/{visionRange:0} m)";
            return false;
        }

        float angle = Vector3.Angle(trexAI.eye.forward, playerPos - eyePos);

        // Player is within its own body, regardless of where the head is looking (eye.forward)
        // it can sense the player (Proximity)
        bool proximityDetection = Vector3.Distance(trexAI.transform.position, player.transform.position)
            < proximitySightRange;

        // The angle is measured from eye.forward, so VisionRangeWidth acts as a half-angle: 60
        // admits a 120° cone. Proximity within 3 m skips only this test, not occlusion.
        if (angle >= trexAI.VisionRangeWidth && !proximityDetection)
        {
            notSeenReason = $"outside its view ({angle:0}/{trexAI.VisionRangeWidth} degrees)";
            return false;
        }

        // Casts both ways because a Unity ray misses colliders it starts inside and back faces of
        // meshes. An occluder is caught from either side.
        if (Physics.Linecast(eyePos, playerPos, out RaycastHit hit, StartOfRound.Instance.collidersRoomDefaultAndFoliage,
            QueryTriggerInteraction.Ignore) ||
            Physics.Linecast(playerPos, eyePos, out hit, StartOfRound.Instance.collidersRoomDefaultAndFoliage,
            QueryTriggerInteraction.Ignore))
        {
            notSeenReason = $"view blocked by {hit.collider.name} " +
                            $"(layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}, " +
                            $"part of {hit.collider.transform.root.name})";
            return false;
        }

        notSeenReason = "";
        return true;
    }

    [Conditional("DEBUG")]
    void LogSightCheck(PlayerControllerB localPlayer, bool inSight, bool moving, string notSeenReason)
    {
        // Rate-limited to once per second; this runs every AIIntervalTime.
        if (Time.time - lastSightLogTime < 1f) return;
        lastSightLogTime = Time.time;

        string verdict = inSight ? $"seen, moving = [{moving}]" : "not seen: " + notSeenReason;
    }

    // Like EnemyAI.CheckIfPlayerIsMoving: looking around while close by, emoting, or
    // very recent movement all count.
    bool CheckIfPlayerIsMoving(PlayerControllerB playerToCheck)
    {
        // Look movement adds up across checks and is only spent once the player is within 10 m.
        localPlayerTurnDistance += StartOfRound.Instance.playerLookMagnitudeThisFrame;
        if (localPlayerTurnDistance > 0.1f &&
            Vector3.Distance(playerToCheck.transform.position, trexAI.transform.position) < 10f)
        {
            localPlayerTurnDistance = 0f;
            return true;
        }
        if (playerToCheck.performingEmote) return true;
        // Real time, compared against the local player's last personal movement; the 0.25 s window
        // counts as moving.
        if (Time.realtimeSinceStartup - StartOfRound.Instance.timeAtMakingLastPersonalMovement < 0.25f) return true;
        return playerToCheck.timeSincePlayerMoving < 0.05f;
    }
}
