/*
 * Builds two-legged robots on 2D physics, runs them through episodes and scores each run.
 * PlanarBody and PlanarJoint wrap Rigidbody2D and HingeJoint2D behind 3D-style properties,
 * converting rotation angles, angular velocity units and motor sign. A Robot builds its nine
 * bodies and eight motorised hinges and records their start poses. Each episode is then Reset with
 * a brain, followed by repeated Drive and Measure steps until Stop freezes it. Drive turns sensor
 * readings into joint motor speeds through the brain, and Measure adds reward and distance and
 * ends the run on a fall, the finish or a timeout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StrideLab
{
    /// <summary>
    /// Gives a Rigidbody2D a 3D-like surface; only the z axis of rotations and angular velocities
    /// is used.
    /// </summary>
    public sealed class PlanarBody
    {
        public readonly Rigidbody2D body;
        public PlanarBody(Rigidbody2D value) { body = value; }
        public Transform transform => body.transform;
        public GameObject gameObject => body.gameObject;
        public Vector3 position
        {
            get => body.transform.position;
            // Writes both the rigidbody and the transform, so a teleport shows at once. The
            // rigidbody keeps only x and y, while the transform keeps z, which carries the robot's
            // lane.
            set { body.position = value; body.transform.position = value; }
        }
        public Quaternion rotation
        {
            get => Quaternion.Euler(0, 0, body.rotation);
            set => body.rotation = value.eulerAngles.z;
        }
        public Vector3 linearVelocity
        {
            get => body.linearVelocity;
            set => body.linearVelocity = value;
        }
        public Vector3 angularVelocity
        {
            // Rigidbody2D reports degrees per second; this converts to radians per second about z,
            // and the setter converts back.
            get => Vector3.forward * body.angularVelocity * Mathf.Deg2Rad;
            set => body.angularVelocity = value.z * Mathf.Rad2Deg;
        }
        public bool isKinematic
        {
            get => body.bodyType == RigidbodyType2D.Kinematic;
            set => body.bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }
        public void WakeUp() { body.WakeUp(); }
        /// <summary>
        /// x and y are ignored, since a planar body can only turn about z.
        /// </summary>
        public void AddTorque(float x, float y, float torque) { body.AddTorque(torque); }
    }

    public sealed class PlanarJoint
    {
        private readonly HingeJoint2D joint;
        public PlanarJoint(HingeJoint2D value) { joint = value; }
        public float angle => joint.jointAngle;
        public float velocity => joint.jointSpeed;
        public JointMotor motor
        {
            // Speed is negated in both directions, so a value read back equals the one written,
            // and a positive targetVelocity becomes a negative motorSpeed on the hinge.
            get => new JointMotor { targetVelocity = -joint.motor.motorSpeed, force = joint.motor.maxMotorTorque };
            set => joint.motor = new JointMotor2D { motorSpeed = -value.targetVelocity, maxMotorTorque = value.force };
        }
    }

    public sealed class Robot
    {
        public readonly int index;
        public readonly Color color;
        public readonly string name;
        public readonly GameObject root;
        public readonly PlanarBody torso;
        /// <summary>
        /// Side 0 comes first, then side 1, matching the HUD's left-then-right labels: 0 and 2 are
        /// hips, 1 and 3 knees, 4 and 6 shoulders, 5 and 7 elbows.
        /// </summary>
        public readonly PlanarJoint[] joints = new PlanarJoint[8];
        public Brain brain;
        /// <summary>
        /// elapsed drives the brain's clock phase, and effort sums normalised motor speed over
        /// time.
        /// </summary>
        public float reward, distance, elapsed, effort;
        public int cleared;
        public bool alive = true, finished;
        public string endReason = "Lernt";
        public readonly float[] actions = new float[Brain.Outputs];
        /// <summary>
        /// Holds the shin bodies, whose positions start the ground-contact rays.
        /// </summary>
        private readonly PlanarBody[] feet = new PlanarBody[2];
        private readonly List<PlanarBody> bodies = new List<PlanarBody>();
        /// <summary>
        /// Filled in the same order as bodies, so Reset can restore each body by index.
        /// </summary>
        private readonly List<Vector3> initialPositions = new List<Vector3>();
        private readonly List<Quaternion> initialRotations = new List<Quaternion>();
        private readonly float[] state = new float[Brain.Inputs];
        private readonly Course course;
        private readonly BellyContact belly;
        public readonly float lane;
        private float lowTime;
        /// <summary>
        /// Shared by all robots and created by the first constructor call.
        /// </summary>
        private static PhysicsMaterial2D rubber;

        public Robot(int index, float lane, Color color, Course course)
        {
            this.index = index;
            this.lane = lane;
            this.color = color;
            this.course = course;
            name = new[] { "PICO", "NOVA", "BOLT", "MILO", "ECHO", "LUMA", "KIP", "ZIG", "ORI", "BEAM", "NIX", "DOT" }[index % 12];
            root = new GameObject(name);
            if (rubber == null) rubber = new PhysicsMaterial2D("Grippy rubber") { friction = 1f, bounciness = 0 };

            // Parts are placed at world positions in their standing pose. Joints take their
            // anchors from these positions, so both linked parts must exist before their joint is
            // made.
            torso = Part("Torso", new Vector3(0, 1.55f, lane), new Vector3(.48f, .64f, .38f), 3.6f, color);
            belly = torso.gameObject.AddComponent<BellyContact>();
            Decor(torso.transform, "Head", new Vector3(0, .56f, 0), new Vector3(.43f, .42f, .4f), Course.Porcelain);
            Decor(torso.transform, "Visor", new Vector3(.225f, .58f, 0), new Vector3(.025f, .16f, .29f), Course.Ink);
            Decor(torso.transform, "Eye A", new Vector3(.245f, .6f, -.08f), new Vector3(.018f, .055f, .045f), color);
            Decor(torso.transform, "Eye B", new Vector3(.245f, .6f, .08f), new Vector3(.018f, .055f, .045f), color);
            Decor(torso.transform, "Chest", new Vector3(.248f, .1f, 0), new Vector3(.02f, .2f, .23f), Course.Porcelain);

            for (int side = 0; side < 2; side++)
            {
                // The legs and arms are offset in z around the lane; colliders and bodies are 2D,
                // so this separates them only visually.
                float z = lane + (side == 0 ? -.16f : .16f);
                var thigh = Part("Thigh " + side, new Vector3(0, .975f, z), new Vector3(.19f, .5f, .19f), .85f, color);
                var shin = Part("Shin " + side, new Vector3(0, .455f, z), new Vector3(.16f, .5f, .18f), .65f, Course.Porcelain);
                Decor(shin.transform, "Shoe", new Vector3(.09f, -.27f, 0), new Vector3(.43f, .15f, .27f), Course.Ink, true);
                feet[side] = shin;
                // Hip limits are -65 to 65 degrees with torque 42, and knees -110 to 8 with torque
                // 32; the arm joints below get lighter motors.
                joints[side * 2] = Joint(thigh, torso, new Vector3(0, 1.235f, z), -65, 65, 42);
                joints[side * 2 + 1] = Joint(shin, thigh, new Vector3(0, .715f, z), -110, 8, 32);

                float armZ = lane + (side == 0 ? -.36f : .36f);
                var upper = Part("Upper arm " + side, new Vector3(0, 1.54f, armZ), new Vector3(.15f, .36f, .15f), .35f, color);
                var lower = Part("Forearm " + side, new Vector3(0, 1.16f, armZ), new Vector3(.13f, .34f, .14f), .25f, Course.Porcelain);
                Decor(lower.transform, "Hand", new Vector3(0, -.2f, 0), Vector3.one * .17f, color, true);
                joints[4 + side * 2] = Joint(upper, torso, new Vector3(0, 1.73f, armZ), -140, 140, 9);
                joints[5 + side * 2] = Joint(lower, upper, new Vector3(0, 1.35f, armZ), -130, 15, 7);
            }
            // Recorded after all parts and joints exist, so Reset returns the robot to exactly
            // this pose.
            foreach (var part in bodies)
            {
                initialPositions.Add(part.position);
                initialRotations.Add(part.rotation);
            }
        }

        /// <summary>
        /// Creates one rigid segment with a box collider matching the x and y of scale, a visible
        /// cube shell and continuous collision detection, and registers it in bodies.
        /// </summary>
        private PlanarBody Part(string label, Vector3 position, Vector3 scale, float mass, Color tint)
        {
            var part = new GameObject(label);
            part.layer = 8;
            part.transform.SetParent(root.transform);
            part.transform.position = position;
            var col = part.AddComponent<BoxCollider2D>();
            col.size = new Vector2(scale.x, scale.y);
            col.sharedMaterial = rubber;
            Decor(part.transform, "Shell", Vector3.zero, scale, tint);
            var body = part.AddComponent<Rigidbody2D>();
            body.mass = mass;
            body.linearDamping = .06f;
            body.angularDamping = .12f;
            body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            body.interpolation = RigidbodyInterpolation2D.None;
            var result = new PlanarBody(body);
            bodies.Add(result);
            return result;
        }

        /// <summary>
        /// Dividing by the parent's scale makes pos and size act as unscaled offsets and sizes.
        /// When collide is set, the cube's 3D collider is swapped for a BoxCollider2D with the
        /// rubber material, which joins the parent's Rigidbody2D, as with the shoes and hands.
        /// </summary>
        private void Decor(Transform parent, string label, Vector3 pos, Vector3 size, Color tint, bool collide = false)
        {
            var obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obj.name = label;
            obj.layer = 8;
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = new Vector3(pos.x / parent.localScale.x, pos.y / parent.localScale.y, pos.z / parent.localScale.z);
            obj.transform.localScale = new Vector3(size.x / parent.localScale.x, size.y / parent.localScale.y, size.z / parent.localScale.z);
            obj.GetComponent<Renderer>().sharedMaterial = Course.Material(tint);
            // DestroyImmediate removes the 3D collider at once rather than at the end of the
            // frame, before any 2D collider is added.
            if (!collide) Object.DestroyImmediate(obj.GetComponent<Collider>());
            else
            {
                Object.DestroyImmediate(obj.GetComponent<Collider>());
                obj.AddComponent<BoxCollider2D>().sharedMaterial = rubber;
            }
        }

        /// <summary>
        /// Both anchors are the same world pivot in each body's local space, and automatic anchor
        /// setup is off so the connected anchor is kept. min and max are limit angles in degrees
        /// and force is the maximum motor torque. Collisions between the two linked bodies are
        /// disabled.
        /// </summary>
        private PlanarJoint Joint(PlanarBody child, PlanarBody parent, Vector3 pivot, float min, float max, float force)
        {
            var joint = child.gameObject.AddComponent<HingeJoint2D>();
            joint.connectedBody = parent.body;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = child.transform.InverseTransformPoint(pivot);
            joint.connectedAnchor = parent.transform.InverseTransformPoint(pivot);
            joint.useLimits = true;
            joint.limits = new JointAngleLimits2D { min = min, max = max };
            joint.motor = new JointMotor2D { maxMotorTorque = force, motorSpeed = 0 };
            joint.useMotor = true;
            joint.enableCollision = false;
            return new PlanarJoint(joint);
        }

        /// <summary>
        /// Bodies are made kinematic before being moved, so the solver does not react to the
        /// teleport. They are then made dynamic again with zeroed velocities and woken, so the
        /// episode starts from rest.
        /// </summary>
        public void Reset(Brain policy)
        {
            brain = policy;
            reward = distance = elapsed = effort = lowTime = 0;
            cleared = 0;
            alive = true;
            finished = false;
            endReason = "Lernt";
            belly.onFloor = false;
            foreach (var body in bodies) body.isKinematic = true;
            for (int i = 0; i < bodies.Count; i++)
            {
                bodies[i].position = initialPositions[i];
                bodies[i].rotation = initialRotations[i];
            }
            foreach (var body in bodies)
            {
                body.isKinematic = false;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.WakeUp();
            }
        }

        public void Drive(float dt, bool balanceAssist)
        {
            // Does nothing once Stop has run.
            if (!alive) return;
            elapsed += dt;
            // With a brain frequency of 1.5, half a second gives 1.5π, so input 0 is -1 and input
            // 1 is 0.
            float phase = elapsed * brain.Frequency * Mathf.PI * 2f;
            // DeltaAngle maps the angle into -180 to 180 first, so a torso at 350 degrees reads as
            // -10 degrees, about -0.17 radians.
            float lean = Mathf.DeltaAngle(0, torso.rotation.eulerAngles.z) * Mathf.Deg2Rad;
            Vector2 obstacle = course.NextObstacle(torso.position.x);
            state[0] = Mathf.Sin(phase);
            state[1] = Mathf.Cos(phase);
            state[2] = lean;
            state[3] = torso.angularVelocity.z * .2f;
            state[4] = torso.linearVelocity.x * .25f;
            state[5] = torso.linearVelocity.y * .25f;
            // Height relative to the torso's starting height of 1.55.
            state[6] = torso.position.y - 1.55f;
            // Distance to the next obstacle in units of 5 m, clamped; an obstacle 2 m ahead reads
            // 0.4.
            state[7] = Mathf.Clamp((obstacle.x - torso.position.x) / 5f, -1, 1);
            state[8] = obstacle.y;
            // Casts 0.4 down from just above each shin's centre against layer mask 1, so the
            // robot's own layer 8 parts are not hit.
            for (int i = 0; i < 2; i++) state[9 + i] = Physics2D.Raycast((Vector2)feet[i].position + Vector2.up * .05f, Vector2.down, .4f, 1) ? 1 : 0;
            for (int i = 0; i < 8; i++)
            {
                // Inputs 11 to 26 hold joint angles per 90 degrees and joint speeds per 360
                // degrees per second, clamped to ±2, so state needs at least 27 slots.
                state[11 + i] = joints[i].angle / 90;
                state[19 + i] = Mathf.Clamp(joints[i].velocity / 360, -2, 2);
            }
            brain.Decide(state, actions);
            for (int i = 0; i < 8; i++)
            {
                var joint = joints[i];
                // Maps each action to a target angle in degrees. Hips take ±55 per unit action,
                // and knees are centred on -42, so action 1 gives 4 and -1 gives -88. Shoulders
                // take ±120, and elbows are centred on -50.
                float target = i < 4
                    ? (i % 2 == 0 ? actions[i] * 55f : -42f + actions[i] * 46f)
                    : (i % 2 == 0 ? actions[i] * 120f : -50f + actions[i] * 60f);
                var motor = joint.motor;
                // A proportional-derivative rule: target 30, angle 10 and speed 20 give 180 - 9 =
                // 171, before the ±300 clamp.
                motor.targetVelocity = Mathf.Clamp((target - joint.angle) * 9f - joint.velocity * .45f, -300, 300);
                joint.motor = motor;
                // Each joint running at the 300 limit adds dt, so effort grows by at most 8 per
                // second.
                effort += Mathf.Abs(motor.targetVelocity) / 300f * dt;
            }
            // Torque against lean and spin; a lean of 0.2 rad with no spin gives -7.6, capped at
            // ±45.
            if (balanceAssist) torso.AddTorque(0, 0, Mathf.Clamp(-lean * 38f - torso.angularVelocity.z * 8f, -45, 45));
        }

        public void Measure(float dt, float episodeSeconds)
        {
            // Does nothing once Stop has run.
            if (!alive) return;
            // Any non-finite position, rotation or velocity ends the run with a fixed reward of
            // -10 and zero distance.
            if (bodies.Exists(b => !float.IsFinite(b.position.x) || !float.IsFinite(b.rotation.z) || !float.IsFinite(b.linearVelocity.x)))
            {
                reward = -10f;
                distance = 0;
                Debug.LogError("STRIDE_PHYSICS_FAULT " + name + " t=" + elapsed);
                Stop("Physikfehler");
                return;
            }
            // Upright while the torso is above 0.85 and tilted less than about 70 degrees from
            // vertical.
            bool upright = torso.position.y > .85f && Vector3.Dot(torso.transform.up, Vector3.up) > .35f;
            if (upright)
            {
                // Only a new furthest x pays, so stepping back and forward again earns nothing
                // until the old best is passed. With a best of 2.0 and x now 2.3, progress is 0.3,
                // worth 1.2 plus the small upright bonus.
                float progress = Mathf.Max(0, torso.position.x - distance);
                distance = Mathf.Max(distance, torso.position.x);
                reward += progress * 4f + Vector3.Dot(torso.transform.up, Vector3.up) * .08f * dt;
                // The loop lets several obstacles passed in one step each pay 6. An obstacle
                // counts as cleared 0.65 past its x, and only while upright.
                while (cleared < Course.Obstacles.Length && torso.position.x > Course.Obstacles[cleared].x + .65f)
                {
                    cleared++;
                    reward += 6f;
                }
            }
            reward -= Mathf.Abs(torso.angularVelocity.z) * .003f * dt;
            lowTime = upright ? 0 : lowTime + dt;
            // The fall test runs before the finish test, so a step that both falls and crosses the
            // finish counts as a fall.
            if (belly.onFloor || torso.position.y < .23f || torso.position.x < -3f || torso.position.y > 8f)
            {
                reward -= 2f;
                Stop("Bauch am Boden");
            }
            else if (torso.position.x >= Course.Finish)
            {
                reward += 30f;
                finished = true;
                Stop("Im Ziel");
            }
            else if (elapsed >= episodeSeconds) Stop("Zeit vorbei");
        }

        public void Stop(string reason)
        {
            // With alive false, Drive and Measure skip this robot until Reset. Kinematic bodies
            // are no longer moved by gravity or forces.
            alive = false;
            endReason = reason;
            foreach (var body in bodies) body.isKinematic = true;
        }
    }
}
