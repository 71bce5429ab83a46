/*
 * Declares a tutorial helper that can hide, trigger and reset an animation.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public interface TutorialHelper
  {
    bool HideTutorial { get; set; }
    /// <summary>
    /// A Unity component already has a gameObject property that can satisfy this member.
    /// </summary>
    GameObject gameObject { get; }
    void TriggerAnimation();
    void ResetAnimationTrigger();
  }
}
