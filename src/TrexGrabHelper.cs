using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using UnityEngine;
using Random = System.Random;

namespace JPOGTrex;

// All of the things involved in grabbing and killing the player.
// Not the suspicion system though.
class TrexGrabHelper
{
    /// <summary>
    /// The owning AI supplies the random source, RPCs, coroutines and the NavMeshAgent; this helper
    /// only keeps grab state.
    /// </summary>
    private readonly JPOGTrexAI trexAI;

    /// <summary>
    /// Players already sent a kill RPC during the current grab check window. Cleared when a new
    /// window opens, so one bite never sends two kills for the same player.
    /// </summary>
    private readonly List<int> hitPlayerIds = new();
    private Coroutine? grabCheckCoroutine;

    // Length of the state before the KillPlayer state.
    private readonly float grabDuration = 1.2f;

    // Death animations the grab randomly selects between,
    // with the following probabilities:
    private const int NormalDeathAnimation = 0;
    private const int HeadBurstDeathAnimation = 1;
    private const int SlicedInHalfDeathAnimation = 7;

    private const int PlayerLayerMask = 8;

    private readonly double slicedInHalfChance = 0.15;
    private readonly double headBurstChance = 0.05;

    private readonly float grabCooldown = 4.0f;

    // Every character we are killing right now... in essence
    private readonly HashSet<int> playersBeingKilled = new();
    /// <summary>
    /// Counts overlapping kill coroutines, so InKillAnimation stays true until the last one ends.
    /// </summary>
    private int activeKills;

    // Time at which the last successful hit connected. -100.0f means: never / a long time ago.
    private float lastHitTime = -100.0f;

    // Set to true when the grab/bite hit connects (via animation event).
    // Consumed by the state machine to transition BeginningGrab -> ChasingTarget,
    // without the consumer knowing about animation event internals.
    private bool hitConnect;

    public bool BeginningGrab { get; private set; }
    public bool InGrabAttack { get; private set; }
    public bool InKillAnimation => activeKills > 0;

    public const float MouthBiteRadius = 1.5f;

    // True while the TRex is busy with anything grab-related.
    public bool IsBusy => BeginningGrab || InGrabAttack || InKillAnimation;

    // True once enough time has passed since the last successful grab/bite to allow another one.
    public bool CanGrab => Time.time - lastHitTime >= grabCooldown;

    // Number of consecutive grab attempts that did not land on a player (reset on a successful hit).
    public int ConsecutiveMisses { get; private set; }

    /// <summary>
    /// The helper holds no state of its own until StartGrab or an animation event drives it.
    /// </summary>
    public TrexGrabHelper(JPOGTrexAI trexAI)
    {
        this.trexAI = trexAI;
    }

    /// <summary>
    /// The call and its argument are removed entirely from non-DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    void LogIfDebugBuild(string text)
    {
        Plugin.Logger.LogInfo(text);
    }

    // Called by the state when entering BeginningGrab
    public void StartGrab()
    {
        BeginningGrab = true;
        trexAI.StartCoroutine(BeginGrab());
    }

    // Returns true (once) if the grab/bite hit connected since the last check; resets the flag.
    public bool ConsumeHitConnect()
    {
        // One-shot: a second call returns false until OnHitConnected sets the flag again.
        if (!hitConnect) return false;
        hitConnect = false;
        return true;
    }

    // Called when the grab/bite hit connects
    public void OnHitConnected()
    {
        hitConnect = true;
        // Starts the grabCooldown. Because lastHitTime begins at -100, CanGrab is already true
        // before the first hit.
        lastHitTime = Time.time;
        ConsecutiveMisses = 0;
    }

    // Called when a finished grab/bite did not land
    public void RegisterMiss()
    {
        ConsecutiveMisses++;
    }

    // Called when the target is lost
    public void ResetMisses()
    {
        ConsecutiveMisses = 0;
    }

