// Stand-in for the game's own assembly: a plain enemy base (EnemyAI) that thinks once an AI interval, checks
// sight and targets from the scene and loses HP to hits; players that die and leave a body; the round's
// singletons; and the enums the plug-in names. Only the members the plug-in, its start and its tests call.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum NavSizeLimit { NoLimit, MediumSpaces, SmallSpaces }

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public enum CauseOfDeath { Unknown, Strangulation }

public class EnemyType {
    public string enemyName = "";
    public bool canSeeThroughFog;
    public NavSizeLimit SizeLimit;
}

public class EnemyAI : NetworkBehaviour {
    private float updateDestinationInterval;

    public EnemyType enemyType = new EnemyType();
    public PlayerControllerB? targetPlayer;
    public NavMeshAgent agent = null!;
    public Vector3 destination;
    public bool moveTowardsDestination;
    public Animator creatureAnimator = null!;
    public float stunNormalizedTimer;
    public GameObject[] allAINodes = new GameObject[0];
    public float AIIntervalTime = 0.2f;
    public Transform eye = null!;
    public bool isOutside;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public int currentBehaviourStateIndex;

    public virtual void Start() => agent = GetComponent<NavMeshAgent>()!;

    // The owner thinks once every AIIntervalTime.
    public virtual void Update() {
        if (isEnemyDead || !IsOwner) return;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval > 0f) return;
        updateDestinationInterval = AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval() {
        if (moveTowardsDestination) agent.SetDestination(destination);
    }

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    // With checkForPath, a point the agent has no complete path to is refused.
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) {
        if (checkForPath) {
            if (NavMesh.SamplePosition(position, out NavMeshHit hit, 1.75f, agent.areaMask)) position = hit.position;
            var path = new NavMeshPath();
            if (!agent.CalculatePath(position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        }
        moveTowardsDestination = true;
        destination = position;
        return true;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript) => playerScript != null && !playerScript.isPlayerDead;

    // Sets targetPlayer to the closest targetable player (seen from the eye, when asked), or to null.
    public bool TargetClosestPlayer(bool requireLineOfSight = false, float viewWidth = 70f) {
        targetPlayer = null;
        float closest = float.MaxValue;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts) {
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (!PlayerIsTargetable(player) || distance >= closest ||
                requireLineOfSight && !CheckLineOfSightForPosition(player.gameplayCamera.transform.position, viewWidth)) {
                continue;
            }
            closest = distance;
            targetPlayer = player;
        }
        return targetPlayer != null;
    }

    // In range, within width degrees of where the eye looks, and with no occluder between.
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60) =>
        Vector3.Distance(eye.position, objectPosition) < range &&
        Vector3.Angle(eye.forward, objectPosition - eye.position) < width &&
        !Physics.Linecast(eye.position, objectPosition, out _, StartOfRound.Instance.collidersRoomDefaultAndFoliage,
            QueryTriggerInteraction.Ignore);

    public PlayerControllerB? MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false) {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f) return null;
        PlayerControllerB? player = other.GetComponent<PlayerControllerB>();
        return player != null && PlayerIsTargetable(player) ? player : null;
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB? playerWhoHit = null,
        bool playHitSFX = false) {
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }

    // Called by the game's collision detection when another enemy touches this one.
    public virtual void OnCollideWithEnemy(Collider other, EnemyAI? collidedEnemy = null) { }
}

public class GrabbableObject : MonoBehaviour {
    public bool isHeldByEnemy;
}

public class DeadBodyInfo : MonoBehaviour {
    public Transform? attachedTo;
    public Rigidbody? attachedLimb;
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public bool matchPositionExactly;
    public GrabbableObject? grabBodyObject;
    public bool deactivated;
    public float speedMultiplier;

    // Only the body's look changes; the stand-in draws nothing.
    public void MakeCorpseBloody() { }

    public void DeactivateBody(bool setActive) => deactivated = !setActive;
}

public class StartOfRound {
    public static StartOfRound Instance { get; set; } = null!;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersRoomDefaultAndFoliage = LayerMask.GetMask("Default", "Room", "Colliders", "Foliage");
    public float playerLookMagnitudeThisFrame;
    public float timeAtMakingLastPersonalMovement = -100f;
    public int randomMapSeed;
}

public class RoundManager {
    public static RoundManager Instance { get; set; } = null!;

    // The yaw, in degrees, of the one of `resolution` evenly spaced directions that runs farthest unblocked.
    public float YRotationThatFacesTheFarthestFromPosition(Vector3 pos, float maxDistance = 25f, int resolution = 6) {
        float bestYaw = 0f, bestDistance = -1f;
        for (int i = 0; i < resolution; i++) {
            float yaw = 360f / resolution * i;
            Vector3 end = pos + Quaternion.Euler(new Vector3(0f, yaw, 0f)) * Vector3.forward * maxDistance;
            float distance = Physics.Linecast(pos, end, out RaycastHit hit, StartOfRound.Instance.collidersRoomDefaultAndFoliage,
                QueryTriggerInteraction.Ignore) ? hit.distance : maxDistance;
            if (distance > bestDistance) {
                bestDistance = distance;
                bestYaw = yaw;
            }
        }
        return bestYaw;
    }
}

public class GameNetworkManager {
    public static GameNetworkManager Instance { get; set; } = null!;

    public PlayerControllerB localPlayerController = null!;
}

public class TimeOfDay {
    public static TimeOfDay Instance { get; set; } = null!;

    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
}

namespace GameNetcodeStuff {
    public class PlayerControllerB : NetworkBehaviour {
        private Vector3 lastPosition;

        public ulong playerClientId;
        public bool isPlayerDead;
        public bool isInHangarShipRoom;
        public bool performingEmote;
        public float timeSincePlayerMoving = 100f;
        public Camera gameplayCamera = null!;
        public DeadBodyInfo? deadBody;
        public EnemyAI? inAnimationWithEnemy;

        private void Start() => lastPosition = transform.position;

        // A player who moved this frame is moving; the local player's movement also stamps the round's clock.
        private void Update() {
            timeSincePlayerMoving += Time.deltaTime;
            if (transform.position == lastPosition) return;
            lastPosition = transform.position;
            timeSincePlayerMoving = 0f;
            if (GameNetworkManager.Instance.localPlayerController == this) {
                StartOfRound.Instance.timeAtMakingLastPersonalMovement = Time.realtimeSinceStartup;
            }
        }

        // With spawnBody, the body is left where the player stood, with its limbs.
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0) {
            isPlayerDead = true;
            if (!spawnBody) return;
            deadBody = new GameObject($"{name} (body)").AddComponent<DeadBodyInfo>();
            deadBody.transform.position = transform.position;
            deadBody.grabBodyObject = deadBody.gameObject.AddComponent<GrabbableObject>();
            deadBody.bodyParts = new Rigidbody[6];
            for (int i = 0; i < deadBody.bodyParts.Length; i++) {
                var limb = new GameObject($"limb {i}");
                limb.transform.SetParent(deadBody.transform, false);
                deadBody.bodyParts[i] = limb.AddComponent<Rigidbody>();
            }
        }
    }
}
