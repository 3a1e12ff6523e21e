/*
 * Draws the lab's whole on-screen interface with immediate-mode GUI on every OnGUI pass. It reads
 * state from the referenced Lab and writes user choices straight back into its fields or calls its
 * methods. OnGUI scales a virtual 900-unit-tall canvas to the screen, then draws the header, the
 * 304-unit sidebar on the right, an optional joint panel and the footer in that order, so later
 * panels paint over earlier ones. Styles and the fill texture are built on the first drawn frame
 * and reused afterwards.
 */
using UnityEngine;
using System.Linq;

namespace StrideLab
{
    public sealed class LabHud : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before anything draws; OnGUI returns at once while it is null or not
        /// yet initialized.
        /// </summary>
        public Lab lab;

        private readonly Color paper = new Color(0.96f, 0.95f, 0.9f);
        private readonly Color muted = new Color(0.32f, 0.4f, 0.38f);
        private readonly Color rule = new Color(0.79f, 0.82f, 0.76f);
        /// <summary>
        /// Built once by Styles; button's text colour is changed for each button and then restored.
        /// </summary>
        private GUIStyle title, heading, body, small, number, button, tiny;
        private Texture2D pixel;
        /// <summary>
        /// Width left of the sidebar in virtual units. It is recomputed every OnGUI and shared by
        /// the header, the footer and the sidebar's x position.
        /// </summary>
        private float contentWidth;

        private void Styles()
        {
            // pixel doubles as the built flag, so the styles are created only once, inside OnGUI
            // where GUI.skin is usable.
            if (pixel != null) return;
            pixel = Texture2D.whiteTexture;
            title = Style(42, FontStyle.Bold, Course.Ink);
            heading = Style(21, FontStyle.Bold, Course.Ink);
            body = Style(14, FontStyle.Normal, Course.Ink);
            small = Style(12, FontStyle.Normal, muted);
            tiny = Style(11, FontStyle.Normal, muted);
            number = Style(30, FontStyle.Bold, Course.Ink);
            button = Style(13, FontStyle.Bold, Course.Ink);
            button.alignment = TextAnchor.MiddleCenter;
        }

