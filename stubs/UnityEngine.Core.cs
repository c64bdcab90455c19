// Stand-in for UnityEngine's scene objects and frame loop: GameObject, Component, Transform, MonoBehaviour,
// coroutines, Time, Animator, Rigidbody and Camera, with only the members the plug-in, its start and its tests
// call. EngineLoop is the stand-in's own driver: the host steps frames through it in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public virtual string name { get; set; } = "";
    }

    public class GameObject : Object {
        private readonly List<Component> components = new List<Component>();
        public int layer;

        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // Awake runs as the component is added.
        public T AddComponent<T>() where T : Component, new() {
            T component = new T { gameObject = this };
            components.Add(component);
            if (component is Behaviour behaviour) EngineLoop.Add(behaviour);
            return component;
        }

        public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    /// <summary>
    /// Unlike Unity's Behaviour, this one has no enabled flag, so each behaviour added to a
    /// GameObject gets its Update and LateUpdate on every step of EngineLoop.
    /// </summary>
    public class Behaviour : Component { }

    public class Rigidbody : Component { }

    public class Camera : Behaviour { }

    // A real hierarchy: local position, rotation and scale compose into world space through the parents.
    public class Transform : Component {
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform? parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform? newParent, bool worldPositionStays) {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            // Unlike Unity, which with worldPositionStays also changes localScale to keep the
            // world scale, this stub restores only the world position and rotation and leaves
            // localScale as it was.
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point) {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point) {
            Vector3 local = Quaternion.Inverse(localRotation) *
                ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        // A path of child names separated by '/'; null when any step is missing.
        public Transform? Find(string path) {
            Transform? current = this;
            foreach (string step in path.Split('/')) {
                current = current?.children.FirstOrDefault(child => child.name == step);
            }
            return current;
        }

        public bool IsChildOf(Transform ancestor) {
            for (Transform? t = this; t != null; t = t.parent) {
                if (t == ancestor) return true;
            }
            return false;
        }
    }

    public class MonoBehaviour : Behaviour {
        public Coroutine StartCoroutine(IEnumerator routine) {
            var coroutine = new Coroutine(routine);
            EngineLoop.Run(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routine.Stop();
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitUntil : YieldInstruction {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    public sealed class Coroutine {
        private readonly IEnumerator routine;
        private int yieldedInFrame;
        private float resumeAt;
        private Func<bool>? until;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        internal bool Done { get; private set; }

        // Waits on game time; never resumes in the frame it yielded in.
        internal bool Ready => !Done && yieldedInFrame < EngineLoop.Frame && Time.time >= resumeAt && (until == null || until());

        // Runs to the next yield; a finished coroutine is disposed.
        internal void Resume() {
            if (!routine.MoveNext()) {
                Stop();
                return;
            }
            yieldedInFrame = EngineLoop.Frame;
            // Any other yielded value, including a Coroutine or a nested enumerator, resumes on
            // the next frame here, whereas Unity waits for a yielded Coroutine or enumerator to
            // finish first.
            resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            until = (routine.Current as WaitUntil)?.predicate;
        }

        // Disposing runs the coroutine's finally blocks.
        internal void Stop() {
            if (Done) return;
            Done = true;
            (routine as IDisposable)?.Dispose();
        }
    }

    // Every clock follows the stepped game time.
    public static class Time {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeSinceLevelLoad => time;
        /// <summary>
        /// Unity's realtimeSinceStartup counts real seconds and ignores time scale; here it is the
        /// same stepped value as time, so it moves only when EngineLoop.Step advances the clock.
        /// </summary>
        public static float realtimeSinceStartup => time;

        internal static void Advance(float seconds) {
            deltaTime = seconds;
            time += seconds;
        }

        internal static void Reset() => time = deltaTime = 0f;
    }

    public struct AnimatorStateInfo {
        public float normalizedTime { get; internal set; }
    }

    // A blank placeholder: it plays no clips, keeps the triggers set on it and loops one 1 s state.
    public class Animator : Behaviour {
        private readonly HashSet<string> triggers = new HashSet<string>();

        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
        // As in Unity, GetBool also reads a trigger.
        public bool GetBool(string name) => triggers.Contains(name);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { normalizedTime = Time.time };
    }

    // The stand-in's own driver for what the engine does each frame.
    public static class EngineLoop {
        private sealed class Entry {
            public readonly Behaviour behaviour;
            public readonly Action? start, update, lateUpdate;
            public bool started;

            public Entry(Behaviour behaviour) {
                this.behaviour = behaviour;
                start = Find(behaviour, "Start");
                update = Find(behaviour, "Update");
                lateUpdate = Find(behaviour, "LateUpdate");
            }
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static int Frame { get; private set; }

        // Unity's order: Start before a behaviour's first Update, Update on all, coroutines, then LateUpdate.
        public static void Step(float deltaTime) {
            Time.Advance(deltaTime);
            Frame++;
            Entry[] current = entries.ToArray();
            foreach (Entry entry in current.Where(e => !e.started)) {
                entry.started = true;
                entry.start?.Invoke();
            }
            foreach (Entry entry in current) entry.update?.Invoke();
            foreach (Coroutine coroutine in coroutines.ToArray()) {
                if (coroutine.Ready) coroutine.Resume();
            }
            coroutines.RemoveAll(c => c.Done);
            foreach (Entry entry in current) entry.lateUpdate?.Invoke();
        }

        // Empties the scene and restarts the clock.
        public static void Reset() {
            entries.Clear();
            coroutines.Clear();
            Physics.colliders.Clear();
            Time.Reset();
            Frame = 0;
        }

        internal static void Add(Behaviour behaviour) {
            entries.Add(new Entry(behaviour));
            Find(behaviour, "Awake")?.Invoke();
        }

        internal static void Run(Coroutine coroutine) {
            coroutines.Add(coroutine);
            coroutine.Resume();
        }

        // Unity finds these messages by name, private ones included, down the class chain.
        private static Action? Find(Behaviour behaviour, string message) {
            for (Type? type = behaviour.GetType(); type != null; type = type.BaseType) {
                MethodInfo? method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return (Action)Delegate.CreateDelegate(typeof(Action), behaviour, method);
            }
            return null;
        }
    }
}
