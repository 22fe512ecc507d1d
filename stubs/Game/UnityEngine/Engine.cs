// Stands in for the rest of UnityEngine's core the plugins touch: Time, Input (driven by the host), SystemInfo,
// Screen, Debug, LayerMask, Resources, GUIUtility, and the drawing-only types (Canvas, Font, Sprite,
// Material, Shader, Mesh, Renderer, LineRenderer, TextMesh, Light, AudioSource, ParticleSystem,
// Rigidbody, Joint, ...), which keep the values set on them and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Frame time, moved on by Frames.Step, so a test can run an hour in a moment; only
    /// realtimeSinceStartup is the wall clock, which work sliced within a frame reads.</summary>
    public static partial class Time
    {
        private static double _time, _unscaled;

        public static float time => (float)_time;

        public static float deltaTime { get; private set; }

        public static float unscaledTime => (float)_unscaled;

        public static float unscaledDeltaTime { get; private set; }

        private static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            // Unlike Unity, deltaTime here is never scaled by a time scale or capped, so it always
            // equals the unscaled step.
            deltaTime = seconds;
            _unscaled += seconds;
            _time += deltaTime;
            frameCount++;
        }
    }

    /// <summary>Keys as the host presses them: Press puts keys down for the next frame only.</summary>
    public static partial class Input
    {
        private static HashSet<KeyCode> _queued = new HashSet<KeyCode>(), _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();

        /// <summary>Host hook: the key (with any modifiers, e.g. Press(KeyCode.E, KeyCode.LeftShift)) is held during
        /// the next frame: GetKeyDown and GetKey are true in it.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            _queued.Add(key);
            _queued.UnionWith(held);
        }

        public static bool GetKey(KeyCode key) => _held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        internal static void NextFrame()
        {
            var before = _held;
            _held = _queued;
            _queued = new HashSet<KeyCode>();
            _down = new HashSet<KeyCode>(_held.Except(before));
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        Minus, Equals, Comma, Period, Slash, Backslash, Semicolon, Quote, BackQuote, LeftBracket, RightBracket,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, CapsLock,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static partial class SystemInfo
    {
        /// <summary>Set by the host: Null is a headless (dedicated server) run.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, unlike Unity, which gives the current window's size.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;
    }

    public static partial class Debug
    {
        /// <summary>
        /// This stub writes both to standard error, where Unity writes to its player log and
        /// console.
        /// </summary>
        public static void Log(object message) => System.Console.Error.WriteLine(message);

        public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
    }

    public static partial class GUIUtility
    {
        /// <summary>
        /// This stub keeps the text in memory only, unlike Unity, which reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Layers by name; the numbers are this stand-in's own.</summary>
    public partial struct LayerMask
    {
        private static readonly string[] _names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "item", "ghost",
            "character", "piece", "terrain", "static_solid", "Default_small", "piece_nonsolid", "vehicle",
            "character_net", "character_noenv", "hitbox", "viewblock", "smoke", "blocker", "weapon",
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static partial class Resources
    {
        /// <summary>The live object of that type named as the path's last part (objects that are not game
        /// objects or components count as loaded assets).</summary>
        public static T Load<T>(string path) where T : Object
        {
            string n = path.Substring(path.LastIndexOf('/') + 1);
            return Object.Assets.OfType<T>().FirstOrDefault(o => o != null && o.name == n);
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.Assets.OfType<T>().Where(o => o != null).Concat(Object.Live<T>(true)).ToArray();
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextAlignment { Left, Center, Right }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public enum LineAlignment { View, TransformZ }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    /// <summary>An overlay canvas at the root covers the screen (see RectTransform.rect).</summary>
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }
    }

    public partial class CanvasRenderer : Component
    {
    }

    public partial class Font : Object
    {
        public Font()
        {
        }

        public Font(string name) => this.name = name;

        public bool dynamic { get; set; }

        public int fontSize { get; set; }

        public Material material { get; set; } = new Material((Shader)null);

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
            => new Font(fontname) { dynamic = true, fontSize = size };
    }

    public partial class Sprite : Object
    {
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // Unlike Unity, which returns null for a shader name it cannot find, this stub makes
            // and caches a shader for any name.
            if (!_found.TryGetValue(name, out var s))
            {
                _found[name] = s = new Shader { name = name };
            }
            return s;
        }
    }

    public partial class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; set; }

        public Color color { get; set; } = Color.white;
    }

    public partial class TextAsset : Object
    {
        public TextAsset()
        {
        }

        public TextAsset(string text) => this.text = text;

        public string text { get; private set; } = "";
    }

    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    /// <summary>The colour change along a line; kept, not drawn.</summary>
    [Serializable]
    public partial class Gradient
    {
    }

    [Serializable]
    public partial class AnimationCurve
    {
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>What it draws, in its own space (this stand-in draws nothing, so the scene sets it).</summary>
        public Bounds localBounds { get; set; }

        public Bounds bounds
        {
            get
            {
                // Unlike Unity's world box, which grows to hold a rotated object, only the centre
                // is transformed here; the size is scaled but rotation is ignored.
                var s = Vector3.Scale(localBounds.size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(localBounds.center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    /// <summary>Keeps its points and looks.</summary>
    public partial class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];

        public int positionCount
        {
            get => _points.Length;
            set => Array.Resize(ref _points, value);
        }

        public void SetPosition(int index, Vector3 position) => _points[index] = position;

        public Vector3 GetPosition(int index) => _points[index];

        /// <summary>Sets the first points (as many as fit); positionCount stays.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _points, Math.Min(positions.Length, _points.Length));

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public LineAlignment alignment { get; set; }

        public LineTextureMode textureMode { get; set; }

        public float widthMultiplier { get; set; } = 1f;

        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();

        public Gradient colorGradient { get; set; } = new Gradient();

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int numCornerVertices { get; set; }

        public int numCapVertices { get; set; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";

        public Font font { get; set; }

        public int fontSize { get; set; }

        public TextAnchor anchor { get; set; }

        public TextAlignment alignment { get; set; }

        public bool richText { get; set; } = true;

        public Color color { get; set; } = Color.white;
    }

    public partial class Light : Behaviour
    {
    }

    public partial class AudioSource : Behaviour
    {
    }

    public partial class ParticleSystem : Component
    {
    }

    public partial class ParticleSystemForceField : Behaviour
    {
    }

    public partial class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            // Unlike Unity, where the transform follows after the next physics step, this stub
            // moves the transform at once.
            set => transform.position = value;
        }

        /// <summary>
        /// Kept only: this stub has no physics step, so unlike Unity nothing moves the body by this
        /// velocity.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
    }

    public partial class Joint : Component
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, OpenGLCore, Vulkan, Metal }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
