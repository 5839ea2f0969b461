/*
 * Plain stand-in for the Unity engine, which is not on these machines. It holds only what the
 * plug-in and the game stand-ins call: objects with names, GameObjects holding components whose
 * Awake, Update and OnDestroy run as Unity runs them, the Mathf helpers, and an Input whose keys
 * and mouse wheel the host sets for each frame. It renders nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object.
    /// </summary>
    public class Object
    {
        public string name { get; set; } = "";

        /// <summary>
        /// Removes a component (running its OnDestroy) or a GameObject with all its components.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToList())
                    Destroy(c);
            }
            else if (obj is Component component && component.gameObject.Components.Remove(component))
            {
                Component.Live.Remove(component);
                Invoke(component, "OnDestroy");
            }
        }

        /// <summary>
        /// Copies a GameObject with its components, naming the copy "name(Clone)". The copy has
        /// the original's active state, and its components wake when it is active.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.activeSelf = original.activeSelf;
            foreach (Component c in original.Components)
                copy.Attach(c.Copy());
            return copy;
        }

        /// <summary>
        /// Calls a parameterless instance method by name, public or not, as the engine calls its
        /// messages; a component without the method is skipped.
        /// </summary>
        internal static void Invoke(Component target, string message)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(target, null);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// A named holder of components.
    /// </summary>
    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Adds a component; on an active GameObject its Awake runs at once.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Activating runs the Awake of components that have not woken yet.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
            {
                foreach (Component c in Components.ToList())
                    c.Wake();
            }
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            if (activeSelf)
                component.Wake();
        }
    }

    /// <summary>
    /// A part of a GameObject.
    /// </summary>
    public class Component : Object
    {
        /// <summary>
        /// Components that have woken and are not destroyed, in the order they woke.
        /// </summary>
        internal static readonly List<Component> Live = new();

        private bool _awake;

        public GameObject gameObject { get; internal set; }

        internal void Wake()
        {
            if (_awake) return;
            _awake = true;
            Live.Add(this);
            Invoke(this, "Awake");
        }

        /// <summary>
        /// The copy that Instantiate attaches; data that each copy owns is copied over this.
        /// </summary>
        internal virtual Component Copy()
        {
            Component copy = (Component)MemberwiseClone();
            copy._awake = false;
            return copy;
        }
    }

    /// <summary>
    /// A component that can be switched off.
    /// </summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// A script component; the engine calls its Awake, Update and OnDestroy.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs one frame: sets this frame's input, then calls Update on each enabled, active,
        /// live script in the order the scripts woke.
        /// </summary>
        public static void RunFrame(float mouseWheel, params KeyCode[] keys)
        {
            Input.SetFrame(mouseWheel, keys);
            foreach (Component c in Live.ToList())
            {
                if (c is MonoBehaviour script && script.enabled && script.gameObject.activeSelf && Live.Contains(script))
                    Invoke(script, "Update");
            }
        }
    }

    /// <summary>
    /// The math helpers that are called.
    /// </summary>
    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Min(float a, float b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;

        public static float Abs(float f) => Math.Abs(f);

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }
    }

    /// <summary>
    /// Input of the current frame, as the host set it: the keys pressed in this frame count as
    /// held too.
    /// </summary>
    public static class Input
    {
        private static HashSet<KeyCode> _keys = new();
        private static float _mouseWheel;

        public static void SetFrame(float mouseWheel, IEnumerable<KeyCode> keys)
        {
            _mouseWheel = mouseWheel;
            _keys = new HashSet<KeyCode>(keys);
        }

        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? _mouseWheel : 0f;

        public static bool GetKey(KeyCode key) => _keys.Contains(key);

        public static bool GetKeyDown(KeyCode key) => _keys.Contains(key);
    }

    /// <summary>
    /// The keys that are used.
    /// </summary>
    public enum KeyCode
    {
        None,
        Space,
        H,
        Delete,
        Home,
        End,
        LeftArrow,
        RightArrow,
        LeftShift,
        RightShift,
        LeftControl,
        RightControl
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// A slider; its value stays between minValue and maxValue.
    /// </summary>
    public class Slider
    {
        private float _value;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;

        public float value
        {
            get => _value;
            set => _value = value < minValue ? minValue : value > maxValue ? maxValue : value;
        }
    }

    /// <summary>
    /// A text label.
    /// </summary>
    public class Text
    {
        public string text { get; set; } = "";
        public bool enabled { get; set; } = true;
    }
}
