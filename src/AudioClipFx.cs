/*
 * Plays the same GameObject's AudioSource as an effect node, taking the node's duration from the
 * clip.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
    [RequireComponent (typeof (AudioSource))]
    public class AudioClipFx : FxNode {
        AudioSource audioSource;

        protected override bool OnInitializeNode () {
            if(audioSource != null) {
                if(audioSource.clip == null) {
                    XDebug.LogWarning("Null audio clip: {0}", audioSource.gameObject.name);
                    // A source without a clip fails initialization.
                    return false;
                }

                // Looping sources report -1; otherwise the clip length is used, e.g. 2.5 for a
                // 2.5-second clip.
                IntrinsicDuration = audioSource.loop ? -1.0f : audioSource.clip.length;
            }

            return true;
        }

        protected override void OnStartFx () {
            if(audioSource != null) {
                // Rewinds so each start plays from the beginning.
                audioSource.time = 0;
                audioSource.Play();
            }
        }

        protected override bool OnStopFx (bool hardStop) {
            if(audioSource != null) {
                audioSource.Stop();
            }

            return true;
        }

        public void Awake () {
            audioSource = GetComponent<AudioSource>();
        }
    }
}
