/*
 * Publishes the position and rotation of the active listener in static properties, so other code
 * can read them without a reference to the object. The values are refreshed on enable and in every
 * LateUpdate.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class MoonaAudioListener : MonoBehaviour
    {
        /// <summary>Where sounds are heard from, as of the last update.</summary>
        public static Vector3 ListenerPosition { get; private set; }
        /// <summary>
        /// Starts as identity, so the rotation is valid before any listener is enabled.
        /// </summary>
        public static Quaternion ListenerRotation { get; private set; } = Quaternion.identity;
        public static MoonaAudioListener Active { get; private set; }

        private void OnEnable()
        {
            // The most recently enabled listener becomes Active, replacing any other.
            Active = this;
            UpdateMoonListener();
        }

        private void OnDisable()
        {
            // Only the current Active clears itself; disabling an older listener leaves the newer
            // one in place. The static position and rotation keep their last values.
            if (Active == this)
            {
                Active = null;
            }
        }

        /// <summary>
        /// LateUpdate runs after the frame's Update calls, so the values include this frame's
        /// movement.
        /// </summary>
        private void LateUpdate()
        {
            UpdateMoonListener();
        }

        public void UpdateMoonListener()
        {
            ListenerPosition = transform.position;
            ListenerRotation = transform.rotation;
        }
    }
}
