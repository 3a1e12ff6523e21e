// One test for each job of the game (../shared/jobs.md), through the lab as Lab.Bootstrap makes it
// or the player run as a process; then the rules that the jobs rest on.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using StrideLab;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs each test against its own temporary HOME, which Application.persistentDataPath reads, so
/// every test starts with no save. The lab, GUI, input and HOME are process-wide static state, so
/// the assembly attribute above makes the tests run one at a time.
/// </summary>
public sealed class LabTests : IDisposable
{
    /// <summary>
    /// These are typed commands for Player.Frame or for the player's standard input: "click x y" in
    /// screen pixels on the 1600×900 screen. They hit a robot row, the champion button and the
    /// reset button.
    /// </summary>
    const string RowClick = "click 1400 451", ChampionClick = "click 480 790", ResetClick = "click 200 835";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh directory.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("stride-").FullName;
    /// <summary>
    /// Builds the same path that persistentDataPath builds from HOME. It is only right after the
    /// constructor has set HOME.
    /// </summary>
    string SaveFile => Path.Combine(home, ".config", "unity3d", "StrideLab", "training.json");

    public LabTests() => Environment.SetEnvironmentVariable("HOME", home);
    public void Dispose()
    {
        // Dispose also runs after a failed assert, so a lab left running is quit here before its
        // directory goes. Tests that already called Player.Quit reach this second call too.
        Player.Quit();
        // The recursive delete removes the save and its .bak, .tmp and .before-reset siblings, the
        // captures and any result files.
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Returns the Lab only after one frame has run, so anything the first frame does, such as
    /// loading the save, is done before the test looks.
    /// </summary>
    static Lab Start()
    {
        Player.Start();
        Player.Frame(null);
        return UnityEngine.Object.FindAnyObjectByType<Lab>();
    }

    static void Train(Lab lab, int generation)
    {
        // The 100000 cap keeps a lab that never advances from hanging the run. The caller's
        // asserts then fail instead.
        for (int i = 0; i < 100000 && lab.generation < generation; i++) lab.Tick();
    }

    /// <summary>
    /// Runs one frame with optional input, then captures it. CaptureScreenshot writes GUI.drawn,
    /// the labels of the frame just presented, one line each as "rect text", so asserts search
    /// plain text.
    /// </summary>
    string Screen(string typed = null)
    {
        Player.Frame(typed);
        var path = Path.Combine(home, "capture.txt");
        ScreenCapture.CaptureScreenshot(path);
        return File.ReadAllText(path);
    }

    /// <summary>
    /// JsonUtility maps public fields only, so TrainingSave is read the same way the lab writes it.
    /// </summary>
    TrainingSave Saved(string path) => JsonUtility.FromJson<TrainingSave>(File.ReadAllText(path));

    Process Launch(string arguments)
    {
        // Runs the built player as a child process. HOME points at this test's directory, so its
        // default save path is the one SaveFile names.
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "player.dll") + " " + arguments)
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["HOME"] = home;
        var process = Process.Start(info);
        // Standard error is drained and thrown away, so the child never blocks on a full error
        // pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    (int code, string output) Run(string arguments)
    {
        using var process = Launch(arguments);
        // Closing standard input at once gives the player end of input, so it gets no typed
        // commands.
        process.StandardInput.Close();
        // Standard output is read asynchronously before waiting. Waiting first could deadlock once
        // the output fills the pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(120000));
        return (process.ExitCode, output.Result);
    }

