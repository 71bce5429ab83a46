/*
 * Shows a titled progress bar that fills over time and drives an Animator through its phases. Show
 * cancels any pending hide, activates the object, clamps the range into 0..max and restarts the
 * fill coroutine. That coroutine waits ProgressBarFillDelay, fires ProgressStart and fills the bar
 * over ProgressBarFillTime. It then snaps to the end value and fires ProgressStopFull or
 * ProgressStop. Hide stops the fill, jumps the bar to the stored end value, fires Hide and
 * deactivates the object after HideDelay.
 */
using System.Collections;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class RewardsControllerMiscProgress : MonoBehaviour
  {
    public ProgressBar ProgressBar;
    public Animator Animator;
    public TextMeshProUGUI TitleText;
    public float ProgressBarFillDelay = 1.0f;
    public float ProgressBarFillTime = 2.0f;
    public float HideDelay = 1.0f;
    Coroutine progressBarFillCoroutine;
    Coroutine hideCoroutine;
    /// <summary>
    /// Clamped copies kept so Hide can jump straight to the final value if the fill is cut short.
    /// </summary>
    int progressStart;
    int progressEnd;

    public void Show( string titleText, int progressStart, int progressEnd, int progressMax )
    {
      TitleText.VerifySetText( titleText );

      // Stopping the hide routine first stops an earlier Hide from deactivating the object after
      // it has been shown again.
      this.SafeStopCoroutine( ref hideCoroutine );
      base.gameObject.SetActive( true );
      if( BrisaTec.XDebug.Verify( this.ProgressBar != null ) == true )
      {
        this.progressStart = progressStart = XMath.Clamp( progressStart, 0, progressMax );
        this.progressEnd = progressEnd = XMath.Clamp( progressEnd, 0, progressMax );
        this.ProgressBar.MaximumValue = progressMax;
        this.ProgressBar.CurrentValue = progressStart;
        this.SafeStartSingleCoroutine( ref progressBarFillCoroutine, progressBarUpdateRoutine( progressStart, progressEnd, ProgressBarFillTime ) );
      }
    }

    public void Hide()
    {
      this.SafeStopCoroutine( ref progressBarFillCoroutine );
      this.ProgressBar.CurrentValue = progressEnd;
      Animator.SetTrigger( "Hide" );
      this.SafeStartSingleCoroutine( ref hideCoroutine, hideRoutine() );
    }

    IEnumerator hideRoutine()
    {
      yield return new WaitForSeconds( HideDelay );
      this.gameObject.SetActive( false );
    }

    IEnumerator progressBarUpdateRoutine( int progressStart, int progressEnd, float fillTime )
    {

      WaitForSeconds progressBarFillDelaySeconds = new WaitForSeconds( ProgressBarFillDelay );
      yield return progressBarFillDelaySeconds;

      Animator.SetTrigger( "ProgressStart" );
      if( fillTime > 0.0f )
      {
        float startTime = Time.time;
        float endTime = startTime + fillTime;
        while( Time.time < endTime )
        {
          long amountProgressed = progressEnd - progressStart;
          float fill = ( Time.time - startTime ) / fillTime;
          this.ProgressBar.CurrentValue = ( amountProgressed * fill ) + progressStart;
          yield return null;
        }
      }
      this.ProgressBar.CurrentValue = progressEnd;
      // Checked after the snap, so a clamped end counts as full: for example end 150 with max 100
      // gives ProgressStopFull.
      if( this.ProgressBar.CurrentValue == this.ProgressBar.MaximumValue )
      {
        Animator.SetTrigger( "ProgressStopFull" );
      }
      else
      {
        Animator.SetTrigger( "ProgressStop" );
      }
    }
  }
}