    // Called by an animation event
    public void OnStartGrabCheck()
    {
        hitPlayerIds.Clear();
        InGrabAttack = true;

        // Stops any check still running, so two loops never poll the bite zone at once.
        if (grabCheckCoroutine != null) trexAI.StopCoroutine(grabCheckCoroutine);
        grabCheckCoroutine = trexAI.StartCoroutine(CheckIfGrabHitDuringAnimation());
    }

    // Called by an animation event
    public void OnStopGrabCheck()
    {
        // Clearing this also ends CheckIfGrabHitDuringAnimation's loop on its next pass.
        InGrabAttack = false;
        if (grabCheckCoroutine != null)
        {
            trexAI.StopCoroutine(grabCheckCoroutine);
            grabCheckCoroutine = null;
        }
    }

    // to prevent heaps of kill animations on 1 player. return true means you can commence killing.
    public bool TryBeginKill(int playerId)
    {
        // HashSet.Add returns false for a duplicate, so only the first caller per player gets
        // true. The entry is removed in KillPlayer's finally, on the server only.
        return playersBeingKilled.Add(playerId);
    }

    public int ChooseDeathAnimation()
    {
        // Example: a roll below 0.15 gives sliced in half (15%), 0.15 to 0.20 gives head burst
        // (5%), and anything else gives normal (80%).
        double chance = trexAI.EnemyRandom.NextDouble();
        if (chance < slicedInHalfChance) return SlicedInHalfDeathAnimation;
        if (chance < slicedInHalfChance + headBurstChance) return HeadBurstDeathAnimation;
        return NormalDeathAnimation;
    }

    public void StartKill(int playerId, int deathAnimation)
    {
        trexAI.StartCoroutine(KillPlayer(playerId, deathAnimation));
    }

    // Hit detection done during the bite-check / kill animation
    void GrabAttackHitAnimation()
    {
        GetMouthSphere(out Vector3 mouthCenter, out float mouthRadius);

        Collider[] hitColliders = Physics.OverlapSphere(mouthCenter, mouthRadius, PlayerLayerMask);
        bool hittingSomeone = CheckBiteZone(hitColliders);

        // A hit is only reported through the server RPC; hitConnect itself is set by
        // OnHitConnected.
        if (hittingSomeone) trexAI.SetHitConnectToTrueServerRpc();
    }

    // Computes animation-specific bite zone. Fallback to radius at mouthTip if no zone assigned.
    public void GetMouthSphere(out Vector3 center, out float radius)
    {
        SphereCollider collider = trexAI.mouthBiteZone;
        if (collider == null)
        {
            center = trexAI.mouthGrip.position;
            radius = MouthBiteRadius;
            return;
        }

        Transform t = collider.transform;
        Vector3 scale = t.lossyScale;
        center = t.TransformPoint(collider.center);
        // A scaled sphere uses its largest absolute scale axis. Example: radius 0.5 with
        // lossyScale (2, 1, -3) gives 1.5.
        radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
    }

    // Returns whether there was a hit.
    bool CheckBiteZone(Collider[] hitColliders)
    {
        bool hit = false;

        foreach (Collider collider in hitColliders)
        {
            PlayerControllerB player =
                trexAI.MeetsStandardPlayerCollisionConditions(collider, inKillAnimation: false);

            if (player == null || player.isInHangarShipRoom)
            {
                continue;
            }

            int playerId = (int)player.playerClientId;
            // Skips players already hit during this grab check window.
            if (hitPlayerIds.Contains(playerId))
            {
                continue;
            }

            trexAI.ResetHitTimer();
            hit = true;
            trexAI.KillPlayerServerRpc(playerId);
            hitPlayerIds.Add(playerId);
        }

        return hit;
    }

    // is the player really close to the Trex ribs?
    // describes distance from TRex's spine and mouth to see how accurate our attack is.
    string DescribeDistances(PlayerControllerB player)
    {
        Vector3 playerPosition = player.transform.position;

        // spine distance
        Vector3 distanceFromCenter = playerPosition - trexAI.transform.position;

        // mouth distance
        GetMouthSphere(out Vector3 mouthCenter, out _);
        Vector3 distanceFromMouth = playerPosition - mouthCenter;

        // horizontal distance
        distanceFromCenter.y = 0;
        distanceFromMouth.y = 0;

        return $"distance from center = [{distanceFromCenter.magnitude:0.0}] from mouth = [{distanceFromMouth.magnitude:0.0}]";
    }

