/*
 * Animates a daily mission's progress bar for a rewards screen. Show clamps start and end into
 * 0..max, puts the bar at the start value and starts a coroutine. The coroutine waits
 * ProgressBarFillDelay, triggers the mission's bar animation and fills the bar over
 * ProgressBarFillTime. It then snaps the bar to the end value and plays the completion animation
 * if the mission was flagged complete.
 */
using System;
using System.Collections;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class RewardsControllerDailyProgress : MonoBehaviour
  {
    public float ProgressBarFillDelay = 1.0f;
    public float ProgressBarFillTime = 1.0f;

    public RectTransform DailyMissionContainer;
    DailyMission dailyMission;
    ProgressBar progressBar;
    bool isComplete;

    public void Show( DailyMission dailyMission, int progressStart, int progressEnd, int progressMax, bool isComplete )
    {
      base.gameObject.SetActive( true );
      this.dailyMission = dailyMission;
      this.isComplete = isComplete;

      if( BrisaTec.XDebug.Verify( dailyMission != null ) == true )
        progressBar = dailyMission.Progress;
      if( BrisaTec.XDebug.Verify( progressBar != null ) == true )
      {
        progressStart = XMath.Clamp( progressStart, 0, progressMax );
        progressEnd = XMath.Clamp( progressEnd, 0, progressMax );
        progressBar.MaximumValue = progressMax;
        progressBar.CurrentValue = progressStart;
        Coroutine progressBarFillCoroutine = StartCoroutine( progressBarUpdateRoutine( progressStart, progressEnd, ProgressBarFillTime ) );
        // The lambda captures this call's coroutine, and each Show call subscribes one more
        // handler to the mission's AnimatedOut event.
        dailyMission.AnimatedOut += ( sender, args ) => this.SafeStopCoroutine( ref progressBarFillCoroutine );
      }
    }

    IEnumerator progressBarUpdateRoutine( int progressStart, int progressEnd, float fillTime )
    {
      WaitForSeconds progressBarFillDelaySeconds = new WaitForSeconds( ProgressBarFillDelay );
      yield return progressBarFillDelaySeconds;
      dailyMission.AnimateProgressBar();
      if( fillTime > 0.0f )
      {
        float startTime = Time.time;
        float endTime = startTime + fillTime;
        while( Time.time < endTime )
        {
          // Example: start 2, end 5 and fill time 1 s give 3 * 0.5 + 2 = 3.5 at 0.5 s; a fill time
          // of zero or less skips straight to the end value.
          long amountProgressed = progressEnd - progressStart;
          float fill = ( Time.time - startTime ) / fillTime;
          progressBar.CurrentValue = ( amountProgressed * fill ) + progressStart;
          yield return null;
        }
      }
      progressBar.CurrentValue = progressEnd;
      if( isComplete )
      {
        dailyMission.AnimateComplete();
      }
    }
  }
}
