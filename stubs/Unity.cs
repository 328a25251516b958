// Stand-in for Unity's object model and frame loop (UnityEngine.CoreModule): only what src/ and example/ call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public enum PrimitiveType { Cube = 3 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // Unity's check: false for a null or destroyed object.
        public static implicit operator bool(Object value) => value != null && !value.destroyed;

        // Destroys at once, where Unity waits for the end of the frame.
        public static void Destroy(Object value)
        {
            if (!value) { return; }
            value.destroyed = true;
            if (value is GameObject gameObject)
            {
                gameObject.game.objects.Remove(gameObject);
                foreach (Component component in gameObject.components.ToArray()) { Destroy(component); }
            }
            else if (value is Component component)
            {
                component.gameObject.components.Remove(component);
                (component as MonoBehaviour)?.Call("OnDestroy");
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? ((Component)target).gameObject;
            gameObject.scene = gameObject.game.persistent;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Game.Current.objects.SelectMany(o => o.components).OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly Game game = Game.Current;
        internal readonly List<Component> components = new List<Component>();
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Scene scene { get; internal set; }
        public Transform transform { get; }
        // Nothing in the stand-in deactivates an object, so a live one is active.
        public bool activeInHierarchy => this;

        public GameObject(string name)
        {
            this.name = name;
            scene = game.active;
            game.objects.Add(this);
            transform = new Transform { gameObject = this };
        }

        public static GameObject[] FindGameObjectsWithTag(string tag) => Game.Current.objects.Where(o => o.tag == tag).ToArray();

        // A cube is a 1 m box collider; the stand-in draws nothing.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        // Stand-in objects have no parent, so the search ends at this object.
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
    }

    public class MonoBehaviour : Component
    {
        // Runs to the first yield now, as Unity does; the game goes on with it after each frame's Updates.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.Advance()) { gameObject.game.coroutines.Add(coroutine); }
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => gameObject.game.coroutines.Remove(routine);

        // Unity calls Awake, Update and OnDestroy by name, whatever their access.
        internal void Call(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private float wake;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
        }

        // A yielded IEnumerator runs nested at once; null waits a frame. False once it has ended or its owner is gone.
        internal bool Advance()
        {
            while (owner && routines.Count > 0 && Time.unscaledTime >= wake)
            {
                if (!routines.Peek().MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                object yielded = routines.Peek().Current;
                if (yielded is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                if (yielded is WaitForSeconds wait) { wake = Time.unscaledTime + wait.seconds; }
                return true;
            }
            return owner && routines.Count > 0;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float unscaledTime => (float)Game.clock;
        public static float deltaTime => Game.frame;
    }

    // Stand-in only, no Unity type: what Unity keeps for one running game (its objects, scenes and
    // frame loop), so that a host's game and a client's game run side by side on one clock.
    public sealed class Game
    {
        // The game being stepped or set up: Instance, Singleton and new objects belong to it.
        public static Game Current;
        internal static double clock;
        internal static float frame;
        private static int scenesMade;
        internal readonly List<GameObject> objects = new List<GameObject>();
        internal readonly List<Scene> scenes = new List<Scene>();
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        private readonly Queue<Action> posted = new Queue<Action>();
        internal Scene active;
        internal readonly Scene persistent;
        internal UnityAction<Scene> sceneUnloaded;

        public Game()
        {
            active = Load("SampleScene");
            persistent = Load("DontDestroyOnLoad");
        }

        internal Scene Load(string name)
        {
            Scene scene = new Scene(++scenesMade, name, this);
            scenes.Add(scene);
            return scene;
        }

        // Runs at this game's next frame, as a message from the network does.
        internal void Post(Action action) => posted.Enqueue(action);

        // One frame of each game on the shared clock: arrived messages, then Update, then coroutines.
        public static void Step(float seconds, params Game[] games)
        {
            clock += seconds;
            frame = seconds;
            foreach (Game game in games)
            {
                Current = game;
                for (int count = game.posted.Count; count > 0; count--) { game.posted.Dequeue()(); }
                Coroutine[] running = game.coroutines.ToArray();
                foreach (MonoBehaviour behaviour in game.objects.ToArray().SelectMany(o => o.components.ToArray()).OfType<MonoBehaviour>())
                {
                    if (behaviour) { behaviour.Call("Update"); }
                }
                foreach (Coroutine coroutine in running)
                {
                    if (game.coroutines.Contains(coroutine) && !coroutine.Advance()) { game.coroutines.Remove(coroutine); }
                }
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}
