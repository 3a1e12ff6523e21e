// Part of the UnityEngine stand-in (not Unity): 2D physics handed on to Debian's Box2D 2.4 through
// box2d_shim.cpp. Components keep their values and build their Box2D objects before the next step.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum SimulationMode2D { FixedUpdate, Update, Script }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    public enum RigidbodyInterpolation2D { None }

    public struct JointAngleLimits2D { public float min, max; }
    public struct JointMotor2D { public float motorSpeed, maxMotorTorque; }
    public struct JointMotor { public float targetVelocity, force; }

    public sealed class PhysicsMaterial2D : Object
    {
        public float friction = 0.4f, bounciness;
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public sealed class Collision2D
    {
        /// <summary>
        /// Carries only the other collider; Unity's Collision2D also gives contact points, relative
        /// velocity and the rigidbodies.
        /// </summary>
        public Collider2D collider { get; internal set; }
    }

    public struct RaycastHit2D
    {
        /// <summary>
        /// Only whether something was hit: unlike Unity's RaycastHit2D there is no collider, point,
        /// normal or distance to read.
        /// </summary>
        internal bool hit;
        public static implicit operator bool(RaycastHit2D result) => result.hit;
    }

    static class Native
    {
        const string Shim = "box2dshim";
        [DllImport(Shim)] internal static extern IntPtr s2_world_new();
        [DllImport(Shim)] internal static extern void s2_world_ignore(IntPtr world, int a, int b, int ignore);
        [DllImport(Shim)] internal static extern int s2_world_ignored(IntPtr world, int a, int b);
        [DllImport(Shim)] internal static extern void s2_world_step(IntPtr world, float dt, float gx, float gy, int velocityIterations, int positionIterations);
        [DllImport(Shim)] internal static extern int s2_world_contacts(IntPtr world, IntPtr[] pairs, int capacity);
        [DllImport(Shim)] internal static extern int s2_world_raycast(IntPtr world, float x, float y, float dx, float dy, float distance, uint mask);
        [DllImport(Shim)] internal static extern IntPtr s2_body_new(IntPtr world, int type, float x, float y, float angle);
        [DllImport(Shim)] internal static extern void s2_body_free(IntPtr world, IntPtr body);
        [DllImport(Shim)] internal static extern void s2_body_props(IntPtr body, int type, float mass, float linearDamping, float angularDamping, int enabled);
        [DllImport(Shim)] internal static extern void s2_body_set_pose(IntPtr body, float x, float y, float angle);
        [DllImport(Shim)] internal static extern void s2_body_set_velocity(IntPtr body, float vx, float vy, float w);
        [DllImport(Shim)] internal static extern void s2_body_get(IntPtr body, float[] state);
        [DllImport(Shim)] internal static extern void s2_body_torque(IntPtr body, float torque);
        [DllImport(Shim)] internal static extern void s2_body_wake(IntPtr body);
        [DllImport(Shim)] internal static extern IntPtr s2_fixture_new(IntPtr body, float cx, float cy, float hx, float hy, float angle, float friction, float bounciness, IntPtr data);
        [DllImport(Shim)] internal static extern void s2_fixture_free(IntPtr body, IntPtr fixture);
        [DllImport(Shim)] internal static extern IntPtr s2_joint_new(IntPtr world, IntPtr a, IntPtr b, float ax, float ay, float bx, float by, int collide);
        [DllImport(Shim)] internal static extern void s2_joint_free(IntPtr world, IntPtr joint);
        [DllImport(Shim)] internal static extern void s2_joint_set(IntPtr joint, int useLimits, float lower, float upper, int useMotor, float speed, float torque);
        [DllImport(Shim)] internal static extern void s2_joint_get(IntPtr joint, float[] state);
    }

    public static class Physics2D
    {
        public static Vector2 gravity = new Vector2(0f, -9.81f);
        /// <summary>
        /// positionIterations starts at 6 here, where Unity's Physics2D setting defaults to 3;
        /// velocityIterations matches Unity's 8.
        /// </summary>
        public static int positionIterations = 6, velocityIterations = 8;
        /// <summary>Kept only: nothing steps on its own, only Simulate.</summary>
        public static SimulationMode2D simulationMode = SimulationMode2D.FixedUpdate;
        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        internal static readonly Dictionary<int, Collider2D> colliders = new Dictionary<int, Collider2D>();
        internal static readonly List<HingeJoint2D> joints = new List<HingeJoint2D>();
        static IntPtr world;
        static bool changed;
        static HashSet<long> touching = new HashSet<long>(), touchingNow = new HashSet<long>();
        static readonly IntPtr[] pairs = new IntPtr[8192];

        internal static IntPtr World => world != IntPtr.Zero ? world : world = Native.s2_world_new();
        internal static void Changed() => changed = true;

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore) => Native.s2_world_ignore(World, layer1, layer2, ignore ? 1 : 0);
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => Native.s2_world_ignored(World, layer1, layer2) != 0;

        /// <summary>Builds what was added or changed, then moves each body whose Transform code moved.</summary>
        public static void SyncTransforms()
        {
            foreach (var collider in colliders.Values) collider.CheckStaticMove();
            if (changed)
            {
                changed = false;
                foreach (var body in bodies) body.Build();
                foreach (var collider in colliders.Values) collider.Build();
                foreach (var body in bodies) body.ApplyProps();
                foreach (var joint in joints) joint.Build();
            }
            foreach (var body in bodies) body.SyncTransform();
        }

        public static bool Simulate(float step)
        {
            SyncTransforms();
            Native.s2_world_step(World, step, gravity.x, gravity.y, velocityIterations, positionIterations);
            foreach (var body in bodies) body.Read();
            Contacts();
            return true;
        }

        /// <summary>OnCollisionEnter2D the first step a pair touches, OnCollisionStay2D each later step.</summary>
        static void Contacts()
        {
            int count = Native.s2_world_contacts(World, pairs, pairs.Length / 2);
            // A pair that stops touching just drops out of the set: no OnCollisionExit2D is sent,
            // which Unity sends when contact ends.
            touchingNow.Clear();
            for (int i = 0; i < count; i++)
            {
                int a = (int)((long)pairs[2 * i] >> 5), b = (int)((long)pairs[2 * i + 1] >> 5);
                long key = (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
                touchingNow.Add(key);
                if (!colliders.TryGetValue(a, out var first) || !colliders.TryGetValue(b, out var second)) continue;
                string message = touching.Contains(key) ? "OnCollisionStay2D" : "OnCollisionEnter2D";
                Notify(first, second, message);
                Notify(second, first, message);
            }
            (touching, touchingNow) = (touchingNow, touching);
        }

        static void Notify(Collider2D self, Collider2D other, string message)
        {
            var target = self.attachedRigidbody?.gameObject ?? self.gameObject;
            for (int i = 0; i < target.components.Count; i++)
                if (target.components[i] is MonoBehaviour behaviour) MonoBehaviour.Send(behaviour, message, new Collision2D { collider = other });
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            if (changed) SyncTransforms();
            float length = direction.magnitude;
            if (length == 0f) return default;
            return new RaycastHit2D { hit = Native.s2_world_raycast(World, origin.x, origin.y, direction.x / length, direction.y / length, distance, (uint)layerMask) != 0 };
        }
    }

    public sealed class Rigidbody2D : Component
    {
        internal IntPtr handle;
        internal bool propsDirty;
        static readonly float[] state = new float[6];
        /// <summary>
        /// angular starts at 0, so angularDamping does too, where Unity's Rigidbody2D starts it at
        /// 0.05.
        /// </summary>
        float ownMass = 1f, linear, angular, angle, spin;
        RigidbodyType2D type;
        Vector2 pose, velocity;
        bool enabled;
        int seenVersion;
        /// <summary>
        /// Kept only: neither this nor interpolation is passed to Box2D, so Continuous gives none
        /// of Unity's swept checks against fast bodies passing through others.
        /// </summary>
        public CollisionDetectionMode2D collisionDetectionMode;
        public RigidbodyInterpolation2D interpolation;

        internal override void Added() { Physics2D.bodies.Add(this); Physics2D.Changed(); }
        internal override void Removed() { Release(); Physics2D.bodies.Remove(this); Physics2D.Changed(); }

        public float mass { get => ownMass; set { ownMass = value; Props(); } }
        public float linearDamping { get => linear; set { linear = value; Props(); } }
        public float angularDamping { get => angular; set { angular = value; Props(); } }
        public RigidbodyType2D bodyType { get => type; set { type = value; Props(); } }

        /// <summary>World position; setting it moves the body and its Transform at once.</summary>
        public Vector2 position
        {
            get => handle == IntPtr.Zero ? (Vector2)transform.position : pose;
            set { pose = value; transform.position = new Vector3(value.x, value.y, transform.position.z); Pose(); }
        }

        /// <summary>Degrees about z.</summary>
        public float rotation
        {
            get => handle == IntPtr.Zero ? transform.rotation.eulerAngles.z : angle;
            set { angle = value; transform.rotation = Quaternion.Euler(0, 0, value); Pose(); }
        }

        public Vector2 linearVelocity { get => velocity; set { velocity = value; Velocity(); } }
        /// <summary>Degrees per second.</summary>
        public float angularVelocity { get => spin; set { spin = value; Velocity(); } }

        /// <summary>
        /// Until the first SyncTransforms or Simulate builds the body there is no handle, so torque
        /// and wake-up calls are dropped; in Unity the body exists from AddComponent on.
        /// </summary>
        public void AddTorque(float torque) { if (handle != IntPtr.Zero) Native.s2_body_torque(handle, torque); }
        public void WakeUp() { if (handle != IntPtr.Zero) Native.s2_body_wake(handle); }

        int Box2DType => type switch { RigidbodyType2D.Static => 0, RigidbodyType2D.Kinematic => 1, _ => 2 };

        void Props()
        {
            if (handle != IntPtr.Zero) Native.s2_body_props(handle, Box2DType, ownMass, linear, angular, enabled ? 1 : 0);
        }

        void Pose()
        {
            if (handle == IntPtr.Zero) return;
            Native.s2_body_set_pose(handle, pose.x, pose.y, angle * Mathf.Deg2Rad);
            seenVersion = transform.Versions;
        }

        void Velocity()
        {
            if (handle != IntPtr.Zero) Native.s2_body_set_velocity(handle, velocity.x, velocity.y, spin * Mathf.Deg2Rad);
        }

        internal void Build()
        {
            if (handle == IntPtr.Zero)
            {
                pose = transform.position;
                angle = transform.rotation.eulerAngles.z;
                handle = Native.s2_body_new(Physics2D.World, Box2DType, pose.x, pose.y, angle * Mathf.Deg2Rad);
                seenVersion = transform.Versions;
                Velocity();
                propsDirty = true;
            }
            if (enabled != gameObject.activeInHierarchy) { enabled = !enabled; propsDirty = true; }
        }

        /// <summary>After the colliders are built, so the mass spreads over them.</summary>
        internal void ApplyProps()
        {
            if (!propsDirty) return;
            propsDirty = false;
            Props();
        }

        /// <summary>A Transform moved by code takes the body along.</summary>
        internal void SyncTransform()
        {
            if (handle == IntPtr.Zero || transform.Versions == seenVersion) return;
            pose = transform.position;
            angle += Mathf.DeltaAngle(angle, transform.rotation.eulerAngles.z);
            Pose();
        }

        internal void Read()
        {
            if (handle == IntPtr.Zero || !enabled) return;
            Native.s2_body_get(handle, state);
            pose = new Vector2(state[0], state[1]);
            angle = state[2] * Mathf.Rad2Deg;
            velocity = new Vector2(state[3], state[4]);
            spin = state[5] * Mathf.Rad2Deg;
            transform.position = new Vector3(pose.x, pose.y, transform.position.z);
            transform.rotation = Quaternion.Euler(0, 0, angle);
            seenVersion = transform.Versions;
        }

        /// <summary>Box2D frees the body's fixtures and joints with it.</summary>
        void Release()
        {
            if (handle == IntPtr.Zero) return;
            foreach (var collider in Physics2D.colliders.Values) collider.Forget(this);
            foreach (var joint in Physics2D.joints) joint.Forget(this);
            Native.s2_body_free(Physics2D.World, handle);
            handle = IntPtr.Zero;
        }
    }

    public abstract class Collider2D : Component
    {
        static int lastId;
        internal int id;
        IntPtr fixture, staticBody;
        Rigidbody2D owner;
        PhysicsMaterial2D material;
        bool dirty;
        int seenVersion;

        public PhysicsMaterial2D sharedMaterial { get => material; set { material = value; Dirty(); } }
        internal Rigidbody2D attachedRigidbody => owner;
        internal abstract Vector2 Size { get; }

        internal void Dirty() { dirty = true; Physics2D.Changed(); }
        internal override void Added() { id = ++lastId; Physics2D.colliders[id] = this; Dirty(); }
        internal override void Removed() { Release(); Physics2D.colliders.Remove(id); Physics2D.Changed(); }

        Rigidbody2D Nearest()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<Rigidbody2D>() is Rigidbody2D body) return body;
            return null;
        }

        /// <summary>A collider with no body of its own sits on a static body where its Transform is.</summary>
        internal void CheckStaticMove()
        {
            if (staticBody != IntPtr.Zero && transform.Versions != seenVersion) Dirty();
        }

        internal void Build()
        {
            bool active = gameObject.activeInHierarchy;
            var target = active ? Nearest() : null;
            if (!dirty && target == owner && (fixture != IntPtr.Zero) == active) return;
            Release();
            dirty = false;
            if (!active) return;
            owner = target;
            IntPtr body;
            Vector3 center;
            float turn;
            if (owner == null)
            {
                body = staticBody = Native.s2_body_new(Physics2D.World, 0, 0, 0, 0);
                center = transform.position;
                turn = transform.rotation.eulerAngles.z;
                seenVersion = transform.Versions;
            }
            else
            {
                body = owner.handle;
                center = owner.transform.InverseTransformPoint(transform.position);
                turn = Mathf.DeltaAngle(owner.transform.rotation.eulerAngles.z, transform.rotation.eulerAngles.z);
                owner.propsDirty = true;
            }
            var scale = transform.lossyScale;
            fixture = Native.s2_fixture_new(body, center.x, center.y, Math.Abs(Size.x * scale.x) / 2, Math.Abs(Size.y * scale.y) / 2,
                turn * Mathf.Deg2Rad, material?.friction ?? 0.4f, material?.bounciness ?? 0f, (IntPtr)(id * 32 + gameObject.layer));
        }

        void Release()
        {
            if (fixture == IntPtr.Zero) return;
            if (staticBody != IntPtr.Zero) Native.s2_body_free(Physics2D.World, staticBody);
            else { Native.s2_fixture_free(owner.handle, fixture); owner.propsDirty = true; }
            fixture = staticBody = IntPtr.Zero;
            owner = null;
        }

        internal void Forget(Rigidbody2D body)
        {
            if (owner != body) return;
            fixture = IntPtr.Zero;
            owner = null;
            dirty = true;
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        Vector2 ownSize = new Vector2(1f, 1f);
        public Vector2 size { get => ownSize; set { ownSize = value; Dirty(); } }
        internal override Vector2 Size => ownSize;
    }

    /// <summary>
    /// A revolute joint from its own body to connectedBody. jointAngle is the own body's rotation
    /// less the connected one's, less that difference when the joint was made; a positive
    /// motorSpeed turns it down.
    /// </summary>
    public sealed class HingeJoint2D : Component
    {
        IntPtr handle;
        Rigidbody2D own, other;
        Rigidbody2D connected;
        Vector2 ownAnchor, otherAnchor;
        bool collide, limitsOn, motorOn;
        JointAngleLimits2D ownLimits;
        JointMotor2D ownMotor;
        static readonly float[] state = new float[2];
        /// <summary>
        /// Kept only: connectedAnchor is never worked out from anchor, as Unity does while this is
        /// true, so it stays as set, (0, 0) by default.
        /// </summary>
        public bool autoConfigureConnectedAnchor = true;

        internal override void Added() { Physics2D.joints.Add(this); Physics2D.Changed(); }
        internal override void Removed() { Release(); Physics2D.joints.Remove(this); Physics2D.Changed(); }

        public Rigidbody2D connectedBody { get => connected; set { connected = value; Release(); } }
        public Vector2 anchor { get => ownAnchor; set { ownAnchor = value; Release(); } }
        public Vector2 connectedAnchor { get => otherAnchor; set { otherAnchor = value; Release(); } }
        public bool enableCollision { get => collide; set { collide = value; Release(); } }
        public bool useLimits { get => limitsOn; set { limitsOn = value; Push(); } }
        public JointAngleLimits2D limits { get => ownLimits; set { ownLimits = value; Push(); } }
        public bool useMotor { get => motorOn; set { motorOn = value; Push(); } }
        public JointMotor2D motor { get => ownMotor; set { ownMotor = value; Push(); } }

        public float jointAngle => Read(0);
        public float jointSpeed => Read(1);

        float Read(int index)
        {
            if (handle == IntPtr.Zero) return 0f;
            Native.s2_joint_get(handle, state);
            return state[index] * Mathf.Rad2Deg;
        }

        void Push()
        {
            if (handle != IntPtr.Zero)
                Native.s2_joint_set(handle, limitsOn ? 1 : 0, ownLimits.min * Mathf.Deg2Rad, ownLimits.max * Mathf.Deg2Rad,
                    motorOn ? 1 : 0, -ownMotor.motorSpeed * Mathf.Deg2Rad, ownMotor.maxMotorTorque);
        }

        internal void Build()
        {
            own = gameObject.GetComponent<Rigidbody2D>();
            // Without a connectedBody no joint is made at all; Unity instead pins the body to a
            // fixed point in the world.
            if (handle != IntPtr.Zero || own == null || connected == null || own.handle == IntPtr.Zero || connected.handle == IntPtr.Zero) return;
            other = connected;
            handle = Native.s2_joint_new(Physics2D.World, other.handle, own.handle, otherAnchor.x, otherAnchor.y, ownAnchor.x, ownAnchor.y, collide ? 1 : 0);
            Push();
        }

        void Release()
        {
            if (handle != IntPtr.Zero) Native.s2_joint_free(Physics2D.World, handle);
            handle = IntPtr.Zero;
            Physics2D.Changed();
        }

        internal void Forget(Rigidbody2D body)
        {
            if (handle == IntPtr.Zero || (own != body && other != body)) return;
            handle = IntPtr.Zero;
            Physics2D.Changed();
        }
    }
}
