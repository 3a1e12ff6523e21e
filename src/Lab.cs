/*
 * Trains a population of 36 brains by steady-state evolution while 12 visible robots run side by
 * side, each robot's finished run being scored and immediately replaced by the next candidate.
 * Update turns real time into fixed physics steps; Tick drives the robots, steps the physics by
 * hand and hands each finished robot to Record, which updates the population, champion and
 * per-generation history. NextBrain picks what a freed robot runs next: first the untried starting
 * brains, then random or mutated top performers. Progress is saved as JSON after every generation
 * and reloaded at start, and a command-line test mode runs a set number of generations, writes
 * results and quits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace StrideLab{public sealed class Lab:MonoBehaviour{public const int VisibleRobots=12,PopulationSize=36;public const float Step=1f/90f,EpisodeLength=14f;public static readonly int[] Speeds={1,4,16,64};public Robot[] robots;public Course course;public int generation=1,heat,trials;public float episodeTime,recordReward=-100000f,recordDistance;public readonly List<GenerationRecord>history=new List<GenerationRecord>();public bool paused,championMode,overview,closeup,balanceAssist=true;public int speedIndex;public Brain champion;public int selected=-1;public string SavePath{get;private set;}public string notice="Neue Roboter. Noch keine Erfahrung.";public bool initialized;Brain[]population;Brain[]initialBrains;int nextInitial=VisibleRobots;int windowCount;float windowTotal,windowDistance;float windowBest=-100000f;readonly float[]rewards=new float[PopulationSize];readonly float[]distances=new float[PopulationSize];int seed=74291;System.Random random;Camera view;float accumulator,noticeUntil,resetUntil;int testGenerations;string testOutput;bool testMode,screenshotTaken;SimulationMode2D previousSimulation;bool previousLayerIgnore;LabHud hud;
/// <summary>
/// Runs after the first scene loads and adds the component only when none exists, so Awake and
/// Initialize run exactly once without scene setup.
/// </summary>
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Bootstrap(){if(FindAnyObjectByType<Lab>()==null){new GameObject("Stride Lab").AddComponent<Lab>();}}
void Awake(){if(Application.isPlaying)Initialize();}
public void Initialize(){if(initialized)return;initialized=true;
// The previous simulation mode and layer 8 self-collision are stored so OnDestroy can restore
// them; script mode means physics advances only through Physics2D.Simulate in Tick, and bodies on
// layer 8 pass through each other.
Application.runInBackground=true;Application.targetFrameRate=60;previousSimulation=Physics2D.simulationMode;previousLayerIgnore=Physics2D.GetIgnoreLayerCollision(8,8);Physics2D.simulationMode=SimulationMode2D.Script;Physics2D.IgnoreLayerCollision(8,8,true);Physics2D.gravity=new Vector2(0f,-9.81f);Physics2D.positionIterations=12;Physics2D.velocityIterations=12;string[]args=Environment.GetCommandLineArgs();testMode=args.Contains("-stride-test");int gens;testGenerations=int.TryParse(Argument(args,"-stride-generations"),out gens)?gens:30;testOutput=Argument(args,"-stride-output");SavePath=Argument(args,"-stride-save")??Path.Combine(Application.persistentDataPath,"training.json");random=new System.Random(seed);champion=null;
// Robots are offset by one lane width each and get hues spaced 0.083 apart, wrapped into 0..1;
// robot 11 gets hue 0.963.
course=new Course(VisibleRobots);robots=new Robot[VisibleRobots];for(int i=0;i<robots.Length;i++){robots[i]=new Robot(i,i*Course.LaneWidth,Color.HSVToRGB((0.05f+i*0.083f)%1f,0.65f,0.88f),course);}
view=new GameObject("Race camera").AddComponent<Camera>();view.tag="MainCamera";view.clearFlags=CameraClearFlags.SolidColor;view.backgroundColor=new Color(.80f,.83f,.75f);view.nearClipPlane=.1f;view.farClipPlane=250f;view.orthographic=true;view.orthographicSize=9.5f;view.gameObject.AddComponent<AudioListener>();
// NewPopulation must run before Load, which overwrites it when a valid save exists; test runs skip
// Load and always start fresh.
hud=gameObject.AddComponent<LabHud>();hud.lab=this;NewPopulation();if(!testMode)Load();if(args.Contains("-stride-preview"))paused=true;BeginHeat();PositionCamera(true);}
/// <summary>
/// Returns the argument following the key, or null when the key is absent or is the last argument.
/// </summary>
static string Argument(string[] args,string key){int i=Array.IndexOf(args,key);return i<0||i+1>=args.Length?null:args[i+1];}
/// <summary>
/// The -100000 reward marks a slot as never evaluated; nextInitial starts at 12 because BeginHeat
/// gives brains 0 to 11 to the visible robots, leaving 12 to 35 for NextBrain.
/// </summary>
void NewPopulation(){population=new Brain[PopulationSize];for(int i=0;i<PopulationSize;i++){population[i]=Brain.Random(random);rewards[i]=-100000f;distances[i]=0f;}initialBrains=population.Select(b=>b.Copy()).ToArray();nextInitial=VisibleRobots;windowCount=0;windowBest=-100000f;windowTotal=windowDistance=0f;}
/// <summary>
/// In champion mode only robot 0 is shown, though every robot is reset with the champion brain.
/// </summary>
void BeginHeat(){episodeTime=0f;for(int i=0;i<robots.Length;i++){robots[i].root.SetActive(!championMode||i==0);robots[i].Reset(championMode?champion:population[i]);}Physics2D.SyncTransforms();}
void Update(){if(!initialized)return;if(Input.GetKeyDown(KeyCode.Space))paused=!paused;if(Input.GetKeyDown(KeyCode.C))overview=!overview;if(Input.GetKeyDown(KeyCode.S))Save(true);if(Input.GetKeyDown(KeyCode.Escape))paused=!paused;
// Real frame time is capped at 0.1 s and multiplied by the speed setting, steps are capped at 320,
// and the leftover is clamped to 0.3 s; at speed 64 and a 0.1 s frame, 6.4 s gives 576 steps, cut
// to 320, leaving 2.84 s that is clamped to 0.3. Test mode ignores time and runs 600 steps per
// frame.
if(!paused){accumulator+=Mathf.Min(Time.unscaledDeltaTime,.1f)*Speeds[speedIndex];int steps=testMode?600:Mathf.Min(Mathf.FloorToInt(accumulator/Step),320);for(int i=0;i<steps;i++){Tick();if(testMode&&generation>testGenerations)break;}if(!testMode)accumulator=Mathf.Max(0f,Mathf.Min(accumulator-steps*Step,.3f));}
// A noticeUntil of 0 means no timer, so notices set directly, like the one from Load, stay until
// replaced.
if(Time.unscaledTime>noticeUntil&&noticeUntil>0f){notice="";noticeUntil=0f;}PositionCamera(false);if(testMode&&generation>testGenerations)CompleteTest();
// Taken once, after three seconds of real time.
if(!screenshotTaken&&Environment.GetCommandLineArgs().Contains("-stride-screenshot")&&Time.unscaledTime>3.0){string path=Argument(Environment.GetCommandLineArgs(),"-stride-screenshot");if(!string.IsNullOrEmpty(path))ScreenCapture.CaptureScreenshot(path);screenshotTaken=true;}}
/// <summary>
/// All robots act before the single shared physics step and are measured after it. A finished
/// training robot is scored and restarted with a new brain; in champion mode the champion just
/// restarts and nothing is recorded.
/// </summary>
public void Tick(){int count=championMode?1:robots.Length;for(int i=0;i<count;i++)robots[i].Drive(Step,balanceAssist);Physics2D.Simulate(Step);for(int i=0;i<count;i++){Robot robot=robots[i];robot.Measure(Step,EpisodeLength);if(!robot.alive){if(championMode){robot.Reset(champion);}else{Record(robot);robot.Reset(NextBrain());}}}
// SyncTransforms makes the positions set by resets visible to physics before the next step.
episodeTime=Leader.elapsed;Physics2D.SyncTransforms();}
/// <summary>
/// The new brain replaces the lowest-scoring slot when its reward is at least as high, so ties also
/// replace. Every 36 recorded runs close a generation: its best, mean and furthest distance go into
/// history, capped at 600 entries, and the state is saved outside test mode.
/// </summary>
void Record(Robot robot){trials++;if(robot.reward>recordReward){recordReward=robot.reward;champion=robot.brain.Copy();}recordDistance=Mathf.Max(recordDistance,robot.distance);int slot=0;for(int i=1;i<PopulationSize;i++){if(rewards[i]<rewards[slot])slot=i;}if(robot.reward>=rewards[slot]){population[slot]=robot.brain.Copy();rewards[slot]=robot.reward;distances[slot]=robot.distance;}windowCount++;windowTotal+=robot.reward;windowBest=Mathf.Max(windowBest,robot.reward);windowDistance=Mathf.Max(windowDistance,robot.distance);if(windowCount<PopulationSize)return;history.Add(new GenerationRecord{generation=generation,bestReward=windowBest,averageReward=windowTotal/windowCount,distance=windowDistance});if(history.Count>600)history.RemoveAt(0);Debug.Log("STRIDE generation="+generation+" reward="+windowBest.ToString("F3")+" mean="+(windowTotal/windowCount).ToString("F3")+" distance="+windowDistance.ToString("F3")+" record="+recordDistance.ToString("F3"));generation++;heat=0;windowCount=0;windowBest=-100000f;windowTotal=windowDistance=0f;if(!testMode)Save(false);}
/// <summary>
/// The 24 untried starting brains come out first in order. After that, 12% of picks are fresh
/// random brains; the rest mutate a brain chosen uniformly among the up to eight best evaluated
/// slots, with Next(4) choosing 0.35 for 0, 0.16 for 1 and 0.065 for 2 or 3.
/// </summary>
Brain NextBrain(){if(nextInitial<PopulationSize&&initialBrains!=null)return initialBrains[nextInitial++].Copy();if(random.NextDouble()<.12)return Brain.Random(random);int[]parents=Enumerable.Range(0,PopulationSize).Where(i=>rewards[i]>-99999f).OrderByDescending(i=>rewards[i]).Take(8).ToArray();if(parents.Length==0)return Brain.Random(random);return population[parents[random.Next(parents.Length)]].Mutate(random,random.Next(4)switch{1=>.16f,0=>.35f,_=>.065f});}
/// <summary>
/// Furthest robot among the active ones; on equal distance the lower index wins, since the ordering
/// is stable.
/// </summary>
public Robot Leader=>
    robots==null?null:robots.Take(championMode?1:robots.Length).OrderByDescending(r=>r.distance).First();
/// <summary>
/// One of three camera presets is eased in with factor 1 - exp(-5 dt), making smoothing independent
/// of frame rate, or set at once when snapping. The viewport leaves room on the right for a HUD 304
/// pixels wide at 900 pixels height: at 1600x900 it covers 81% of the width, and never less than
/// 35%.
/// </summary>
void PositionCamera(bool snap){Robot focus=selected>=0&&!championMode?robots[selected]:Leader;float x=float.IsFinite(focus.torso.position.x)?focus.torso.position.x:0f;Vector3 target,position;float size;if(closeup){target=new Vector3(Mathf.Clamp(x+1.5f,0f,26f),1f,focus.lane+.5f);position=target+new Vector3(-4f,5f,-12f);size=4.4f;}else if(overview){target=new Vector3(11f,0f,course.width*.44f);position=target+new Vector3(-12f,28f,-27f);size=19f;}else{target=new Vector3(Mathf.Clamp(x+2f,1f,24f),.6f,course.width*.4f);position=target+new Vector3(-9f,15f,-22f);size=10.4f;}float speed=snap?1f:1f-Mathf.Exp(-Time.unscaledDeltaTime*5f);view.transform.position=Vector3.Lerp(view.transform.position,position,speed);view.transform.rotation=Quaternion.Slerp(view.transform.rotation,Quaternion.LookRotation(target-position),speed);view.orthographicSize=Mathf.Lerp(view.orthographicSize,size,speed);float hudPixels=304*Screen.height/900f;view.rect=new Rect(0f,0f,Mathf.Max(.35f,1f-hudPixels/Screen.width),1f);}
/// <summary>
/// BeginHeat restarts every robot, so runs in progress are dropped without being recorded; clearing
/// the accumulator avoids a burst of catch-up steps.
/// </summary>
public void ToggleChampion(){if(champion==null)return;championMode=!championMode;accumulator=0f;BeginHeat();Notify(championMode?"Der bisher beste Roboter zeigt sein Können.":"Training läuft weiter.");}
/// <summary>
/// The JSON goes to a temporary file first, the old save is copied to .bak, then the temporary file
/// takes its place. Any failure only shows a notice and logs a warning.
/// </summary>
public void Save(bool feedback=true){try{string directory=Path.GetDirectoryName(SavePath);if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);TrainingSave save=new TrainingSave{generation=generation,seed=seed,trials=trials,recordReward=recordReward,recordDistance=recordDistance,champion=champion,population=population,fitness=rewards,history=history.ToArray()};string temp=SavePath+".tmp";File.WriteAllText(temp,JsonUtility.ToJson(save,true));if(File.Exists(SavePath)){File.Copy(SavePath,SavePath+".bak",true);File.Delete(SavePath);}File.Move(temp,SavePath);if(feedback)Notify("Lernstand gespeichert.");}catch(Exception error){Notify("Speichern fehlgeschlagen: "+error.Message);Debug.LogWarning(error);}}
/// <summary>
/// Uses the .bak copy when the main file is missing. Any failed check throws, so the fresh
/// population from NewPopulation is kept. A loaded run goes straight to selection, and its
/// generator is seeded from seed plus generation times 7919: seed 74291 at generation 5 gives
/// 113886.
/// </summary>
void Load(){string path=File.Exists(SavePath)?SavePath:SavePath+".bak";if(!File.Exists(path))return;try{TrainingSave save=JsonUtility.FromJson<TrainingSave>(File.ReadAllText(path));if(save==null||save.version!=2||save.population==null||save.population.Length!=PopulationSize||save.fitness==null||save.fitness.Length!=PopulationSize||save.fitness.Any(f=>!float.IsFinite(f))||save.population.Any(b=>b==null||!b.IsValid())||(save.champion!=null&&!save.champion.IsValid())||save.generation<1||!float.IsFinite(save.recordReward)||!float.IsFinite(save.recordDistance)||save.recordDistance>29f||save.recordReward>200f)throw new InvalidDataException("Unpassendes oder beschädigtes Speicherformat.");population=save.population;champion=save.recordReward>-9999f?save.champion:null;generation=save.generation;Array.Copy(save.fitness,rewards,PopulationSize);initialBrains=null;nextInitial=PopulationSize;seed=save.seed;trials=save.trials;recordReward=save.recordReward;recordDistance=save.recordDistance;if(save.history!=null)history.AddRange(save.history.Where(h=>h!=null).TakeLast(600));random=new System.Random(seed+generation*7919);notice="Lernstand geladen · Generation "+generation;}catch(Exception error){Notify("Speicherstand konnte nicht geladen werden. Neues Training.");Debug.LogWarning(error);}}
/// <summary>
/// The first click only arms a four-second window, and a second click inside it resets. The old
/// save is copied to .before-reset first, and the reset is abandoned if that copy fails.
/// </summary>
public void RequestReset(){if(Time.unscaledTime>resetUntil){resetUntil=Time.unscaledTime+4f;Notify("Zum Neustart noch einmal klicken. Der alte Stand wird gesichert.");return;}try{if(File.Exists(SavePath))File.Copy(SavePath,SavePath+".before-reset",true);}catch(Exception error){Notify("Sicherung fehlgeschlagen: "+error.Message);return;}generation=1;heat=trials=0;recordReward=-100000;recordDistance=0;history.Clear();champion=null;championMode=false;paused=false;random=new System.Random(seed);NewPopulation();BeginHeat();resetUntil=0;Save(false);Notify("Neues Training gestartet. Die Roboter beginnen ohne Erfahrung.");}
/// <summary>
/// Shows the text for five seconds of real time.
/// </summary>
public void Notify(string text){notice=text;noticeUntil=Time.unscaledTime+5f;}
/// <summary>
/// Exits with code 0 once the results are written and 1 on failure. Pausing and clearing testMode
/// stop this from running again where Quit has no effect, as in the editor.
/// </summary>
void CompleteTest(){paused=true;if(testOutput==null)testOutput=Path.Combine(Application.persistentDataPath,"test-results.json");try{TrainingSave save=new TrainingSave{generation=generation,trials=trials,recordReward=recordReward,recordDistance=recordDistance,champion=champion,population=population,fitness=rewards,history=history.ToArray()};string directory=Path.GetDirectoryName(testOutput);if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);File.WriteAllText(testOutput,JsonUtility.ToJson(save,true));Debug.Log("STRIDE_TEST_PASS "+testOutput);Application.Quit(0);}catch(Exception error){Debug.LogError(error);Application.Quit(1);}testMode=false;}
/// <summary>
/// Skipped in test runs and whenever a test output path was given, so those never overwrite the
/// training save.
/// </summary>
void OnApplicationQuit(){if(initialized&&!testMode&&testOutput==null)Save(false);}
void OnDestroy(){if(!initialized)return;Physics2D.simulationMode=previousSimulation;Physics2D.IgnoreLayerCollision(8,8,previousLayerIgnore);}
}}
