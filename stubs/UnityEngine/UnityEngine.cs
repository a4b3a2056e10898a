// Stand-in for the Unity engine, which is not rebuilt here. It holds only the members that
// ElveLio's code and the example use, with plain engine behaviour, so that the plug-in's own code
// runs for real: objects stay live, components sit on game objects, and StandIn.RunFrame plays one
// frame of the player loop.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    /// <summary>
    /// Every object stays live from its creation on, as an engine object does until it is
    /// destroyed; nothing here destroys one.
    /// </summary>
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();

        public Object()
        {
            lock (Live)
            {
                Live.Add(this);
            }
        }

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// The stand-in never loads another scene, so every object already survives.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Only scene components, not assets such as fonts.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            return Array.FindAll(Resources.FindObjectsOfTypeAll(type), item => item is Component);
        }

        internal static List<Object> LiveOfType(Type type)
        {
            lock (Live)
            {
                return Live.FindAll(type.IsInstanceOfType);
            }
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.LiveOfType(type).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Creates the component on this object and calls its Awake at once, as the engine does.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Owner = this;
            _components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public Component GetComponent(Type type)
        {
            return _components.Find(type.IsInstanceOfType);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public Transform transform => Owner.transform;

        public Component GetComponent(Type type)
        {
            return Owner.GetComponent(type);
        }
    }

    public sealed class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Calls a message method such as Awake or Update by name, private ones included, as the
        /// engine does; a behaviour without it is skipped.
        /// </summary>
        internal void Send(string message)
        {
            MethodInfo method;
            string key = GetType().FullName + "." + message;
            lock (Messages)
            {
                if (!Messages.TryGetValue(key, out method))
                {
                    for (Type type = GetType(); method == null && type != null; type = type.BaseType)
                    {
                        method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    Messages[key] = method;
                }
            }
            method?.Invoke(this, null);
        }
    }

    public sealed class Canvas : Component
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        internal static void RenderCanvases()
        {
            willRenderCanvases?.Invoke();
        }
    }

    public static class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }

        public static float unscaledTime { get; internal set; }
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }

        public bool dynamic { get; private set; }

        /// <summary>
        /// A dynamic font draws its glyphs from the system on demand, so it has every character;
        /// the stand-in keeps no glyph table for the others.
        /// </summary>
        public bool HasCharacter(char c)
        {
            return dynamic;
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname) { dynamic = true };
        }
    }

    /// <summary>
    /// The stand-in's own entry point, for the example and the tests: the game's player loop.
    /// </summary>
    public static class StandIn
    {
        /// <summary>
        /// Runs one frame: advances the clock, calls Update on each live behaviour, then raises
        /// Canvas.willRenderCanvases as the engine does before it draws the UI.
        /// </summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime = (float)Time.Clock.Elapsed.TotalSeconds;
            foreach (Object behaviour in Object.LiveOfType(typeof(MonoBehaviour)))
            {
                ((MonoBehaviour)behaviour).Send("Update");
            }
            Canvas.RenderCanvases();
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// The text property is virtual over its backing field, as in Unity; its accessors are never
    /// inlined, so a Harmony patch on them is always reached.
    /// </summary>
    public class Text : MonoBehaviour
    {
        protected string m_Text = string.Empty;

        public virtual string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_Text = value; }
        }

        public Font font { get; set; }
    }

    public class InputField : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
    }

    /// <summary>
    /// Like UnityEngine.UI.Text, the text property is virtual over its backing field and never
    /// inlined.
    /// </summary>
    public abstract class TMP_Text : UnityEngine.MonoBehaviour
    {
        protected string m_text = string.Empty;

        public virtual string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_text = value; }
        }

        public TMP_FontAsset font { get; set; }

        public float characterSpacing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
    }
}
