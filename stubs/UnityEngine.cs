// Stand-in for the Unity engine (UnityEngine), which is not served. Only the members that the
// plugin, its example and its tests call: objects and components, a transform with a world pose,
// a rigidbody's velocities, vector and rotation arithmetic, the frame times and the keyboard.
// There is no physics, no scene and no renderer; the host moves things and sets the times.
using System;
using System.Collections.Generic;
using System.Reflection;
using Num = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;

        public string name;

        public int GetInstanceID()
        {
            return m_id;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        /// <summary>Components of type T on this object and every object below it.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found)
        {
            for (int i = 0; i < t.gameObject.m_components.Count; i++)
            {
                if (t.gameObject.m_components[i] is T) found.Add((T)(object)t.gameObject.m_components[i]);
            }
            for (int i = 0; i < t.m_children.Count; i++) Collect(t.m_children[i], found);
        }

        /// <summary>Calls the named method on every component of this object, as the engine calls
        /// Update.</summary>
        public void SendMessage(string methodName)
        {
            List<Component> all = new List<Component>(gameObject.m_components);
            for (int i = 0; i < all.Count; i++)
            {
                MethodInfo m = all[i].GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) m.Invoke(all[i], null);
            }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>Adds the component and, as the engine does, calls its Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            MethodInfo awake = typeof(T).GetMethod("Awake",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (awake != null) awake.Invoke(c, null);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            m_components.Add(c);
        }
    }

    /// <summary>A world pose; the parent only serves child lookup, poses are not inherited.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent
        {
            get { return m_parent; }
            set
            {
                if (m_parent != null) m_parent.m_children.Remove(this);
                m_parent = value;
                if (value != null) value.m_children.Add(this);
            }
        }

        public Vector3 TransformPoint(Vector3 local)
        {
            return position + rotation * local;
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            return Quaternion.Inverse(rotation) * (world - position);
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        /// <summary>Radians per second.</summary>
        public Vector3 angularVelocity;
        public bool isKinematic;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y + z * z); }
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    /// <summary>A unit rotation; the arithmetic is handed on to System.Numerics.</summary>
    public struct Quaternion
    {
        private readonly Num.Quaternion m_q;

        private Quaternion(Num.Quaternion q)
        {
            m_q = q;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(Num.Quaternion.Identity); }
        }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Num.Vector3 a = Num.Vector3.Normalize(new Num.Vector3(axis.x, axis.y, axis.z));
            return new Quaternion(Num.Quaternion.CreateFromAxisAngle(a, degrees * Mathf.Deg2Rad));
        }

        public static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(Num.Quaternion.Inverse(q.m_q));
        }

        /// <summary>The angle in degrees between two rotations, 0 to 180.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Num.Quaternion.Dot(Num.Quaternion.Normalize(a.m_q), Num.Quaternion.Normalize(b.m_q))), 1f);
            return (float)(2.0 * Math.Acos(dot)) * Mathf.Rad2Deg;
        }

        /// <summary>The angle in degrees, 0 to 360, and the unit axis of this rotation.</summary>
        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            Num.Quaternion q = m_q;
            double s = Math.Sqrt((double)q.X * q.X + (double)q.Y * q.Y + (double)q.Z * q.Z);
            angle = (float)(2.0 * Math.Atan2(s, q.W)) * Mathf.Rad2Deg;
            axis = s < 1e-9 ? new Vector3(1f, 0f, 0f) : new Vector3((float)(q.X / s), (float)(q.Y / s), (float)(q.Z / s));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(Num.Quaternion.Multiply(a.m_q, b.m_q));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Num.Vector3 r = Num.Vector3.Transform(new Num.Vector3(v.x, v.y, v.z), q.m_q);
            return new Vector3(r.X, r.Y, r.Z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }

    /// <summary>The frame times, set by the host loop.</summary>
    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        public static float unscaledDeltaTime;
        public static float realtimeSinceStartup;
    }

    /// <summary>The keyboard: the host says which key went down this frame.</summary>
    public static class Input
    {
        public static KeyCode KeyDownThisFrame = KeyCode.None;

        public static bool GetKeyDown(KeyCode key)
        {
            return key != KeyCode.None && key == KeyDownThisFrame;
        }
    }

    public enum KeyCode
    {
        None,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }
}
