using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class InputController : GlobalSingleton<InputController>
    {
        /// <summary>Gamepad buttons a UI button can be bound to.</summary>
        public enum EGamepadInput
        {
            None,
            A,
            B,
            X,
            Y,
            LeftBumper,
            RightBumper,
            Back,
            Start,
            LeftStickButton,
            RightStickButton
        }

        /// <summary>Raised once for each frame in which a mouse button or a touch goes down.</summary>
        public event EventHandler OnPointerDown;

        public static bool IsShiftModifier
        {
            get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
        }

        /// <summary>Control, or Command on a Mac.</summary>
        public static bool IsControlModifier
        {
            get
            {
                return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                    || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            }
        }

        public static bool IsAltModifier
        {
            get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr); }
        }

        public static bool IsAnyModifier
        {
            get { return IsShiftModifier || IsControlModifier || IsAltModifier; }
        }

        /// <summary>Ctrl+C (copy) pressed this frame.</summary>
        public static bool IsControlC
        {
            get { return IsControlModifier && Input.GetKeyDown(KeyCode.C); }
        }

        /// <summary>The name of the input-manager button for a gamepad input of one controller, e.g. "Joystick1_A".</summary>
        public static string GetVirtualInputName(int controllerIndex, EGamepadInput gamepadInput)
        {
            if (gamepadInput == EGamepadInput.None)
            {
                return null;
            }
            return string.Format("Joystick{0}_{1}", controllerIndex, gamepadInput);
        }

        public void Update()
        {
            bool pointerDown = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2);
            for (int i = 0; !pointerDown && i < Input.touchCount; i++)
            {
                pointerDown = Input.GetTouch(i).phase == TouchPhase.Began;
            }
            if (pointerDown)
            {
                EventHandler handler = OnPointerDown;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