        private GUIStyle Style(int size, FontStyle weight, Color color)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = weight,
                wordWrap = false,
                normal = { textColor = color },
                padding = new RectOffset(0, 0, 0, 0)
            };
        }

        /// <summary>
        /// Tints the shared white texture through GUI.color and restores the previous colour, so
        /// later drawing is not tinted.
        /// </summary>
        private void Fill(Rect rect, Color color)
        {
            var before = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, pixel);
            GUI.color = before;
        }

        private void Label(float x, float y, float w, float h, string text, GUIStyle style)
        {
            GUI.Label(new Rect(x, y, w, h), text, style);
        }

        /// <summary>
        /// Draws its own background and centred label, then lays an invisible GUI.Button over the
        /// rect to catch the click. Background priority is disabled, then active, then hovered,
        /// then idle. A disabled button still draws but always returns false.
        /// </summary>
        private bool Button(Rect rect, string text, bool active = false, bool enabled = true)
        {
            var hover = rect.Contains(Event.current.mousePosition);
            Fill(rect, !enabled ? new Color(0.86f, 0.87f, 0.81f) : active ? Course.Ink : hover ? new Color(0.85f, 0.88f, 0.8f) : new Color(0.89f, 0.91f, 0.84f));
            var old = button.normal.textColor;
            button.normal.textColor = !enabled ? muted : active ? paper : Course.Ink;
            GUI.Label(rect, text, button);
            // The button style is shared by every button, so its text colour is put back after
            // each one.
            button.normal.textColor = old;
            return enabled && GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        private void OnGUI()
        {
            if (lab == null || !lab.initialized) return;
            Styles();
            // Layout below assumes a 900-unit-high screen; at 1800 px height scale is 2, and a
            // 3840 px wide screen gives width 1920, so the sidebar starts at 1616.
            float scale = Screen.height / 900f;
            var old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            float width = Screen.width / scale;
            contentWidth = width - 304f;
            Header();
            Sidebar(contentWidth);
            JointReadout();
            Footer();
            // Restores the matrix so GUI drawn elsewhere is not scaled.
            GUI.matrix = old;
        }

        private void Header()
        {
            Fill(new Rect(0, 0, contentWidth, 123), paper);
            Label(30, 15, 350, 53, "STRIDE LAB", title);
            Label(32, 70, 450, 25, "Kleine Roboter. Große erste Schritte.", body);
            string mood = lab.championMode ? "CHAMPION" : lab.paused ? "PAUSIERT" : "TRAINING LÄUFT";
            Label(contentWidth - 210, 28, 185, 22, mood, small);
            Label(contentWidth - 210, 53, 190, 22, $"12 Roboter · {lab.episodeTime:0.0} / 14 s", small);
            Fill(new Rect(32, 105, contentWidth - 64, 3), rule);
            // Fills in proportion to episode time, clamped so it never overruns the track; halfway
            // through an episode it covers half of contentWidth - 64.
            Fill(new Rect(32, 105, (contentWidth - 64) * Mathf.Clamp01(lab.episodeTime / Lab.EpisodeLength), 3), Course.Orange);
            if (lab.paused)
            {
                Fill(new Rect(contentWidth * 0.5f - 110, 150, 220, 42), paper);
                Label(contentWidth * 0.5f - 76, 161, 200, 25, "Pause · Leertaste", body);
            }
        }

        private void Sidebar(float x)
        {
            Fill(new Rect(x, 0, 304, 900), paper);
            Fill(new Rect(x, 0, 1, 900), rule);
            x += 22;
            Label(x, 24, 250, 30, "Lernen durch Versuche", heading);
            Label(x, 61, 250, 18, "GENERATION", small);
            Label(x, 82, 115, 40, $"{lab.generation:0000}", number);
            Label(x + 124, 85, 140, 20, $"{lab.trials} Versuche", body);
            Label(x + 124, 106, 140, 18, "36 Versuche / Lernrunde", tiny);
            Fill(new Rect(x, 137, 260, 1), rule);
            Label(x, 152, 250, 23, "Bisher am weitesten", body);
            Label(x, 179, 240, 40, $"{lab.recordDistance:0.00} m", number);
            Label(x, 219, 250, 20, lab.champion == null ? "Noch kein bewerteter Durchlauf" : $"Beste Belohnung: {lab.recordReward:0.0}", small);
            Label(x, 254, 260, 22, "Fortschritt pro Generation", body);
            Graph(new Rect(x, 288, 260, 87));
            Label(x, 388, 200, 22, "Roboter beobachten", body);
            Label(x, 413, 260, 18, "Anklicken für die Nahansicht", small);
            // Robots are ranked by distance each frame and only the first Lab.VisibleRobots get
            // rows. That count may not exceed the number of robots, since rows index the sorted
            // array directly.
            var robots = lab.robots.OrderByDescending(r => r.distance).ToArray();
            for (int i = 0; i < Lab.VisibleRobots; i++)
            {
                var robot = robots[i];
                float y = 441 + i * 22;
                var row = new Rect(x - 4, y - 1, 268, 22);
                if (robot.index == lab.selected) Fill(row, new Color(0.84f, 0.88f, 0.79f));
                Fill(new Rect(x + 2, y + 6, 7, 7), robot.color);
                Label(x + 19, y, 80, 22, robot.name, small);
                Label(x + 100, y, 75, 22, $"{robot.distance:0.00} m", small);
                // In champion mode only robot index 0 shows a state; every other row shows a dash.
                string state = lab.championMode && robot.index != 0 ? "—" : robot.finished ? "Ziel" : robot.alive ? "aktiv" : "gestürzt";
                Label(x + 186, y, 77, 22, state, tiny);
                // Stores the robot's index, not its rank, and switches on the close-up that
                // JointReadout draws.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) { lab.selected = robot.index; lab.closeup = true; }
            }
            Fill(new Rect(x, 720, 260, 1), rule);
            Label(x, 734, 260, 22, "So bekommen sie Punkte", body);
            Label(x, 766, 260, 22, "+ 4  je Meter vorwärts", small);
            Label(x, 790, 260, 22, "+ 6  je überwundenem Hindernis", small);
            Label(x, 814, 260, 22, "+ 30  im Ziel     − 2  beim Sturz", small);
            Label(x, 852, 266, 22, "Lokales Lernen · automatische Sicherung", tiny);
        }

        private void Graph(Rect rect)
        {
            Fill(rect, new Color(0.89f, 0.91f, 0.84f));
            for (int i = 1; i < 3; i++) Fill(new Rect(rect.x, rect.y + i * rect.height / 3, rect.width, 1), rule);
            int count = lab.history.Count;
            // With fewer than two entries there is no segment to draw, and the x spacing below
            // would divide by zero.
            if (count < 2) { Label(rect.x + 10, rect.y + 31, rect.width - 20, 24, "Die erste Generation läuft …", small); return; }
            // Plots at most the last 100 entries; with 150 entries first is 50 and the 100 points
            // sit rect.width / 99 apart.
            int first = Mathf.Max(0, count - 100);
            // The y scale never drops below 1 m, so tiny early distances do not fill the full
            // height.
            float max = Mathf.Max(1, lab.history.Skip(first).Max(h => h.distance));
            float previous = 0;
            for (int i = first; i < count; i++)
            {
                float value = lab.history[i].distance;
                if (i > first)
                {
                    // Zero maps to 4 units above the bottom and max to 10 units below the top,
                    // leaving room for the max label.
                    var a = new Vector2(rect.x + (i - first - 1) * rect.width / (count - first - 1), rect.yMax - 4 - previous / max * (rect.height - 14));
                    var b = new Vector2(rect.x + (i - first) * rect.width / (count - first - 1), rect.yMax - 4 - value / max * (rect.height - 14));
                    Line(a, b, Course.Orange, 2.2f);
                }
                previous = value;
            }
            Label(rect.x + 7, rect.y + 3, 100, 20, $"{max:0.0} m", tiny);
        }

        /// <summary>
        /// Rotates the GUI matrix about a by the segment's angle, fills a bar of the segment's
        /// length starting at a, then restores the matrix. The rotation composes with the scale set
        /// in OnGUI.
        /// </summary>
        private void Line(Vector2 a, Vector2 b, Color tint, float thickness)
        {
            var matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, a);
            Fill(new Rect(a.x, a.y, Vector2.Distance(a, b), thickness), tint);
            GUI.matrix = matrix;
        }

        private void Footer()
        {
            Fill(new Rect(0, 758, contentWidth, 142), paper);
            Fill(new Rect(30, 758, contentWidth - 60, 1), rule);
            if (Button(new Rect(30, 777, 100, 34), lab.paused ? "Weiter" : "Pause", lab.paused)) lab.paused = !lab.paused;
            Label(148, 784, 70, 20, "Tempo", small);
            for (int i = 0; i < Lab.Speeds.Length; i++)
                if (Button(new Rect(205 + i * 49, 777, 44, 34), $"{Lab.Speeds[i]}×", lab.speedIndex == i)) lab.speedIndex = i;
            // Enabled only once a champion exists.
            if (Button(new Rect(416, 777, 142, 34), lab.championMode ? "Zurück zum Lernen" : "Champion ansehen", lab.championMode, lab.champion != null)) lab.ToggleChampion();
            // From a close-up this always goes to the overview; otherwise it flips overview.
            // Either way the close-up and the selection are cleared.
            if (Button(new Rect(568, 777, 108, 34), lab.overview && !lab.closeup ? "Näher heran" : "Ganze Strecke")) { lab.overview = !lab.overview || lab.closeup; lab.closeup = false; lab.selected = -1; }
            if (Button(new Rect(30, 821, 100, 29), "Speichern")) lab.Save(true);
            if (Button(new Rect(140, 821, 128, 29), "Neu anfangen")) lab.RequestReset();
            Label(285, 826, contentWidth - 300, 22, "Physik mit 8 Gelenken · seitlich geführt · Balancehilfe an", tiny);
            if (!string.IsNullOrEmpty(lab.notice)) Label(30, 866, contentWidth - 50, 25, lab.notice, small);
            else Label(30, 866, contentWidth - 50, 25, "Leertaste: Pause    C: Kamera    S: Speichern  ·  Ein guter Lauf entsteht durch viele Versuche.", tiny);
        }

        private void JointReadout()
        {
            if (!lab.closeup) return;
            // Champion mode always shows robot 0. Otherwise it shows the clicked robot, with its
            // index used as an array position, or lab.Leader when nothing is selected.
            var robot = lab.championMode ? lab.robots[0] : lab.selected >= 0 ? lab.robots[lab.selected] : lab.Leader;
            Fill(new Rect(30, 535, 221, 198), paper);
            Label(44, 547, 190, 24, $"{robot.name} · +{robot.reward:0.000} Punkte", body);
            // Order matches the robot's joint array: hips and knees at 0 to 3, shoulders and
            // elbows at 4 to 7.
            string[] names = { "Hüfte links", "Knie links", "Hüfte rechts", "Knie rechts",
                               "Schulter links", "Ellbogen links", "Schulter rechts", "Ellbogen rechts" };
            for (int i = 0; i < 8; i++)
            {
                float y = 579 + i * 17;
                Label(44, y - 2, 120, 19, names[i], tiny);
                Fill(new Rect(170, y + 3, 65, 5), rule);
                float value = robot.actions[i];
                // The bar grows left or right from the centre at 202.5. An action of 1 fills the
                // right half of the 65-unit track, and -0.5 gives a bar starting at 186.25 that is
                // 16.25 wide.
                Fill(new Rect(202.5f + Mathf.Min(0, value) * 32.5f, y + 3, Mathf.Abs(value) * 32.5f, 5), robot.color);
                Fill(new Rect(202, y + 1, 1, 9), muted);
            }
        }
    }
}
