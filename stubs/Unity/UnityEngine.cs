// Stand-in for the Unity engine (UnityEngine): a plain object and component model with only the
// members that the plug-in and its host call. Not the engine: nothing is rendered or played.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Destroying a GameObject destroys each of its components; each gets its OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component each in gameObject.components.ToArray()) Destroy(each);
                return;
            }

            Component component = obj as Component;
            if (component != null && component.gameObject.components.Remove(component))
            {
                SendMessage(component, "OnDestroy");
            }
        }

        /// <summary>
        /// Calls a life-cycle method such as Awake by name, public or not, as the engine does.
        /// </summary>
        internal static void SendMessage(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(component, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; }

        /// <summary>
        /// Activating an inactive object wakes the components that were added while it was off.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value) return;
            foreach (Component component in components.ToArray()) Wake(component);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// On an active object the new component gets Awake, then Start, at once.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            if (activeSelf) Wake(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }

            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>
        /// This object first, then its children depth first; inactive ones only when asked.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!activeSelf && !includeInactive) return;

            foreach (Component component in components)
            {
                if (component is T match) found.Add(match);
            }

            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        private static void Wake(Component component)
        {
            if (component.awake) return;
            component.awake = true;
            SendMessage(component, "Awake");
            SendMessage(component, "Start");
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        /// <summary>
        /// A direct child of that name, or null.
        /// </summary>
        public Transform Find(string name)
        {
            foreach (Transform child in children)
            {
                if (child.name == name) return child;
            }

            return null;
        }

        public void SetParent(Transform parent)
        {
            if (_parent != null) _parent.children.Remove(this);
            _parent = parent;
            if (parent != null) parent.children.Add(this);
        }
    }

    public class AudioSource : Component
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>(StringComparer.Ordinal);

        /// <summary>
        /// A shader the game has loaded: Find answers its name from now on.
        /// </summary>
        public Shader(string name) : this(name, true)
        {
        }

        internal Shader(string name, bool loadedByGame)
        {
            this.name = name;
            if (loadedByGame) Loaded[name] = this;
        }

        public static Shader Find(string name)
        {
            Shader shader;
            return name != null && Loaded.TryGetValue(name, out shader) ? shader : null;
        }
    }

    public class Sprite : Object
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public AudioMixerGroup outputAudioMixerGroup;
    }

    public class AudioMixerGroup : Object
    {
    }
}
