/*
 * Builds the pieces of an obstacle-course walking trainer: a floor-contact flag, a linear
 * controller with Tanh outputs, serializable training records, and the course itself. Brain stores
 * all its parameters in one flat weight array. That array is copied, randomly seeded, mutated with
 * clamped Gaussian noise and range-checked, and Decide maps a 27-value state to 8 commands. Course
 * creates thin BoxCollider2D objects for physics on the x-y plane, then separate cubes, text and
 * lighting for display, with lanes spread along z. NextObstacle reads the same Obstacles table,
 * which must stay sorted by x.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StrideLab
{
    /// <summary>Flags contact between the body and the planar track floor.</summary>
    public sealed class BellyContact : MonoBehaviour
    {
        /// <summary>
        /// Set true by any contact with the object named "Planar track physics". This class only
        /// ever sets it and never clears it.
        /// </summary>
        public bool onFloor;

        void OnCollisionEnter2D(Collision2D collision) { Check(collision); }
        void OnCollisionStay2D(Collision2D collision) { Check(collision); }

        /// <summary>
        /// Matching goes by GameObject name, so the floor must keep the name given in Course.
        /// Hurdle colliders are named differently and never set the flag.
        /// </summary>
        void Check(Collision2D collision)
        {
            if (collision.collider.gameObject.name == "Planar track physics") onFloor = true;
        }
    }

    /// <summary>
    /// 27 sensory inputs -> 8 Tanh actuator commands. One extra weight sets the gait
    /// frequency (0.5–3 Hz).
    /// </summary>
    [Serializable]
    public sealed class Brain
    {
        public const int Inputs = 27;
        public const int Outputs = 8;
        /// <summary>
        /// There are 8 rows of 28 weights (27 input weights plus a bias), filling indices 0–223.
        /// Index 224 is the frequency weight, which gives 225 in all.
        /// </summary>
        public const int WeightCount = 225;
        public float[] weights = new float[WeightCount];

        public Brain Copy()
        {
            var copy = new Brain();
            Array.Copy(weights, copy.weights, WeightCount);
            return copy;
        }

        /// <summary>
        /// state needs at least 27 entries and actions at least 8. For example, output 2 uses row
        /// 56, input weights 56–82 and bias 83. Tanh keeps every command within -1..1.
        /// </summary>
        public void Decide(float[] state, float[] actions)
        {
            for (var output = 0; output < Outputs; output++)
            {
                var row = output * 28;
                var value = weights[row + Inputs]; // bias.
                for (var input = 0; input < Inputs; input++) value += state[input] * weights[row + input];
                actions[output] = (float)Math.Tanh(value);
            }
        }

        /// <summary>
        /// Maps weight 224 linearly onto a frequency: weight 0 gives 1.5 Hz, weight 2 gives 2.4 Hz,
        /// and weight 4 gives 3.3 Hz, which is clamped to 3 Hz.
        /// </summary>
        public float Frequency => Mathf.Clamp(1.5f + weights[224] * 0.45f, 0.5f, 3f);

        public static Brain Random(System.Random random)
        {
            var b = new Brain();
            // Every weight, the frequency weight included, starts as normal noise with standard
            // deviation 0.55.
            for (var i = 0; i < WeightCount; i++) b.weights[i] = Gaussian(random) * 0.55f;
            return b;
        }

        public static float Gaussian(System.Random random)
        {
            // Box–Muller transform. Math.Max keeps Log away from zero, where it would return
            // negative infinity.
            return (float)(Math.Sqrt(-2 * Math.Log(Math.Max(1e-10, random.NextDouble()))) * Math.Cos(2 * Math.PI * random.NextDouble()));
        }

        /// <summary>
        /// The parent is left unchanged because Copy duplicates the array. Each weight
        /// independently has an 80% chance of getting noise scaled by sigma, and each changed
        /// weight is clamped to -5..5.
        /// </summary>
        public Brain Mutate(System.Random random, float sigma)
        {
            var child = Copy();
            for (var i = 0; i < WeightCount; i++)
                if (random.NextDouble() < 0.8) child.weights[i] = Mathf.Clamp(child.weights[i] + Gaussian(random) * sigma, -5, 5);
            return child;
        }

        /// <summary>
        /// Rejects a missing array, a wrong length, NaN, infinity, or any weight whose magnitude
        /// exceeds 20.
        /// </summary>
        public bool IsValid()
        {
            if (weights == null || weights.Length != WeightCount) return false;
            foreach (var weight in weights)
                if (float.IsNaN(weight) || float.IsInfinity(weight) || Mathf.Abs(weight) > 20) return false;
            return true;
        }
    }

    [Serializable]
    public sealed class GenerationRecord
    {
        public int generation;
        public float bestReward;
        public float averageReward;
        public float distance;
    }

    /// <summary>Versioned training state.</summary>
    [Serializable]
    public sealed class TrainingSave
    {
        public int version = 2;
        public int generation;
        public int seed;
        public int trials;
        public float recordDistance;
        /// <summary>
        /// Starts at -100000 rather than 0, so a negative reward can still compare as higher.
        /// </summary>
        public float recordReward = -100000f;
        public Brain champion;
        public Brain[] population;
        public float[] fitness;
        public GenerationRecord[] history;
    }

    public sealed class Course
    {
        public const float Finish = 26f;
        /// <summary>
        /// Lane centres sit at z = lane × 1.55, with lane 0 at z 0.
        /// </summary>
        public const float LaneWidth = 1.55f;
        // Sorted by x: position and height of each obstacle.
        public static readonly Vector2[] Obstacles =
        {
            new Vector2(7f, 0.22f),   // Seil: 22 cm.
            new Vector2(13f, 0.42f),  // Hürde eins: 42 cm.
            new Vector2(20f, 0.62f)   // Hürde zwei: 62 cm.
        };

        public static readonly Color Ink = new Color(.075f, .15f, .17f), Porcelain = new Color(.93f, .94f, .87f),
            Track = new Color(.15f, .38f, .37f), Orange = new Color(.92f, .34f, .13f);
        public readonly GameObject root;
        public readonly float width;
        /// <summary>
        /// Static, so the cache is shared by every Course and keyed by exact colour.
        /// </summary>
        private static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();

        public static Material Material(Color color)
        {
            // The null check catches a cached material that Unity has destroyed, because a
            // destroyed object compares equal to null; the material is then rebuilt.
            if (materials.TryGetValue(color, out var m) && m != null) return m;
            // Uses the Standard shader when no "RobotSurface" material resource is found.
            var prefab = Resources.Load<Material>("RobotSurface");
            var material = prefab != null ? new Material(prefab) : new Material(Shader.Find("Standard"));
            material.color = color;
            material.SetFloat("_Glossiness", 0.22f);
            materials[color] = material;
            return material;
        }

        public Course(int lanes)
        {
            root = new GameObject("Obstacle Racetrack");
            width = lanes * LaneWidth;
            // A thin two-dimensional floor for the planar physics.
            var floor = new GameObject("Planar track physics").AddComponent<BoxCollider2D>();
            floor.transform.SetParent(root.transform);
            // The floor is centred at x 12 with width 35, so it spans x -5.5 to 29.5, and its top
            // face lies at y 0.
            floor.transform.position = new Vector3(12f, -0.1f, 0f);
            floor.size = new Vector2(Finish + 9f, 0.2f);
            foreach (var obstacle in Obstacles)
            {
                var barrier = new GameObject("Planar hurdle physics").AddComponent<BoxCollider2D>();
                barrier.transform.SetParent(root.transform);
                // The rope at x 7 is a small 0.07 × 0.075 block centred at its height. Hurdles
                // stand on the floor: the 42 cm hurdle is centred at y 0.21 and is 0.42 tall.
                barrier.transform.position = new Vector3(obstacle.x, obstacle.x == 7f ? obstacle.y : obstacle.y / 2f, 0f);
                barrier.size = new Vector2(obstacle.x == 7f ? 0.07f : 0.18f, obstacle.x == 7f ? 0.075f : obstacle.y);
            }

            // These two boxes, like every Box call left at the default, keep a 3D collider next to
            // the 2D physics colliders.
            Box("Arena plinth", new Vector3(Finish / 2 - 1f, -.55f, width / 2 - .8f), new Vector3(Finish + 13, .8f, width + 5), Ink, true);
            Box("Track", new Vector3(Finish / 2 - 1f, -.1f, width / 2 - .8f), new Vector3(Finish + 9, .2f, width + .9f), Track, true);
            Box("Surround", new Vector3(10f, -1.06f, 8f), new Vector3(400f, .1f, 400f), new Color(.78f, .80f, .71f), false);
            // This loop makes lanes + 1 dividers, placed halfway between lane centres (z = lane ×
            // 1.55 − 0.775).
            for (var lane = 0; lane <= lanes; lane++)
                Box("Lane divider", new Vector3(12, .007f, lane * LaneWidth - .775f), new Vector3(34, .012f, .025f), new Color(.46f, .65f, .59f), false);
            for (var lane = 0; lane < lanes; lane++)
            {
                Text("Lane label", (lane + 1).ToString("00"), new Vector3(-1.8f, 0.018f, lane * LaneWidth), .9f, Porcelain);
                // Six squares step 0.23 along z and alternate between two x offsets 0.24 apart,
                // which makes a checker strip at the finish line.
                for (var square = 0; square < 6; square++)
                    Box("Finish checker", new Vector3(Finish + square % 2 * .24f, .016f, lane * LaneWidth - .64f + square * .23f),
                        new Vector3(.24f, .018f, .23f), Porcelain, false);
            }
            Box("Start", new Vector3(-.55f, .018f, width / 2 - .8f), new Vector3(.12f, .02f, width), Porcelain, false);
            // The two curbs that bound the playing field.
            for (var side = 0; side < 2; side++)
            {
                // One kerb lies beyond lane 0 and the other beyond the last lane's edge. Each is
                // 18 segments 2 m apart, starting at x -4.
                var z = side == 0 ? -1.7f : width + .2f;
                for (var k = 0; k < 18; k++)
                    Box("Track kerb", new Vector3(-4 + k * 2, .05f, z), new Vector3(1.95f, .18f, .5f), k % 2 == 0 ? Porcelain : Orange);
            }
            for (var o = 0; o < Obstacles.Length; o++)
            {
                var d = Obstacles[o].x;
                var h = Obstacles[o].y;
                if (o == 0)
                {
                    // The visual rope matches the 2D rope collider's cross-section and spans the
                    // full course width.
                    Box("Taut rope collider", new Vector3(d, h, width / 2 - .8f), new Vector3(.07f, .075f, width), new Color(.91f, .74f, .36f));
                    for (var pillar = 0; pillar < 2; pillar++)
                        Box("Rope post", new Vector3(d, .4f, pillar == 0 ? -1 : width - .5f), new Vector3(.15f, .8f, .15f), Porcelain);
                }
                else
                {
                    // Each lane has its own barricade.
                    for (var lane = 0; lane < lanes; lane++)
                    {
                        // Each barricade sits on the floor and matches its 2D collider's 0.18 × h
                        // profile, 1.36 wide across the lane.
                        Box("Barricade", new Vector3(d, h / 2, lane * LaneWidth), new Vector3(.18f, h, 1.36f), Orange);
                        Box("Hurdle stripe", new Vector3(d - .095f, h * .65f, lane * LaneWidth), new Vector3(.012f, .08f, 1.3f), Porcelain, false);
                    }
                }

                // One label for the whole row beside the outside lane.
                Text("Obstacle label", o == 0 ? "SEIL / 22 cm" : "HÜRDE / " + Mathf.RoundToInt(h * 100) + " cm",
                    new Vector3(d - .7f, .025f, -3f), .32f, Ink);
            }
            // A simple grandstand.
            for (var tier = 0; tier < 3; tier++)
                Box("Grandstand", new Vector3(12, tier * .45f - .4f, width + 2.7f + tier * 1.1f),
                    new Vector3(28, .5f + tier * .9f, 1), tier % 2 == 0 ? Porcelain : new Color(.57f, .66f, .6f), false);
            Text("Arena lettering", "STRIDE LAB", new Vector3(17, .02f, width + .7f), 1.3f, Porcelain);

            var lightObject = new GameObject("Afternoon sun");
            var sun = lightObject.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.1f;
            sun.color = new Color(1f, .95f, .83f);
            sun.shadows = LightShadows.Soft;
            lightObject.transform.rotation = Quaternion.Euler(47, -32, 0);
            RenderSettings.ambientLight = new Color(.68f, .76f, .78f);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            // Fog fades the distant surroundings.
            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(.8f, .83f, .75f);
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = .004f;
            // Shadows are drawn up to 100 m, which covers the 400 m surround only near the course.
            QualitySettings.shadowDistance = 100f;
            QualitySettings.antiAliasing = 4;
        }

        /// <summary>
        /// Every box is parented to root, so the whole course can be handled through that one
        /// object. collide false strips the cube's default collider.
        /// </summary>
        private void Box(string label, Vector3 position, Vector3 size, Color tint, bool collide = true)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = label;
            o.transform.SetParent(root.transform);
            o.transform.position = position;
            o.transform.localScale = size;
            o.GetComponent<Renderer>().sharedMaterial = Material(tint);
            // DestroyImmediate removes the collider at once rather than at the end of the frame.
            if (!collide) UnityEngine.Object.DestroyImmediate(o.GetComponent<Collider>());
        }

        private void Text(string label, string content, Vector3 position, float size, Color tint)
        {
            var text = new GameObject(label).AddComponent<TextMesh>();
            text.transform.SetParent(root.transform);
            text.text = content;
            text.fontSize = 64;
            // With font size 64, a size of 0.9 gives a character size of 0.1125.
            text.characterSize = size / 8f;
            text.color = tint;
            text.anchor = TextAnchor.MiddleCenter;
            text.transform.position = position;
            // Lay the text flat on the track.
            text.transform.rotation = Quaternion.Euler(90, -90, 0);
        }

        /// <summary>
        /// Returns the first obstacle whose x plus 0.65 exceeds x, so an obstacle stays "next"
        /// until the body is 0.65 past it. For example, x 7.5 gives the rope (7.65 &gt; 7.5), while
        /// x 7.7 gives the hurdle at 13.
        /// </summary>
        public Vector2 NextObstacle(float x)
        {
            foreach (var obstacle in Obstacles)
                if (obstacle.x + .65f > x) return obstacle;
            // Past 20.65 every obstacle is behind, so a zero-height point beyond the finish is
            // returned.
            return new Vector2(29f, 0f);
        }
    }

}
