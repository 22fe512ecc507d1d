// Stands in for Valheim's ZInput (game buttons and raw keys) and the Input System's ButtonControl,
// both read from UnityEngine.Input. Every read goes through TryGetButtonState / TryGetKeyStateLowLevel,
// the two methods Core patches to mute the keys while a field has the typing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

public class ZInput
{
    private static ZInput _instance;

    // The game's buttons this stand-in knows, on their default keys.
    private readonly Dictionary<string, ButtonDef> _buttons = new Dictionary<string, ButtonDef>
    {
        { "Attack", new ButtonDef(KeyCode.Mouse0) },
        { "SecondaryAttack", new ButtonDef(KeyCode.Mouse1) },
        { "Block", new ButtonDef(KeyCode.Mouse1) },
        { "Use", new ButtonDef(KeyCode.E) },
        { "Hide", new ButtonDef(KeyCode.R) },
        { "Map", new ButtonDef(KeyCode.M) },
    };

    public static ZInput instance
    {
        get { return _instance ?? (_instance = new ZInput()); }
    }

    public static bool GetButton(string name)
    {
        return instance.TryGetButtonState(name, b => Input.GetKey(b.m_key));
    }

    public static bool GetButtonDown(string name)
    {
        return instance.TryGetButtonState(name, b => Input.GetKeyDown(b.m_key));
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return instance.TryGetKeyStateLowLevel(key, c => c.isPressed, logWarning);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return instance.TryGetKeyStateLowLevel(key, c => c.wasPressedThisFrame, logWarning);
    }

    /// <summary>Host hook: the key a game button is bound to, or the key of that name.</summary>
    public static KeyCode KeyOf(string name)
    {
        ButtonDef button;
        return instance._buttons.TryGetValue(name, out button) ? button.m_key : (KeyCode)Enum.Parse(typeof(KeyCode), name);
    }

    /// <summary>An unknown button reads as not pressed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetButtonState(string name, Func<ButtonDef, bool> func)
    {
        ButtonDef button;
        return _buttons.TryGetValue(name, out button) && func(button);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetKeyStateLowLevel(KeyCode key, Func<ButtonControl, bool> func, bool logWarning = false)
    {
        return func(new ButtonControl(key));
    }

    /// <summary>A game button and the key it is bound to.</summary>
    public sealed class ButtonDef
    {
        public readonly KeyCode m_key;

        public ButtonDef(KeyCode key)
        {
            m_key = key;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>One key of the keyboard or mouse, as the Input System shows it.</summary>
    public sealed class ButtonControl
    {
        private readonly KeyCode _key;

        public ButtonControl(KeyCode key)
        {
            _key = key;
        }

        public bool isPressed
        {
            get { return Input.GetKey(_key); }
        }

        public bool wasPressedThisFrame
        {
            get { return Input.GetKeyDown(_key); }
        }
    }
}
