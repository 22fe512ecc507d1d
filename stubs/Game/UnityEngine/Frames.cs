// Stands in for Unity's player loop (the engine's part, driven by the host) and for coroutines with their
// yield instructions: Coroutine, YieldInstruction, WaitForSeconds, WaitForSecondsRealtime,
// CustomYieldInstruction, AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The frame loop. The host calls Step for each frame and Quit at the end.</summary>
    public static class Frames
    {
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static float _fixedLeft;

        /// <summary>True once Quit has run, so the host stops.</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>One frame: Time moves on by seconds, then Start (for the new), FixedUpdate (as many
        /// fixed steps as fit), Update, coroutines, LateUpdate, and the frame's Destroys.</summary>
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            Input.NextFrame();
            Starts();
            for (_fixedLeft += Time.deltaTime; _fixedLeft >= Time.fixedDeltaTime; _fixedLeft -= Time.fixedDeltaTime)
            {
                Broadcast("FixedUpdate");
            }
            Broadcast("Update");
            foreach (var m in Behaviours.OfType<MonoBehaviour>().Where(m => m.Running.Count > 0).ToArray())
            {
                foreach (var c in m.Running.ToArray())
                {
                    if (c.Frame != Time.frameCount)
                    {
                        c.Advance();
                    }
                }
            }
            Broadcast("LateUpdate");
            while (Doomed.Count > 0)
            {
                var doomed = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in doomed)
                {
                    Object.DestroyImmediate(o);
                }
            }
        }

        /// <summary>OnApplicationQuit on every live behaviour, then every object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            if (HasQuit)
            {
                return;
            }
            HasQuit = true;
            foreach (var b in Behaviours.ToArray())
            {
                Send(b, "OnApplicationQuit");
            }
            foreach (var go in GameObject.All.Where(g => g.transform.parent is null).ToArray())
            {
                go.Kill();
            }
        }

        /// <summary>Brings a behaviour in line with its object: Awake the first time it is active, then
        /// OnEnable/OnDisable as it goes on and off; an inactive object's coroutines stop.</summary>
        internal static void Sync(Component c)
        {
            if (!(c is Behaviour b))
            {
                return;
            }
            bool active = b._alive && !b._destroyed && b.gameObject.activeInHierarchy;
            if (active && !b._awoken)
            {
                b._awoken = true;
                Behaviours.Add(b);
                Send(b, "Awake");
                active = b._alive && !b._destroyed && b.gameObject.activeInHierarchy;
            }
            if (!active && b is MonoBehaviour m && m.Running.Count > 0)
            {
                m.StopAllCoroutines();
            }
            bool on = active && b.enabled;
            if (on != b._on)
            {
                b._on = on;
                Send(b, on ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>Calls a message method the behaviour's class (or a base) declares, of any visibility.</summary>
        internal static void Send(Behaviour b, string message)
        {
            var type = b.GetType();
            if (!_methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                _methods[(type, message)] = method = b is MonoBehaviour ? method : null;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        private static void Starts()
        {
            foreach (var b in Behaviours.Where(b => b._on && !b._started).ToArray())
            {
                if (b._on)
                {
                    b._started = true;
                    Send(b, "Start");
                }
            }
        }

        private static void Broadcast(string message)
        {
            foreach (var b in Behaviours.ToArray())
            {
                if (b._on && b._started)
                {
                    Send(b, message);
                }
            }
        }
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public abstract partial class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    /// <summary>Waits on Time.realtimeSinceStartup; the clock starts at the first look, so one may be yielded again and again.</summary>
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private float _until = -1f;

        public WaitForSecondsRealtime(float time) => _seconds = time;

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f)
                {
                    _until = Time.realtimeSinceStartup + _seconds;
                }
                if (Time.realtimeSinceStartup < _until)
                {
                    return true;
                }
                _until = -1f;
                return false;
            }
        }
    }

    /// <summary>Work that finishes on its own; a coroutine that yields it waits until isDone.</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _until;
        private bool _done;
        internal int Frame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        /// <summary>Runs the routine on until it yields something to wait for; a yielded IEnumerator runs
        /// inside it, and the routine goes on when that one ends.</summary>
        internal void Advance()
        {
            while (!_done && _stack.Count > 0)
            {
                if (Waiting())
                {
                    return;
                }
                var top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (_done)
                {
                    return;
                }
                _wait = null;
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                _wait = top.Current;
                if (_wait is WaitForSeconds w)
                {
                    _until = Time.time + w.Seconds;
                }
                // Whatever was yielded, the routine goes on in a later frame at the soonest.
                Frame = Time.frameCount;
                return;
            }
            Stop();
        }

        internal void Stop()
        {
            _done = true;
            _owner.Running.Remove(this);
        }

        private bool Waiting()
        {
            switch (_wait)
            {
                case WaitForSeconds _:
                    return Time.time < _until;
                case CustomYieldInstruction c:
                    return c.keepWaiting;
                case AsyncOperation a:
                    return !a.isDone;
                case Coroutine c:
                    return !c._done;
                default:
                    return false;
            }
        }
    }
}
