// Stand-in for the game's input manager GameInput (the game is not available here). Its state is
// what the host sets: stick and drive axes, typing, and buttons pressed, held and released.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public class GameInput : Singleton<GameInput>
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick, Interact, Jump, Crouch, Sprint, Escape, Handbrake }

        public static bool IsTyping { get; set; }
        /// <summary>Movement stick: x strafe, y forward.</summary>
        public static Vector2 MotionAxis { get; set; }
        public static float VehicleDriveAxis { get; set; }

        public List<ButtonCode> buttonsDown = new List<ButtonCode>();
        public List<ButtonCode> buttonsDownThisFrame = new List<ButtonCode>();
        public List<ButtonCode> buttonsUpThisFrame = new List<ButtonCode>();
        private List<ButtonCode> _pressedOnce = new List<ButtonCode>();

        static GameInput()
        {
            EngineLoop.FrameEnded += () => { if (InstanceExists) Instance.EndFrame(); };
        }

        public static bool GetButton(ButtonCode b) => InstanceExists && Instance.buttonsDown.Contains(b);
        public static bool GetButtonDown(ButtonCode b) => InstanceExists && Instance.buttonsDownThisFrame.Contains(b);

        /// <summary>Host: down during the next frame only.</summary>
        public static void Press(ButtonCode b)
        {
            if (!InstanceExists || Instance.buttonsDown.Contains(b)) return;
            Hold(b);
            Instance._pressedOnce.Add(b);
        }

        /// <summary>Host: down in the next frame, held until released.</summary>
        public static void Hold(ButtonCode b)
        {
            if (!InstanceExists) return;
            GameInput i = Instance;
            if (!i.buttonsDown.Contains(b)) { i.buttonsDown.Add(b); i.buttonsDownThisFrame.Add(b); }
        }

        /// <summary>Host: up from the next frame.</summary>
        public static void Release(ButtonCode b)
        {
            if (!InstanceExists) return;
            GameInput i = Instance;
            i._pressedOnce.Remove(b);
            if (i.buttonsDown.Remove(b)) i.buttonsUpThisFrame.Add(b);
        }

        // The frame's edges end with it; a one-frame press is released for the next.
        private void EndFrame()
        {
            buttonsDownThisFrame.Clear();
            buttonsUpThisFrame.Clear();
            foreach (ButtonCode b in _pressedOnce)
                if (buttonsDown.Remove(b)) buttonsUpThisFrame.Add(b);
            _pressedOnce.Clear();
        }
    }
}
