// Stand-in for the Unity engine: only the members that the part modules call, and the little the
// host needs to put a craft together. Transforms keep a real parent/child hierarchy; world values
// are derived through the parents with System.Numerics. Nothing renders or simulates physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quaternion = System.Numerics.Quaternion;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; }

        // False when null or destroyed.
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        // A destroyed component is gone from its GameObject.
        public static void Destroy(Object obj)
        {
            // The component is removed at once, whereas Unity defers destruction until the end of
            // the frame.
            if (obj is Component c) c.gameObject.components.Remove(c);
            obj.destroyed = true;
        }

        // A new GameObject carrying copies of the original's components.
        public static Object Instantiate(Object original)
        {
            // Accepts only a GameObject and copies its own components shallowly with
            // MemberwiseClone. Unity's Instantiate accepts any Object and also clones the child
            // objects.
            var source = (GameObject)original;
            var copy = new GameObject(source.name);
            foreach (var c in source.components.Where(c => !(c is Transform))) copy.Attach((Component)c.MemberwiseClone());
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Collider collider => GetComponent<Collider>();
        public ParticleEmitter particleEmitter => GetComponent<ParticleEmitter>();
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Over this object and all its descendants.
        public T[] GetComponentsInChildren<T>() => transform.Tree().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Writes straight to the console, whereas Unity's print goes through Debug.Log to the
        /// Unity log.
        /// </summary>
        public static void print(object message) => Console.WriteLine(message);
    }

    public class Transform : Component
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();
        Quaternion localRotation = Quaternion.Identity;
        public Vector3 localPosition;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        internal IEnumerable<Transform> Tree() => children.SelectMany(c => c.Tree()).Prepend(this);

        Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Vector3 up => TransformDirection(0, 1, 0);
        public Vector3 forward => TransformDirection(0, 0, 1);

        // Applied z, then x, then y, and read back in 0..360.
        public Vector3 localEulerAngles
        {
            get
            {
                var m = Matrix4x4.CreateFromQuaternion(localRotation);
                return new Vector3(Degrees(Math.Asin(-m.M32)), Degrees(Math.Atan2(m.M31, m.M33)), Degrees(Math.Atan2(m.M12, m.M22)));
            }
            set => localRotation = Quaternion.CreateFromYawPitchRoll(Radians(value.y), Radians(value.x), Radians(value.z));
        }

        static float Degrees(double radians) => (float)((radians * 180 / Math.PI + 360) % 360);
        static float Radians(float degrees) => (float)(degrees * Math.PI / 180);

        public Vector3 TransformPoint(Vector3 point) => position + Vector3.U(System.Numerics.Vector3.Transform(point.N, rotation));
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(float x, float y, float z) => Vector3.U(System.Numerics.Vector3.Transform(new System.Numerics.Vector3(x, y, z), rotation));
        public Vector3 InverseTransformPoint(Vector3 point) => InverseTransformDirection(point - position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Vector3.U(System.Numerics.Vector3.Transform(direction.N, Quaternion.Inverse(rotation)));

        // Turns forward to the target, with up as close to worldUp as that allows.
        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            var f = System.Numerics.Vector3.Normalize((target - position).N);
            var r = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(worldUp.N, f));
            var u = System.Numerics.Vector3.Cross(f, r);
            rotation = Quaternion.CreateFromRotationMatrix(new Matrix4x4(r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0, f.X, f.Y, f.Z, 0, 0, 0, 0, 1));
        }

        // Angle in degrees, about an axis in local space.
        public void RotateAroundLocal(Vector3 axis, float angle) =>
            localRotation *= Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis).N, Radians(angle));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A zero vector gives NaN here, whereas Unity's Normalize returns the zero vector for
        /// vectors too short to normalize.
        /// </summary>
        public static Vector3 Normalize(Vector3 v) => v * (1 / v.magnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1;
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
        internal System.Numerics.Vector3 N => new System.Numerics.Vector3(x, y, z);
        internal static Vector3 U(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public static class Time
    {
        /// <summary>
        /// Never changes by itself. Unity updates deltaTime every frame and reports the fixed
        /// timestep inside FixedUpdate.
        /// </summary>
        public static float deltaTime = 0.02f;
    }

    public static class Resources
    {
        // No assets here: a blank placeholder carrying a ParticleEmitter stands for the smoke effect.
        public static Object Load(string path)
        {
            // Returns a new object for any path, whereas Unity's Resources.Load returns null when
            // no asset exists at that path.
            var placeholder = new GameObject(path);
            placeholder.AddComponent<ParticleEmitter>();
            return placeholder;
        }
    }

    public class MeshRenderer : Component
    {
        public bool enabled = true;
    }

    public class Collider : Component { }

    public class ParticleEmitter : Component
    {
        public bool emit, useWorldSpace;
        public Vector3 localVelocity;
    }

    public class WheelCollider : Collider
    {
        public bool enabled;
        public JointSpring suspensionSpring;
        public float mass, suspensionDistance, radius, rpm, motorTorque, brakeTorque;
        public WheelFrictionCurve forwardFriction, sidewaysFriction;
        // The ground contact, set by the host; null while the wheel is in the air.
        public WheelHit? contact;

        public bool GetGroundHit(out WheelHit hit)
        {
            hit = contact.GetValueOrDefault();
            return contact.HasValue;
        }
    }

    public struct JointSpring
    {
        public float spring;
    }

    public struct WheelHit
    {
        public Vector3 point;
        public float forwardSlip, sidewaysSlip;
    }

    public struct WheelFrictionCurve
    {
        public float stiffness;
    }

    public enum PlayMode { StopAll }

    // Holds the clips the host adds, one AnimationState each. Playing a clip stops the others and
    // does not rewind it; the host poses it through normalizedTime.
    public class Animation : Component, IEnumerable
    {
        internal readonly List<AnimationState> states = new List<AnimationState>();
        public void AddClip(string clip) => states.Add(new AnimationState { name = clip });
        public void Play(string clip) => Play(clip, PlayMode.StopAll);

        public void Play(string clip, PlayMode mode)
        {
            foreach (var s in states) s.enabled = s.name == clip;
        }

        public IEnumerator GetEnumerator() => states.GetEnumerator();
    }

    public class AnimationState
    {
        public string name;
        public float speed = 1, normalizedTime;
        public bool enabled;
    }
}
