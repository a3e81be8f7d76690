// The engine stand-in's player loop (not engine API): it holds the scene's objects, sends the scripts' messages,
// runs coroutines and timed invokes frame by frame at a fixed 0.02 s step, loads scenes through the start's
// builder, and takes the user's commands (click, key, mouse, wait, dump, quit).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Player
    {
        public static Action<string> SceneBuilder;
        public static bool RealTime = true;
        public static bool Quitting { get; internal set; }
        public static TextWriter Screen = Console.Out;

        internal const float Frame = 0.02f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static int building, frame;
        internal static float time, levelLoadTime;
        internal static IList<string> buildList = new List<string>();
        internal static int sceneIndex = -1;
        internal static string sceneName = "";
        static string pendingScene;
        static AsyncOperation pendingOp;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static TimeSpan nextFrame;

        internal class Invocation
        {
            public MonoBehaviour owner;
            public string method;
            public float at, repeat;
        }

        // Registers the build list and loads scene 0.
        public static void Start(IList<string> buildList)
        {
            Player.buildList = buildList;
            LoadNow(buildList[0]);
        }

        // One frame: Start of new scripts, FixedUpdate, Update, timed invokes, coroutines, LateUpdate, then the
        // end of the frame (destroys, a requested scene load).
        public static void Step()
        {
            if (Quitting) return;
            frame++;
            // Game time grows by exactly 0.02 s a frame whatever real time passed; in the engine
            // it follows the real frame time.
            time = (float)(frame * (double)Frame);
            Input.NextFrame();
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.live && !b.started) {
                    b.started = true;
                    // A Start that returns IEnumerator is only created by this call and never run;
                    // the engine runs such a Start as a coroutine.
                    Send(b, "Start");
                }
            // Runs once per frame on the same step as Update; the engine runs FixedUpdate zero or
            // several times a frame as time requires.
            SendAll("FixedUpdate");
            SendAll("Update");
            foreach (Invocation i in invokes.ToArray()) {
                if (!i.owner) { invokes.Remove(i); continue; }
                if (time < i.at - 0.0001f || !invokes.Contains(i)) continue;
                if (i.repeat > 0) i.at += i.repeat; else invokes.Remove(i);
                Send(i.owner, i.method);
            }
            foreach (Coroutine c in coroutines.ToArray()) {
                if (!c.finished && (!c.owner || !c.owner.gameObject.activeInHierarchy)) c.finished = true;
                if (!c.finished && c.Ready()) c.MoveNext();
                if (c.finished) coroutines.Remove(c);
            }
            SendAll("LateUpdate");
            while (destroyQueue.Count > 0) {
                Object o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
            if (pendingScene != null) {
                string name = pendingScene;
                AsyncOperation op = pendingOp;
                pendingScene = null;
                pendingOp = null;
                LoadNow(name);
                if (op != null) op.isDone = true;
            }
            if (RealTime) {
                TimeSpan wait = nextFrame - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                nextFrame = (wait < TimeSpan.FromSeconds(-0.2) ? clock.Elapsed : nextFrame) + TimeSpan.FromSeconds(Frame);
            }
        }

        // Steps until that much game time passed or the run quits.
        public static void Wait(float seconds)
        {
            float end = time + seconds - 0.0001f;
            while (time < end && !Quitting) Step();
        }

        // One user command; false once the run should end.
        public static bool Execute(string commandLine)
        {
            string[] w = commandLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return !Quitting;
            string rest = commandLine.Trim().Substring(w[0].Length).Trim();
            try {
                switch (w[0]) {
                    case "click":
                        GameObject go = GameObject.Find(rest);
                        if (go == null) Screen.WriteLine("click: no active object " + rest);
                        else if (go.GetComponent<Button>() is Button button) { if (button.enabled) button.onClick.Invoke(); }
                        else foreach (Component c in go.components.ToArray())
                            if (c is IPointerClickHandler h && (!(c is Behaviour b) || b.enabled)) h.OnPointerClick(new PointerEventData());
                        break;
                    case "key":
                        Input.Hold((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true), Number(w[2]));
                        Wait(Number(w[2]));
                        break;
                    case "mouse":
                        Input.Move(Number(w[1]), Number(w[2]), Number(w[3]));
                        Wait(Number(w[3]));
                        break;
                    case "wait":
                        Wait(Number(w[1]));
                        break;
                    case "dump":
                        Screen.Write(Dump(rest.Length == 0 ? null : rest));
                        Screen.Flush();
                        break;
                    case "quit":
                        Quitting = true;
                        return false;
                    default:
                        Screen.WriteLine("unknown command: " + commandLine);
                        return !Quitting;
                }
            } catch (Exception e) {
                Debug.LogException(e);
            }
            Step();
            return !Quitting;
        }

        static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        // Reads a command a line until quit or the end of the input, then prints the screen and ends the scene.
        public static void Run(TextReader commands)
        {
            string line;
            while (!Quitting && (line = commands.ReadLine()) != null)
                if (!Execute(line)) break;
            Screen.Write(Dump());
            Screen.Flush();
            // No OnApplicationQuit is sent before these destroys; the engine sends it to scripts
            // before the scene is torn down.
            DestroyAll(true);
        }

        // The screen as text: each active object's path, indented by depth, with its text or sprite; for a path,
        // only that object and those below it, with its position and rotation.
        public static string Dump(string path = null)
        {
            StringBuilder sb = new StringBuilder();
            if (path != null) {
                GameObject go = GameObject.Find(path);
                if (go == null) return path + ": no active object\n";
                Transform t = go.transform;
                DumpTree(t, Path(t), Depth(t), sb, " position=" + F2(t.position) + " rotation=" + F2(t.eulerAngles));
            } else
                foreach (GameObject go in objects)
                    if (go.transform.m_Parent == null && go.activeInHierarchy) DumpTree(go.transform, go.name, 0, sb, "");
            return sb.ToString();
        }

        static void DumpTree(Transform t, string path, int depth, StringBuilder sb, string extra)
        {
            if (!t.gameObject.activeInHierarchy) return;
            sb.Append(' ', depth * 2).Append(path);
            foreach (Component c in t.gameObject.components) {
                if (c is Text text) sb.Append(" text=").Append(Line(text.text));
                if (c is TextMesh mesh) sb.Append(" text=").Append(Line(mesh.text));
                if (c is Image image) sb.Append(" sprite=").Append(image.sprite ? image.sprite.name : "(none)");
            }
            sb.Append(extra).Append('\n');
            foreach (Transform c in t.children) DumpTree(c, path + "/" + c.name, depth + 1, sb, "");
        }

        static string Line(string s) { return (s ?? "").Replace("\r", "").Replace("\n", "\\n"); }

        static string Path(Transform t) { return t.m_Parent == null ? t.name : Path(t.m_Parent) + "/" + t.name; }

        static int Depth(Transform t) { return t.m_Parent == null ? 0 : Depth(t.m_Parent) + 1; }

        static string F2(Vector3 v)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", v.x, v.y, v.z);
        }

        // Makes an object tree a prefab: out of the scene (no messages, not found, not dumped), for Instantiate to
        // copy; the copies are in the scene. It goes with the scene that built it.
        public static GameObject Prefab(GameObject root)
        {
            root.prefab = true;
            Refresh(root);
            return root;
        }

        // Destroys every object and clears all loop state; the settings (SceneBuilder, RealTime, Screen) stay.
        public static void Reset()
        {
            DestroyAll(true);
            objects.Clear(); behaviours.Clear(); destroyQueue.Clear(); coroutines.Clear(); invokes.Clear();
            building = frame = 0;
            time = levelLoadTime = 0f;
            buildList = new List<string>();
            sceneIndex = -1;
            sceneName = "";
            pendingScene = null;
            pendingOp = null;
            Quitting = false;
            nextFrame = clock.Elapsed;
            Input.Clear();
            Resources.loaded.Clear();
        }

        static void DestroyAll(bool evenKept)
        {
            foreach (GameObject go in objects.ToArray())
                if (go.transform.m_Parent == null && (evenKept || !go.dontDestroyOnLoad)) DestroyNow(go);
        }

        internal static void RequestScene(string name, AsyncOperation op)
        {
            pendingScene = name;
            pendingOp = op;
        }

        static void LoadNow(string name)
        {
            DestroyAll(false);
            sceneIndex = buildList.IndexOf(name);
            sceneName = name;
            levelLoadTime = time;
            building++;
            try {
                SceneBuilder?.Invoke(name);
            } finally {
                building--;
            }
            foreach (GameObject go in objects.ToArray())
                if (go.transform.m_Parent == null) Refresh(go);
        }

        // Brings the messages of the scripts on this object and those below it up to date with their state:
        // Awake once when first active, OnEnable/OnDisable as they become live or stop being live.
        internal static void Refresh(GameObject root)
        {
            if (building > 0 || root.m_Destroyed) return;
            foreach (Transform t in root.transform.Tree()) {
                GameObject go = t.gameObject;
                foreach (Component c in go.components.ToArray()) {
                    if (!(c is MonoBehaviour b) || b.m_Destroyed) continue;
                    if (!b.awoken && go.activeInHierarchy) { b.awoken = true; Send(b, "Awake"); }
                    bool live = b.awoken && go.activeInHierarchy && b.enabled && !b.m_Destroyed;
                    if (live && !b.live) { b.live = true; Send(b, "OnEnable"); }
                    else if (!live && b.live) { b.live = false; Send(b, "OnDisable"); }
                }
            }
        }

        internal static void DestroyNow(Object o)
        {
            // Destroying a Transform does nothing here and logs nothing; the engine refuses it
            // with an error message.
            if (!o || o is Transform) return;
            if (o is GameObject go) {
                List<Transform> tree = new List<Transform>(go.transform.Tree());
                foreach (Transform t in tree)
                    foreach (Component c in t.gameObject.components.ToArray())
                        if (c is MonoBehaviour b && b.live) { b.live = false; Send(b, "OnDisable"); }
                foreach (Transform t in tree)
                    foreach (Component c in t.gameObject.components.ToArray())
                        if (c is MonoBehaviour b && b.awoken && !b.m_Destroyed) Send(b, "OnDestroy");
                if (go.transform.m_Parent != null) go.transform.m_Parent.children.Remove(go.transform);
                foreach (Transform t in tree) {
                    foreach (Component c in t.gameObject.components) {
                        c.m_Destroyed = true;
                        if (c is MonoBehaviour b) behaviours.Remove(b);
                    }
                    t.gameObject.m_Destroyed = true;
                    objects.Remove(t.gameObject);
                }
            } else if (o is Component c) {
                if (c is MonoBehaviour b) {
                    if (b.live) { b.live = false; Send(b, "OnDisable"); }
                    if (b.awoken) Send(b, "OnDestroy");
                    behaviours.Remove(b);
                }
                c.gameObject.components.Remove(c);
                c.m_Destroyed = true;
            } else o.m_Destroyed = true;
        }

        static void SendAll(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.live && b.started) Send(b, message);
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // A parameterless method of that name at any access level, declared on the type or a base type.
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = found;
        }

        // Calls a script's message if it has one; an exception is printed and the loop goes on, as in the engine.
        internal static object Send(MonoBehaviour b, string message)
        {
            MethodInfo m = FindMethod(b.GetType(), message);
            if (m == null) return null;
            try {
                return m.Invoke(b, null);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException);
                return null;
            }
        }
    }
}
