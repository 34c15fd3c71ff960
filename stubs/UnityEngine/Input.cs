// Stand-in for the Unity engine's Input System package: a keyboard and a mouse whose state the host sets each frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only some of the package's Key values exist, and their order differs, so a Key cast to or
    /// from int does not match the package's numbering.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape, LeftShift, RightShift, LeftCtrl, RightCtrl,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public abstract class InputControl<TValue>
    {
        public abstract TValue ReadValue();
    }

    public sealed class InputSettings
    {
        public enum ScrollDeltaBehavior { UniformAcrossAllPlatforms, KeepPlatformSpecificInputRange }
        public ScrollDeltaBehavior scrollDeltaBehavior => ScrollDeltaBehavior.UniformAcrossAllPlatforms;
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; } = new InputSettings();
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key))) keys[key] = new KeyControl();
        }

        /// <summary>
        /// This keyboard always exists, whereas Keyboard.current in the Input System is null when
        /// no keyboard is connected; Mouse.current below also always exists.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => keys[key];
        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl eKey => keys[Key.E];
        public KeyControl fKey => keys[Key.F];
        public KeyControl qKey => keys[Key.Q];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];
        public KeyControl digit1Key => keys[Key.Digit1];
        public KeyControl digit2Key => keys[Key.Digit2];
        public KeyControl digit3Key => keys[Key.Digit3];
        public KeyControl numpad1Key => keys[Key.Numpad1];
        public KeyControl numpad2Key => keys[Key.Numpad2];
        public KeyControl numpad3Key => keys[Key.Numpad3];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl rightShiftKey => keys[Key.RightShift];

        internal void ReleaseAll()
        {
            foreach (KeyControl key in keys.Values) key.Reset();
        }
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public sealed class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();

        internal void ReleaseAll()
        {
            leftButton.Reset();
            rightButton.Reset();
            middleButton.Reset();
            // The pointer rests in the middle of the window, away from the edges that pan the view.
            position.Set(new Vector2(Screen.width / 2f, Screen.height / 2f));
            scroll.Set(Vector2.zero);
        }

        /// <summary>The wheel reports a delta: it returns to zero after the frame it turned in.</summary>
        internal void EndFrame() => scroll.Set(Vector2.zero);
    }

    /// <summary>There is no touch screen on a desktop, so current is always null.</summary>
    public sealed class Touchscreen
    {
        public static Touchscreen current => null;
        public IReadOnlyList<TouchControl> touches => Array.Empty<TouchControl>();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private bool pressed;
        private int changedFrame = -1;

        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressed && changedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => !pressed && changedFrame == Time.frameCount;
        public override float ReadValue() => pressed ? 1f : 0f;

        /// <summary>Sets the state for the frame about to run.</summary>
        public void Set(bool value)
        {
            if (pressed == value) return;
            pressed = value;
            // Set records the next frame number, so wasPressedThisFrame or wasReleasedThisFrame
            // turns true only once Time.frameCount reaches that frame, not in the frame that
            // called Set.
            changedFrame = Time.frameCount + 1;
        }

        internal void Reset()
        {
            pressed = false;
            changedFrame = -1;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control : InputControl<Vector2>
    {
        private Vector2 value;
        public override Vector2 ReadValue() => value;
        public void Set(Vector2 v) => value = v;
    }

    public sealed class IntegerControl : InputControl<int>
    {
        /// <summary>
        /// The touch controls here always read fixed values (id 0, phase None), unlike the Input
        /// System, whose touch controls read the live touch state.
        /// </summary>
        public override int ReadValue() => 0;
    }

    public sealed class TouchPhaseControl : InputControl<TouchPhase>
    {
        public override TouchPhase ReadValue() => TouchPhase.None;
    }

    public sealed class TouchPressControl : ButtonControl { }

    public sealed class TouchControl
    {
        public IntegerControl touchId { get; } = new IntegerControl();
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}
