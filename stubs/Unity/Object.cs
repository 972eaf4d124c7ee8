/*
 * Stand-in for UnityEngine's object model: objects, game objects and components, found by type
 * among the live objects of the loaded scenes, with Unity's implicit bool for destroyed objects.
 * Behaviours get an Update call and their coroutines a step at each frame of the loader stand-in.
 */
using System.Collections;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> Live = new();
        private static int _ids;

        private readonly int _id = ++_ids;
        private string _name;
        internal bool Destroyed;
        internal bool KeepOnLoad;

        public Object() => Live.Add(this);

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        public override string ToString() => $"{name} ({GetType().Name})";

        public static implicit operator bool(Object o) => o is not null && !o.Destroyed;

        /// <summary>
        /// Destruction here is immediate, so the object leaves the live list and converts to false
        /// at once, whereas Unity only destroys it at the end of the current frame and it still
        /// tests true until then.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.Components.ToList().ForEach(Destroy);
            o.Destroyed = true;
            Live.Remove(o);
        }

        public static void DontDestroyOnLoad(Object o) => o.KeepOnLoad = true;

        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false).ToArray();

        public static T FindObjectOfType<T>() where T : Object => Find<T>(false).FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Find<T>(includeInactive).FirstOrDefault();

        private static IEnumerable<T> Find<T>(bool includeInactive) =>
            Live.OfType<T>().Where(o => includeInactive || o is not Component { gameObject: { } go } || go.activeInHierarchy).ToList();
    }

    public sealed class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name) => this.name = name;

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !Destroyed;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject?.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<Coroutine> Running = new();

        /// <summary>Runs the coroutine up to its first yield, as Unity does, then one step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (routine.MoveNext()) Running.Add(coroutine);
            return coroutine;
        }

        protected virtual void Update() { }

        internal static void UpdateAll()
        {
            foreach (MonoBehaviour behaviour in Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList())
                behaviour.Update();
            // Each coroutine steps once per frame, whatever it yielded. A WaitForSeconds therefore
            // gives no delay here, as it would in Unity. A coroutine also keeps stepping while its
            // game object is inactive, where Unity stops it.
            foreach (Coroutine coroutine in Running.ToList())
                if (coroutine.Owner.Destroyed || !coroutine.Routine.MoveNext()) Running.Remove(coroutine);
        }
    }
}