    IEnumerator BeginGrab()
    {
        // The check window opens before the animations are triggered and closes after grabDuration
        // (1.2 s). BeginningGrab is only cleared after that.
        trexAI.StartGrabCheckServerRpc();

        trexAI.DoAnimationServerRpc("grabPlayer", false);
        trexAI.DoAnimationServerRpc("grabbedPlayer", false);

        yield return new WaitForSeconds(grabDuration);

        trexAI.StopGrabCheckServerRpc();
        BeginningGrab = false;
    }

    // Continuously checks whether the mouth is lining up with players, and attacks, while the
    // grab animation is playing (see OnStartGrabCheck / OnStopGrabCheck).
    IEnumerator CheckIfGrabHitDuringAnimation()
    {
        while (InGrabAttack)
        {
            GrabAttackHitAnimation();
            yield return null;
        }

        // Clears the handle so OnStopGrabCheck does not stop a coroutine that has already
        // finished.
        grabCheckCoroutine = null;
    }

    // This person is dead now; play the kill animation for them and turn the Trex's body
    // while it feeds.
    IEnumerator KillPlayer(int playerId, int deathAnimation)
    {
        // Incremented before the try, so every exit path, including the early yield breaks, undoes
        // it in finally.
        activeKills++;
        try
        {
            if (trexAI.IsOwner)
            {
                // Only the owner may write to the NavMeshAgent.
                trexAI.agent.speed = Mathf.Clamp(trexAI.agent.speed, 0f, 2f);
            }

            PlayerControllerB killPlayer = StartOfRound.Instance.allPlayerScripts[playerId];
            if (killPlayer == null || killPlayer.isPlayerDead)
            {
                yield break;
            }

            // Only the client that owns the victim calls KillPlayer. The others wait below for the
            // dead body to appear.
            if (GameNetworkManager.Instance.localPlayerController == killPlayer)
            {
                killPlayer.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation, deathAnimation);
            }

            float startTime = Time.timeSinceLevelLoad;
            // Waits at most 2 s (level-load time) for the dead body.
            yield return new WaitUntil(() => killPlayer.deadBody != null || Time.timeSinceLevelLoad - startTime > 2.0f);

            if (killPlayer.deadBody == null)
            {
                // Timed out waiting for the dead body; unstick the player so they don't stay
                // attached to the enemy.
                killPlayer.inAnimationWithEnemy = null;
                if (trexAI.targetPlayer == killPlayer) trexAI.targetPlayer = null;
                yield break;
            }

            // body-in-mouth reveal + player vanish; see TrexFeedingHelper
            trexAI.Feeding.TakeBodyInMouth(playerId, deathAnimation != SlicedInHalfDeathAnimation);

            // Rotate for a bit -- nomnomnom
            startTime = Time.timeSinceLevelLoad;
            // The heading is computed once; the loop below then turns the body for 2 s on the
            // owner only.
            Quaternion rotateTo = Quaternion.Euler(new(
                0,
                RoundManager.Instance.YRotationThatFacesTheFarthestFromPosition(
                    trexAI.transform.position + Vector3.up * 0.6f,
                    25,
                    6
                ),
                0
            ));

            while (Time.timeSinceLevelLoad - startTime < 2.0f)
            {
                yield return null;

                if (trexAI.IsOwner)
                {
                    trexAI.transform.rotation =
                        Quaternion.RotateTowards(trexAI.transform.rotation, rotateTo, 60 * Time.deltaTime);
                }
            }
        } finally
        {
            // Runs even when KillPlayer returns early, so InKillAnimation and TryBeginKill both
            // recover.
            activeKills--;

            if (trexAI.IsServer) playersBeingKilled.Remove(playerId);
        }
    }
}
