/*
 * Builds a Trex test scene from the lines of a scenario and then drives it one fixed frame at a
 * time. Load resets the engine loop and creates the plug-in and the game singletons. It then
 * passes each non-empty line to Add, which fills in the players, enemies, boxes, AI nodes and the
 * Trex. Only after every line is read does Load wire the player list, the local player, the nodes
 * and the outside flag into the Trex, so these lines may come in any order. Step moves the
 * walkers, runs one engine frame and then delivers the Trex's enemy collisions and delayed bite
 * contacts. Status and ToeHeight read the result back for reporting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace JPOGTrex.Example {
    // The host's part: loads the plug-in as the mod loader does, builds the scene of a scenario as the game
    // does (with a blank placeholder of the Trex prefab), and steps frames as the engine does, standing in
    // for its collision system and the Trex's animator too.
    internal sealed class TrexScene {
        /// <summary>
        /// RunFor turns seconds into frames of this length, so 1.5 seconds runs 75 calls to Step.
        /// </summary>
        public const float FrameTime = 0.02f;
        // After an enemy bite trigger is set, its contact event comes this much later.
        public const float BiteContactDelay = 0.4f;
        /// <summary>
        /// Step watches these two triggers: setting either one schedules a single bite contact.
        /// </summary>
        private static readonly string[] AttackTriggers = { "attackEnemyHigh", "attackEnemyLow" };
        /// <summary>
        /// These are the layers that Box gives to ground and wall lines, so ToeHeight's linecast
        /// only ever hits those boxes.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("Terrain", "Room");
        /// <summary>
        /// Enemies, the Trex body and its bite zone all share this layer, so the overlap in Step
        /// also finds the enemy itself; the root check there keeps only the Trex's colliders.
        /// </summary>
        private static readonly int EnemiesMask = LayerMask.GetMask("Enemies");

        // Players and enemies walk at their velocity while alive.
        private readonly List<(Transform body, Vector3 velocity, Func<bool> alive)> walkers =
            new List<(Transform, Vector3, Func<bool>)>();
        /// <summary>
        /// Load passes these to the Trex as allAINodes, in the order the lines appear and numbered
        /// by that order.
        /// </summary>
        private readonly List<GameObject> nodes = new List<GameObject>();
        /// <summary>
        /// Copied to Trex.isOutside only after all lines are read.
        /// </summary>
        private bool outside;
        /// <summary>
        /// A value of -1 means no contact is pending; otherwise it holds the Time.time at which the
        /// contact fires.
        /// </summary>
        private float biteContactAt = -1f;

        public JPOGTrexAI Trex { get; private set; } = null!;
        public List<PlayerControllerB> Players { get; } = new List<PlayerControllerB>();
        public List<EnemyAI> Enemies { get; } = new List<EnemyAI>();
        /// <summary>
        /// Stays at 60 unless a seconds line sets another value.
        /// </summary>
        public float Seconds { get; private set; } = 60f;

        // Lines of a scenario file; see README.md for the format.
        public static TrexScene Load(IEnumerable<string> lines) {
            EngineLoop.Reset();
            // The plug-in is created before the singletons and the Trex so that its config is
            // bound by the time JPOGTrexAI.Start reads Plugin.BoundConfig.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            StartOfRound.Instance = new StartOfRound();
            RoundManager.Instance = new RoundManager();
            GameNetworkManager.Instance = new GameNetworkManager();
            TimeOfDay.Instance = new TimeOfDay();

            var scene = new TrexScene();
            int lineNumber = 0;
            foreach (string line in lines) {
                lineNumber++;
                // Text after '#' is dropped, and splitting with a null separator array splits on
                // whitespace; for example "trex 0 0 0 90  # start" gives the five words trex, 0,
                // 0, 0 and 90.
                string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Skipped lines still advance lineNumber, so error messages give the line's
                // position in the file.
                if (words.Length == 0) continue;
                try {
                    scene.Add(words);
                } catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException) {
                    // IndexOutOfRange comes from a line with too few words, ArgumentException from
                    // an unknown enum name, and FormatException from a bad number or an unknown
                    // keyword; all of them become one message that names the line.
                    throw new FormatException($"scenario line {lineNumber}: {line.Trim()}");
                }
            }
            // This check runs after the last line, so a trex or player line may appear anywhere in
            // the file.
            if (scene.Trex == null || scene.Players.Count == 0) {
                throw new FormatException("a scenario needs a trex line and at least one player line");
            }

            StartOfRound.Instance.allPlayerScripts = scene.Players.ToArray();
            // The first player line becomes the local player.
            GameNetworkManager.Instance.localPlayerController = scene.Players[0];
            scene.Trex.allAINodes = scene.nodes.ToArray();
            scene.Trex.isOutside = scene.outside;
            return scene;
        }

        /// <summary>
        /// The first word picks the kind of line, and each vector takes the next three numbers. For
        /// example, "enemy Name x y z vx vy vz Size hp" puts the size at words[8] and the hp at
        /// words[9]; "player x y z vx vy vz ship" marks that player as being in the ship.
        /// </summary>
        private void Add(string[] words) {
            switch (words[0]) {
                case "seconds": Seconds = Number(words, 1); break;
                case "seed": StartOfRound.Instance.randomMapSeed = int.Parse(words[1], CultureInfo.InvariantCulture); break;
                case "weather": TimeOfDay.Instance.currentLevelWeather = Enum.Parse<LevelWeatherType>(words[1]); break;
                // Only the exact word "1" makes the scene outside.
                case "outside": outside = words[1] == "1"; break;
                case "ground": Box("Ground", "Terrain", words); break;
                case "wall": Box("Wall", "Room", words); break;
                case "node": nodes.Add(new GameObject($"AINode {nodes.Count}") { transform = { position = Vector(words, 1) } }); break;
                case "trex": Trex = CreateTrex(Vector(words, 1), Number(words, 4)); break;
                case "player": AddPlayer(Vector(words, 1), Vector(words, 4), words.Length > 7 && words[7] == "ship"); break;
                case "enemy": AddEnemy(words[1], Vector(words, 2), Vector(words, 5), Enum.Parse<NavSizeLimit>(words[8]),
                    (int)Number(words, 9)); break;
                // Load wraps this in a message that names the line.
                default: throw new FormatException();
            }
        }

        // One frame: the players and enemies walk, the engine runs the frame, then collisions and bite contacts.
        public void Step() {
            // The alive check runs every frame, so a player or enemy stops walking from the frame
            // it dies.
            foreach ((Transform body, Vector3 velocity, Func<bool> alive) in walkers) {
                if (alive()) body.position += velocity * FrameTime;
            }
            EngineLoop.Step(FrameTime);

            // The Where is evaluated lazily, so an enemy that dies from an earlier enemy's
            // collision in the same frame is skipped.
            foreach (EnemyAI enemy in Enemies.Where(e => !e.isEnemyDead)) {
                Collider body = enemy.GetComponent<Collider>()!;
                // The sphere has radius 1 and sits 1 m above the enemy's origin, at the same
                // centre as the sphere collider that AddEnemy gives it.
                if (Physics.OverlapSphere(enemy.transform.position + Vector3.up, 1f, EnemiesMask)
                    .Any(c => c.transform.root == Trex.transform)) {
                    Trex.OnCollideWithEnemy(body, enemy);
                }
            }

            Animator animator = Trex.creatureAnimator;
            // Only one contact is pending at a time. A trigger first seen at t = 3.00 fires the
            // contact on the first frame with Time.time of 3.40 or more. Both triggers are reset
            // before the contact so the same bite is not scheduled again, while a trigger set
            // during the contact starts a new delay.
            if (biteContactAt < 0f && AttackTriggers.Any(animator.GetBool)) {
                biteContactAt = Time.time + BiteContactDelay;
            } else if (biteContactAt >= 0f && Time.time >= biteContactAt) {
                biteContactAt = -1f;
                foreach (string trigger in AttackTriggers) animator.ResetTrigger(trigger);
                Trex.OnEnemyBiteContact();
            }
        }

        public void RunFor(float seconds) {
            // A zero or negative length runs no frames.
            for (int frame = (int)Math.Round(seconds / FrameTime); frame > 0; frame--) Step();
        }

        public string Status() {
            PlayerControllerB? target = Trex.targetPlayer;
            return $"t={Time.time,5:0.0}s {Trex.CurrentState,-13} at {Trex.transform.position} speed {Trex.agent.velocity.magnitude:0.0}" +
                $" suspicion {Trex.Suspicion.SuspicionLevel:0}/{Trex.Suspicion.MaxSuspicionLevel:0}" +
                $" target {(target == null ? "-" : target.name)}" +
                $" dead {Players.Count(p => p.isPlayerDead)}/{Players.Count} eaten {Trex.Feeding.PlayersEaten}" +
                $" toes L {Toe("L")} R {Toe("R")}" +
                string.Concat(Enemies.Select(e => $" | {e.enemyType.enemyName} hp {e.enemyHP}"));
        }

        // How high a hind toe stands over the ground beneath it, and that ground's height.
        public float ToeHeight(string side, out float groundHeight) {
            // This path matches the bones that CreateTrex builds, so Find returns null only for a
            // side other than "L" or "R".
            Vector3 toe = Trex.transform.Find($"TRex/Scene_Root/D/D_Thigh.{side}/D_Calf.{side}/D_HorseLink.{side}/D_Foot.{side}/D_Toe0.{side}")!.position;
            // The line runs from 2 m above the toe to 5 m below it and ignores triggers, so ground
            // outside that span gives NaN for both the ground height and the result.
            bool grounded = Physics.Linecast(toe + Vector3.up * 2f, toe + Vector3.down * 5f, out RaycastHit ground, GroundMask,
                QueryTriggerInteraction.Ignore);
            groundHeight = grounded ? ground.point.y : float.NaN;
            return toe.y - groundHeight;
        }

        private string Toe(string side) {
            float height = ToeHeight(side, out float groundHeight);
            // Adding 0.0 turns a rounded -0 into 0, so the output never shows "-0.00".
            return $"{Math.Round(height, 2) + 0.0:0.00} over {Math.Round(groundHeight, 2) + 0.0:0.00}";
        }

        /// <summary>
        /// A line of the form "ground x y z sx sy sz" gives the box's centre and its full size.
        /// </summary>
        private void Box(string name, string layer, string[] words) {
            var box = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            box.transform.position = Vector(words, 1);
            box.AddComponent<BoxCollider>().size = Vector(words, 4);
        }

        private void AddPlayer(Vector3 position, Vector3 velocity, bool inShip) {
            var body = new GameObject($"Player {Players.Count}") { layer = LayerMask.NameToLayer("Player") };
            body.transform.position = position;
            BoxCollider collider = body.AddComponent<BoxCollider>();
            // This makes a collider 1.8 m tall that stands on the player's origin.
            collider.center = new Vector3(0f, 0.9f, 0f);
            collider.size = new Vector3(0.6f, 1.8f, 0.6f);
            PlayerControllerB player = body.AddComponent<PlayerControllerB>();
            // The id equals the player's index in allPlayerScripts, which is how the kill RPCs
            // look players up.
            player.playerClientId = (ulong)Players.Count;
            player.isInHangarShipRoom = inShip;
            // The camera sits at an eye height of 1.6 m.
            player.gameplayCamera = Child(body.transform, "Camera", new Vector3(0f, 1.6f, 0f)).gameObject.AddComponent<Camera>();
            Players.Add(player);
            // The lambda keeps this player, so each walker checks its own death.
            walkers.Add((body.transform, velocity, () => !player.isPlayerDead));
        }

        private void AddEnemy(string name, Vector3 position, Vector3 velocity, NavSizeLimit size, int hp) {
            var body = new GameObject(name) { layer = LayerMask.NameToLayer("Enemies") };
            body.transform.position = position;
            // The collider is centred 1 m up, where Step's overlap test is also centred.
            body.AddComponent<SphereCollider>().center = Vector3.up;
            EnemyAI enemy = body.AddComponent<EnemyAI>();
            enemy.enemyType = new EnemyType { enemyName = name, SizeLimit = size };
            enemy.enemyHP = hp;
            Enemies.Add(enemy);
            walkers.Add((body.transform, velocity, () => !enemy.isEnemyDead));
        }

        // The blank placeholder of the Trex prefab: agent, animator, AI, the child transforms it uses and a
        // bare rig of the bones that the foot IK looks for.
        private static JPOGTrexAI CreateTrex(Vector3 position, float yaw) {
            var body = new GameObject("JPOGTrex") { layer = LayerMask.NameToLayer("Enemies") };
            body.transform.position = position;
            // The yaw is in degrees about the vertical axis.
            body.transform.rotation = Quaternion.Euler(new Vector3(0f, yaw, 0f));
            BoxCollider collider = body.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 2.5f, 0f);
            collider.size = new Vector3(5f, 4f, 5f);
            NavMeshAgent agent = body.AddComponent<NavMeshAgent>();
            // JPOGTrexAI.Start takes agent.speed as its roaming speed, so the Trex roams at 5.
            agent.speed = 5f;
            agent.acceleration = 10f;
            Animator animator = body.AddComponent<Animator>();

            JPOGTrexAI trex = body.AddComponent<JPOGTrexAI>();
            trex.enemyType = new EnemyType { enemyName = "JPOGTrex" };
            trex.creatureAnimator = animator;
            trex.eye = Child(body.transform, "Eye", new Vector3(0f, 4f, 3.5f));
            trex.mouthGrip = Child(body.transform, "MouthGrip", new Vector3(0f, 2.2f, 5f));
            trex.turnCompass = Child(body.transform, "TurnCompass", Vector3.zero);
            Transform biteZone = Child(body.transform, "MouthBiteZone", new Vector3(0f, 1.5f, 5f));
            // The bite zone shares the Enemies layer with the body, and its root is still the
            // Trex, so Step's overlap accepts it too.
            biteZone.gameObject.layer = body.layer;
            trex.mouthBiteZone = biteZone.gameObject.AddComponent<SphereCollider>();
            trex.mouthBiteZone.radius = 1.5f;
            trex.mouthBiteZone.isTrigger = true;

            // Summing the local offsets from D (which sits 3 m up) along thigh, calf, horse link,
            // foot and toe gives (-0.6, -3.0, 0.5) on the left. As built, the left toe therefore
            // stands at the body's own height, 0.5 m forward and 0.6 m to the left.
            Transform hips = Child(Child(Child(body.transform, "TRex", Vector3.zero), "Scene_Root", Vector3.zero), "D",
                new Vector3(0f, 3f, 0f));
            foreach ((string side, float x) in new[] { ("L", -0.6f), ("R", 0.6f) }) {
                Transform calf = Child(Child(hips, $"D_Thigh.{side}", new Vector3(x, 0f, 0f)), $"D_Calf.{side}",
                    new Vector3(0f, -1.2f, 1.1f));
                Transform foot = Child(Child(calf, $"D_HorseLink.{side}", new Vector3(0f, -1.3f, -1.1f)), $"D_Foot.{side}",
                    new Vector3(0f, -0.4f, 0f));
                Child(foot, $"D_Toe0.{side}", new Vector3(0f, -0.1f, 0.5f));
            }
            return trex;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition) {
            Transform child = new GameObject(name).transform;
            // Passing false keeps the local position given next rather than the world position.
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        /// <summary>
        /// Parsing with the invariant culture reads "1.5" the same way whatever the machine's
        /// locale is.
        /// </summary>
        private static float Number(string[] words, int index) => float.Parse(words[index], CultureInfo.InvariantCulture);

        private static Vector3 Vector(string[] words, int index) =>
            new Vector3(Number(words, index), Number(words, index + 1), Number(words, index + 2));
    }
}