    [Fact]
    public void StartBuildsTheLabAndLoadsTheSavedTraining()
    {
        // Reaching generation 2 triggers the autosave (checked in the next test). The second Start
        // must then load it from disk.
        Train(Start(), 2);
        Player.Quit();
        var lab = Start();
        Assert.Equal(12, lab.robots.Length);
        Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<Camera>());
        Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<LabHud>());
        Assert.Equal(2, lab.generation);
        Assert.Equal("Lernstand geladen · Generation 2", lab.notice);
        for (int i = 0; i < 30; i++) lab.Tick();
        // After 30 ticks every torso height stays between 1 and 1.6.
        Assert.All(lab.robots, r => Assert.InRange(r.torso.position.y, 1f, 1.6f)); // they stand on the track
    }

    [Fact]
    public void TrainingRecordsAGenerationWithHistoryAndAutosaveAfter36Runs()
    {
        var lab = Start();
        for (int i = 0; i < 60; i++) lab.Tick();
        Assert.Contains(lab.robots[0].joints, j => Math.Abs(j.angle) > 1f); // the brain moves the joints
        var log = new StringWriter();
        var stdout = Console.Out;
        // The generation summary goes to Console.Out, so stdout is swapped for a StringWriter. The
        // finally puts it back even when Train throws.
        Console.SetOut(log);
        try { Train(lab, 2); }
        finally { Console.SetOut(stdout); }
        // At least the 36 runs of one generation; the result file below shows a population of 36.
        // The range allows up to 11 more runs counted before Train stops.
        Assert.InRange(lab.trials, 36, 47);
        Assert.Equal(1, Assert.Single(lab.history).generation);
        Assert.StartsWith("STRIDE generation=1 ", log.ToString());
        Assert.True(lab.recordDistance > 0f);
        Assert.NotNull(lab.champion);
        // The autosave already holds generation 2, the one now training.
        Assert.Equal(2, Saved(SaveFile).generation);
    }

    [Fact]
    public void HeadlessRunWritesTheResultsAndFailsWhereItCannotWrite()
    {
        // The "results" directory does not exist yet, so exit code 0 means the player created it.
        string output = Path.Combine(home, "results", "out.json"), save = Path.Combine(home, "save.json");
        var (code, text) = Run($"-stride-test -stride-generations 2 -stride-output {output} -stride-save {save}");
        Assert.Equal(0, code);
        Assert.Equal(2, text.Split('\n').Count(l => l.StartsWith("STRIDE generation=")));
        Assert.Contains("STRIDE_TEST_PASS " + output, text);
        var result = Saved(output);
        // After two trained generations the file says 3. It names the generation to train next, as
        // the autosave says 2 after one.
        Assert.Equal(3, result.generation);
        Assert.Equal(36, result.population.Length);
        Assert.Equal(2, result.history.Length);
        Assert.True(result.recordDistance > 0f);
        Assert.False(File.Exists(save)); // a headless run neither saves nor autosaves
        // A plain file named "file" makes home/file/out.json unwritable, and the run must then
        // exit with code 1.
        File.WriteAllText(Path.Combine(home, "file"), "");
        Assert.Equal(1, Run($"-stride-test -stride-generations 1 -stride-output {Path.Combine(home, "file", "out.json")}").code);
    }

    [Fact]
    public void SaveWritesThroughTmpKeepsTheOldFileAsBakAndReportsFailure()
    {
        var lab = Start();
        Player.Frame("S");
        Assert.Equal("Lernstand gespeichert.", lab.notice);
        var first = File.ReadAllText(SaveFile);
        // Changing the generation before the button at 80 835 makes the second save differ from
        // the first. The .bak must then hold the first text.
        lab.generation = 5;
        Player.Frame("click 80 835");
        Assert.Equal(5, Saved(SaveFile).generation);
        Assert.Equal(first, File.ReadAllText(SaveFile + ".bak"));
        Assert.False(File.Exists(SaveFile + ".tmp"));
        // A directory standing at the .tmp path makes writing the temporary file fail, so the save
        // must report failure.
        Directory.CreateDirectory(SaveFile + ".tmp");
        Player.Frame("S");
        Assert.StartsWith("Speichern fehlgeschlagen", lab.notice);
    }

    [Fact]
    public void LoadRestoresTheTrainingFallsBackToBakAndRejectsBadFiles()
    {
        var trained = Start();
        Train(trained, 2);
        Player.Quit();
        var good = Saved(SaveFile);
        // Only the backup exists after the move, so this Start must load from .bak.
        File.Move(SaveFile, SaveFile + ".bak", true);
        var lab = Start();
        Assert.Equal(2, lab.generation);
        Assert.Equal(good.history[0].bestReward, Assert.Single(lab.history).bestReward);
        Assert.Equal(good.champion.weights, lab.champion.weights);
        Assert.Equal(good.population[3].weights, lab.robots[3].brain.weights);
        lab.Save(false);
        Assert.Equal(good.fitness, Saved(SaveFile).fitness);
        Player.Quit();
        // Each edit breaks one value the loader must refuse. They are a wrong version, a
        // population or fitness array one short, a NaN fitness or weight, and a record distance or
        // reward out of range.
        Action<TrainingSave>[] damages =
        {
            s => s.version = 3, s => s.population = s.population.Skip(1).ToArray(), s => s.fitness = s.fitness.Skip(1).ToArray(),
            s => s.fitness[4] = float.NaN, s => s.population[2].weights[7] = float.NaN, s => s.recordDistance = 29.5f,
            s => s.recordReward = 201f
        };
        // Each edit round-trips through JsonUtility, so the file stays valid JSON apart from that
        // one fault. The last entry writes text that is not JSON at all.
        foreach (var damage in damages.Select(d => (Action<string>)(path => { var s = Saved(path); d(s); File.WriteAllText(path, JsonUtility.ToJson(s, true)); }))
                     .Append(path => File.WriteAllText(path, "{ damaged")))
        {
            // The good save is rewritten every pass, so exactly one fault is present at a time.
            File.WriteAllText(SaveFile, JsonUtility.ToJson(good, true));
            damage(SaveFile);
            lab = Start();
            // Any refused file leaves a fresh training at generation 1 with no history.
            Assert.Equal(1, lab.generation);
            Assert.Empty(lab.history);
            Assert.Equal("Speicherstand konnte nicht geladen werden. Neues Training.", lab.notice);
            Player.Quit();
        }
    }

    [Fact]
    public void ResetNeedsASecondClickWithin4SecondsAndKeepsTheOldFile()
    {
        var lab = Start();
        Train(lab, 2);
        var before = File.ReadAllText(SaveFile);
        // The first click only arms the reset; the generation stays 2.
        Player.Frame(ResetClick);
        Assert.Equal(2, lab.generation);
        Assert.StartsWith("Zum Neustart noch einmal klicken", lab.notice);
        Player.Frame(ResetClick);
        Assert.Equal(1, lab.generation);
        Assert.Empty(lab.history);
        Assert.Null(lab.champion);
        // The old save is kept as .before-reset, and the new save holds generation 1.
        Assert.Equal(before, File.ReadAllText(SaveFile + ".before-reset"));
        Assert.Equal(1, Saved(SaveFile).generation);
    }

    [Fact]
    public void ChampionRunsTheBestBrainAloneOnRobot0()
    {
        var lab = Start();
        Player.Frame(ChampionClick);
        // Before any generation has finished there is no champion, so the button does nothing.
        Assert.False(lab.championMode); // no champion yet
        Train(lab, 2);
        Player.Frame(ChampionClick);
        Assert.True(lab.championMode);
        Assert.Same(lab.champion, lab.robots[0].brain);
        Assert.All(lab.robots.Skip(1), r => Assert.False(r.root.activeInHierarchy));
        float idle = lab.robots[1].elapsed;
        for (int i = 0; i < 20; i++) lab.Tick();
        // Hidden robots are not simulated: their clocks do not move over 20 ticks.
        Assert.Equal(idle, lab.robots[1].elapsed);
        Assert.Contains("Zurück zum Lernen", Screen());
        Player.Frame(ChampionClick);
        Assert.False(lab.championMode);
        Assert.All(lab.robots, r => Assert.True(r.root.activeInHierarchy));
    }

    [Fact]
    public void SpaceEscapeAndThePauseButtonPauseTheTraining()
    {
        var lab = Start();
        Player.Frame("Space");
        Assert.True(lab.paused);
        float time = lab.robots[0].elapsed;
        // Real time passes here, so a running lab would have advanced elapsed on the next frame.
        Thread.Sleep(50);
        Assert.Contains("Pause · Leertaste", Screen());
        Assert.Equal(time, lab.robots[0].elapsed);
        // Escape also toggles the pause, here back off.
        Player.Frame("Escape");
        Assert.False(lab.paused);
        Player.Frame("click 80 790");
        Assert.True(lab.paused);
        Assert.Contains("Weiter", Screen());
    }

    [Fact]
    public void SpeedButtonsScaleTheSimulatedTimeOfAFrame()
    {
        var lab = Start();
        // Adds the count of finished runs to the longest robot clock.
        float Simulated() => lab.robots.Max(r => r.elapsed) + lab.trials;
        Thread.Sleep(120);
        Player.Frame(null);
        // At 1×, 120 ms of real time counts at most 0.1 s in a frame, hence the 0.05–0.2 range.
        Assert.InRange(Simulated(), 0.05f, 0.2f); // 1×: a frame counts at most 0.1 s
        Player.Frame("click 370 790");
        Assert.Equal(3, lab.speedIndex);
        float before = Simulated();
        Thread.Sleep(120);
        Player.Frame(null);
        // 120 ms of real time gives over 2 s of simulated time at speed index 3, more than 16
        // times real time.
        Assert.True(Simulated() - before > 2f);
    }

    [Fact]
    public void CameraSwitchesTheOverviewAndOpensTheCloseUpOfAClickedRobot()
    {
        var lab = Start();
        var camera = UnityEngine.Object.FindAnyObjectByType<Camera>();
        float size = camera.orthographicSize;
        Player.Frame("C");
        Assert.True(lab.overview);
        // Real time passes before the next frame so the camera size can change.
        Thread.Sleep(100);
        Player.Frame(null);
        Assert.True(camera.orthographicSize > size);
        Player.Frame(RowClick);
        Assert.True(lab.closeup);
        Assert.Contains($"{lab.robots[lab.selected].name} · +", Screen());
        // The button at 600 790 leaves the close-up for the overview and clears the selection to
        // -1.
        Player.Frame("click 600 790");
        Assert.True(lab.overview && !lab.closeup);
        Assert.Equal(-1, lab.selected);
    }

    [Fact]
    public void HudShowsHeaderSidebarRobotsAndFooter()
    {
        var lab = Start();
        Train(lab, 2);
        var screen = Screen();
        foreach (var text in new[] { "STRIDE LAB", "TRAINING LÄUFT", "/ 14 s", "GENERATION", "0002", $"{lab.trials} Versuche",
                     $"{lab.recordDistance:0.00} m", "Beste Belohnung:", "Fortschritt pro Generation", "Speichern", "64×" })
            Assert.Contains(text, screen);
        Assert.All(lab.robots, r => Assert.Contains(r.name, screen));
        // One status row per robot, each ending in its state word.
        Assert.Equal(12, screen.Split('\n').Count(l => l.EndsWith(" aktiv") || l.EndsWith(" gestürzt") || l.EndsWith(" Ziel")));
    }

    [Fact]
    public void ScreenshotAfter3SecondsHoldsThePausedPreviewAndTheClickedCloseUp()
    {
        var shot = Path.Combine(home, "screen.txt");
        using var process = Launch($"-stride-preview -stride-screenshot {shot}");
        process.StandardInput.WriteLine(RowClick);
        // Waits up to 20 s for the screenshot file. The extra 300 ms gives the player time to
        // finish writing it before it is read.
        for (int i = 0; i < 200 && !File.Exists(shot); i++) Thread.Sleep(100);
        Thread.Sleep(300);
        // Preview mode keeps running, so the process is killed once the file exists.
        process.Kill();
        var screen = File.ReadAllText(shot);
        foreach (var text in new[] { "STRIDE LAB", "PAUSIERT", "0001", "PICO", "0.00 m", "aktiv", "Hüfte links", "Ellbogen rechts" })
            Assert.Contains(text, screen);
    }

    [Fact]
    public void CtrlCSavesTheTrainingAndExits0()
    {
        var save = Path.Combine(home, "quit.json");
        using var process = Launch($"-stride-save {save}");
        Thread.Sleep(2500);
        // Sends SIGINT through the Unix kill command after 2.5 s, once the player is running.
        Process.Start("kill", $"-INT {process.Id}").WaitForExit();
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(0, process.ExitCode);
        Assert.Equal(1, Saved(save).generation);
    }

    [Fact]
    public void MeasurePaysNewGroundOnceObstaclesFinishAndEndsByFallOrTime()
    {
        var robot = new Robot(0, 0f, new Color(1, 1, 1), new Course(1));
        robot.Reset(Brain.Random(new System.Random(1)));
        // Places the torso and measures one 0.01 s step against the 14 s limit.
        void At(float x, float y = 1.55f) { robot.torso.position = new Vector3(x, y, 0); robot.Measure(.01f, 14f); }
        At(3f);
        // New ground pays 4 per metre: 3 m × 4 = 12.
        Assert.Equal(12f, robot.reward, 0.01f);
        At(2f);
        At(3f);
        // Walking back and returning to x = 3 pays nothing again.
        Assert.Equal(12f, robot.reward, 0.01f);
        At(7.7f);
        // At 7.7 the robot is more than 0.65 past the obstacle at 7. It earns 4.7 m × 4 = 18.8
        // plus 6, so 36.8 in all.
        Assert.Equal(12f + 4.7f * 4 + 6, robot.reward, 0.01f);
        At(26f);
        Assert.Equal(152f, robot.reward, 0.05f);
        Assert.Equal(("Im Ziel", true, false), (robot.endReason, robot.finished, robot.alive));
        robot.Reset(robot.brain);
        At(0f, .2f);
        // A torso at 0.2 ends the run at once with a reward of -2.
        Assert.Equal((-2f, "Bauch am Boden", false), (robot.reward, robot.endReason, robot.alive));
        robot.Reset(robot.brain);
        robot.elapsed = 14f;
        At(0f);
        Assert.Equal(("Zeit vorbei", false), (robot.endReason, robot.alive));
    }

    [Fact]
    public void BrainDecidesByRowsClampsFrequencyMutatesACopyAndValidatesWeights()
    {
        var brain = new Brain();
        // Rows are 28 weights each. This entry alone gives row 2 an output of tanh(0.5), so column
        // Inputs acts as a constant term.
        brain.weights[2 * 28 + Brain.Inputs] = .5f;
        // A weight of 2 on state[3] = 0.25 gives row 1 a sum of 0.5, so its output is also
        // tanh(0.5).
        brain.weights[1 * 28 + 3] = 2f;
        var state = new float[27];
        state[3] = .25f;
        var actions = new float[8];
        brain.Decide(state, actions);
        Assert.Equal(new[] { 0f, MathF.Tanh(.5f), MathF.Tanh(.5f), 0, 0, 0, 0, 0 }, actions, (a, b) => Math.Abs(a - b) < 1e-6);
        Assert.Equal(1.5f, brain.Frequency);
        // Weight 224 is the one after the eight 28-weight rows. A value of 0 gives a frequency of
        // 1.5, and extreme values clamp it to 3 and 0.5.
        brain.weights[224] = 10f;
        Assert.Equal(3f, brain.Frequency);
        brain.weights[224] = -10f;
        Assert.Equal(.5f, brain.Frequency);
        Array.Fill(brain.weights, 4.9f);
        // Mutation leaves the parent's weights unchanged and keeps the child's weights within ±5,
        // even at a scale of 10.
        var child = brain.Mutate(new System.Random(2), 10f);
        Assert.All(brain.weights, w => Assert.Equal(4.9f, w));
        Assert.All(child.weights, w => Assert.InRange(w, -5f, 5f));
        Assert.Contains(child.weights, w => w != 4.9f);
        Assert.True(child.IsValid());
        // Refused weights are 224 weights instead of 225, NaN values, and values of 20.5.
        foreach (var bad in new[] { new float[224], Enumerable.Repeat(float.NaN, 225).ToArray(), Enumerable.Repeat(20.5f, 225).ToArray() })
            Assert.False(new Brain { weights = bad }.IsValid());
    }

    [Fact]
    public void NextObstacleStaysUntil065PastItThenPointsBeyondTheFinish()
    {
        var course = new Course(1);
        // At 7.6 the robot is still within 0.65 of the obstacle at 7; at 7.7 the next one, at 13,
        // is returned.
        Assert.Equal(new Vector2(7f, .22f), course.NextObstacle(7.6f));
        Assert.Equal(new Vector2(13f, .42f), course.NextObstacle(7.7f));
        // Past the last obstacle, the point returned is x = 29 with height 0.
        Assert.Equal(new Vector2(29f, 0f), course.NextObstacle(20.7f));
    }
}
