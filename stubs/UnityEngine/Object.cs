// Stand-in for Unity's object model: objects, game objects, components and coroutines.
// Every object is kept in one list until destroyed; the stand-in has no scenes or child objects.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; }

        /// <summary>
        /// Removes the object at once; Unity's Destroy waits until after the current frame's
        /// update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            Live.Remove(obj);
            if (obj is GameObject gameObject)
            {
                Live.RemoveAll(o => o is Component component && component.gameObject == gameObject);
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Live.OfType<T>().ToArray();
        }

        /// <summary>
        /// The cloned components are not Awoken here, unlike Unity's Instantiate, which runs Awake
        /// on them.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = original.transform.position;
            clone.transform.rotation = original.transform.rotation;
            foreach (Component component in original.Components.Where(c => !(c is Transform)))
            {
                clone.Components.Add(component.Clone(clone));
            }

            return clone;
        }

        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            Live.Add(copy);
            return copy;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform
        {
            get { return GetComponent<Transform>(); }
        }

        // Runs the component's Awake at once, as Unity does.
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(System.Type type)
        {
            var component = (Component)System.Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
            {
                awake.Invoke(component, null);
            }

            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Components.OfType<T>().ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        internal virtual Component Clone(GameObject owner)
        {
            var copy = (Component)Copy();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// This list is static and tied to no behaviour, so coroutines keep running after their
        /// object is destroyed; Unity stops them with it.
        /// </summary>
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                Running.Add(routine);
            }
        }

        // Called by the host once a frame: each running coroutine goes on to its next yield.
        public static void UpdateCoroutines()
        {
            foreach (IEnumerator routine in Running.ToArray())
            {
                if (!routine.MoveNext())
                {
                    Running.Remove(routine);
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }
}
