// Stand-in for the Unity input system (UnityEngine.InputSystem): keys and mouse buttons a driver presses per frame, not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    // Driver side: Press/Release (or SetPressed) before StubEngine.Step; the pressed state stays until released.
    // wasPressedThisFrame / wasReleasedThisFrame are true during the one frame after the change.
    public static class InputStub
    {
        static readonly HashSet<ButtonControl> changedBefore = new HashSet<ButtonControl>();
        public static void Press(Key k) => Keyboard.current[k].StubSet(true);
        public static void Release(Key k) => Keyboard.current[k].StubSet(false);
        public static void SetPressed(Key k, bool pressed) => Keyboard.current[k].StubSet(pressed);
        public static void PressMouse(MouseButton b) => Mouse.current.Button(b).StubSet(true);
        public static void ReleaseMouse(MouseButton b) => Mouse.current.Button(b).StubSet(false);
        public static void SetMouse(MouseButton b, bool pressed) => Mouse.current.Button(b).StubSet(pressed);
        // Taps: pressed for the next frame only.
        public static void Tap(Key k) { Press(k); Keyboard.current[k].stubReleaseAfterFrame = true; }
        public static void TapMouse(MouseButton b) { PressMouse(b); Mouse.current.Button(b).stubReleaseAfterFrame = true; }
        public static IEnumerable<ButtonControl> All => Keyboard.current.allKeys.Cast<ButtonControl>().Concat(Mouse.current.buttons);
        // Called by the frame loop before Update: latches the changes made since the last frame.
        public static void BeginFrame()
        {
            foreach (var b in All)
            {
                if (b.stubReleasePending) { b.stubReleasePending = false; b.stubReleaseAfterFrame = false; b.StubSet(false); }
                b.wasPressedThisFrame = b.isPressed && !b.stubPrevPressed;
                b.wasReleasedThisFrame = !b.isPressed && b.stubPrevPressed;
                b.stubPrevPressed = b.isPressed;
                if (b.stubReleaseAfterFrame) b.stubReleasePending = true;
            }
        }
        public static void ReleaseAll() { foreach (var b in All) { b.isPressed = b.stubPrevPressed = b.wasPressedThisFrame = b.wasReleasedThisFrame = b.stubReleaseAfterFrame = b.stubReleasePending = false; } }
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    public class InputControl { public string name = "", displayName = ""; }
    public class ButtonControl : InputControl
    {
        /// <summary>
        /// These are plain writable fields that change only through StubSet, BeginFrame and
        /// ReleaseAll, unlike Unity, where they are read-only properties computed from device state
        /// on each input update.
        /// </summary>
        public bool isPressed, wasPressedThisFrame, wasReleasedThisFrame;
        public bool stubPrevPressed, stubReleaseAfterFrame, stubReleasePending;
        public void StubSet(bool pressed) => isPressed = pressed;
        public float ReadValue() => isPressed ? 1f : 0f;
    }
    public class KeyControl : ButtonControl { public Key keyCode; }
    public class Vector2Control : InputControl { public Vector2 value; public Vector2 ReadValue() => value; }

    public class InputDevice { public bool added = true, enabled = true; public string name = "", displayName = ""; public int deviceId; }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Always holds a keyboard and is never null in this stub, unlike Unity, where
        /// Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current = new Keyboard();
        readonly KeyControl[] keys;
        public Keyboard() { name = "Keyboard"; keys = ((Key[])Enum.GetValues(typeof(Key))).Select(k => new KeyControl { keyCode = k, name = k.ToString(), displayName = k.ToString() }).ToArray(); }
        public KeyControl this[Key k] => keys[(int)k];
        public IReadOnlyList<KeyControl> allKeys => keys.Skip(1).ToArray();
        /// <summary>
        /// Gives the first pressed key's own control, or the None key's control when nothing is
        /// pressed, unlike Unity, whose anyKey is one dedicated control that reads as pressed
        /// whenever any key is down.
        /// </summary>
        public ButtonControl anyKey => keys.Skip(1).FirstOrDefault(k => k.isPressed) ?? keys[0];
        public KeyControl spaceKey => this[Key.Space]; public KeyControl enterKey => this[Key.Enter]; public KeyControl tabKey => this[Key.Tab]; public KeyControl escapeKey => this[Key.Escape]; public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl aKey => this[Key.A]; public KeyControl bKey => this[Key.B]; public KeyControl cKey => this[Key.C]; public KeyControl dKey => this[Key.D]; public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F]; public KeyControl gKey => this[Key.G]; public KeyControl hKey => this[Key.H]; public KeyControl iKey => this[Key.I]; public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K]; public KeyControl lKey => this[Key.L]; public KeyControl mKey => this[Key.M]; public KeyControl nKey => this[Key.N]; public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P]; public KeyControl qKey => this[Key.Q]; public KeyControl rKey => this[Key.R]; public KeyControl sKey => this[Key.S]; public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U]; public KeyControl vKey => this[Key.V]; public KeyControl wKey => this[Key.W]; public KeyControl xKey => this[Key.X]; public KeyControl yKey => this[Key.Y]; public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1]; public KeyControl digit2Key => this[Key.Digit2]; public KeyControl digit3Key => this[Key.Digit3]; public KeyControl digit4Key => this[Key.Digit4]; public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl leftShiftKey => this[Key.LeftShift]; public KeyControl rightShiftKey => this[Key.RightShift]; public KeyControl leftAltKey => this[Key.LeftAlt]; public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl]; public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftArrowKey => this[Key.LeftArrow]; public KeyControl rightArrowKey => this[Key.RightArrow]; public KeyControl upArrowKey => this[Key.UpArrow]; public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl f1Key => this[Key.F1]; public KeyControl f2Key => this[Key.F2]; public KeyControl f3Key => this[Key.F3]; public KeyControl f4Key => this[Key.F4]; public KeyControl f5Key => this[Key.F5]; public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7]; public KeyControl f8Key => this[Key.F8]; public KeyControl f9Key => this[Key.F9]; public KeyControl f10Key => this[Key.F10]; public KeyControl f11Key => this[Key.F11]; public KeyControl f12Key => this[Key.F12];
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Always holds a mouse and is never null in this stub, unlike Unity, where Mouse.current
        /// is null when no mouse is present.
        /// </summary>
        public static Mouse current = new Mouse();
        public readonly ButtonControl leftButton = new ButtonControl { name = "leftButton" }, rightButton = new ButtonControl { name = "rightButton" }, middleButton = new ButtonControl { name = "middleButton" },
            forwardButton = new ButtonControl { name = "forwardButton" }, backButton = new ButtonControl { name = "backButton" };
        public readonly Vector2Control position = new Vector2Control(), delta = new Vector2Control(), scroll = new Vector2Control();
        public Mouse() { name = "Mouse"; }
        public IEnumerable<ButtonControl> buttons => new[] { leftButton, rightButton, middleButton, forwardButton, backButton };
        public ButtonControl Button(MouseButton b) => b == MouseButton.Left ? leftButton : b == MouseButton.Right ? rightButton : b == MouseButton.Middle ? middleButton : b == MouseButton.Forward ? forwardButton : backButton;
    }
}
