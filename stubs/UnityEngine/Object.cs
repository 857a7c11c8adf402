// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): Object, Component, Behaviour,
// MonoBehaviour, ScriptableObject, GameObject, Transform. Only the members the plug-in and the game
// stand-in call. A destroyed object compares equal to null, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        protected Object()
        {
            Engine.Register(this);
        }

        public string name
        {
            // A component carries the name of its GameObject, as in Unity.
            get { return this is Component c && (object)c.m_gameObject != null ? c.m_gameObject.m_name : m_name; }
            set { if (this is Component c && (object)c.m_gameObject != null) c.m_gameObject.m_name = value; else m_name = value; }
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.m_destroyed;
            bool yNull = (object)y == null || y.m_destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_gameObject;
            if (go == null) return;
            // Unity moves the root of the hierarchy into its own DontDestroyOnLoad scene.
            go.transform.root.m_gameObject.m_sceneHandle = Scene.DontDestroyOnLoadHandle;
        }

        public static void Destroy(Object obj)
        {
            Engine.Destroy(obj);
        }

        public static GameObject Instantiate(GameObject original)
        {
            return original.Clone(original.name + "(Clone)", null);
        }

        internal Object CloneFields()
        {
            // MemberwiseClone makes a shallow copy. A field that points at another component or
            // object in the same hierarchy still points at the original, whereas Unity's
            // Instantiate remaps such references to the new copies.
            Object copy = (Object)MemberwiseClone();
            Engine.Register(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            // Unity runs Awake and OnEnable on a new ScriptableObject, and this stub only
            // constructs it.
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }

    public sealed class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// This is a plain stored value. Unlike Unity's world position, it does not follow a
        /// parent's movement, and SetParent leaves it unchanged.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent => m_parent;

        public Transform root => m_parent == null ? this : m_parent.root;

        public int childCount => m_children.Count;

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public void SetParent(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal int m_sceneHandle;

        /// <summary>A new object at run time lives in the active scene.</summary>
        public GameObject(string name) : this(name, Scene.ActiveHandle)
        {
        }

        internal GameObject(string name, int sceneHandle)
        {
            this.name = name;
            m_sceneHandle = sceneHandle;
            Attach(new Transform());
        }

        public Transform transform => (Transform)m_components[0];

        /// <summary>Children share their root's scene; a prefab asset has none (IsValid false).</summary>
        public Scene scene => new Scene(transform.root.m_gameObject.m_sceneHandle);

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            // [RequireComponent] on the type is not honoured here, so no required component is
            // added alongside it as Unity would.
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // A prefab asset is not awake; its scene copies are.
            if (scene.IsValid()) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>()
        {
            return m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        }

        public Component GetComponent(Type type)
        {
            return m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        }

        public T[] GetComponents<T>()
        {
            return m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        internal GameObject Clone(string cloneName, Transform parent)
        {
            GameObject copy = new GameObject(cloneName, parent == null ? Scene.ActiveHandle : parent.m_gameObject.m_sceneHandle);
            copy.transform.position = transform.position;
            copy.transform.SetParent(parent);
            foreach (Component c in m_components.Skip(1).Where(c => !c.m_destroyed))
                copy.Attach((Component)c.CloneFields());
            foreach (Transform child in transform.m_children.ToList())
                child.m_gameObject.Clone(child.m_gameObject.name, copy.transform);
            foreach (Component c in copy.m_components.Skip(1))
                Engine.Awaken(c);
            return copy;
        }
    }
}
