namespace BrisaTec.Ccg {
public enum StorySequenceAction {
  Start,    // Initial
  Skip,     // Abort, invoking all future moments
  Finish    // Naturally completed
}

/// <summary>
/// Identifies a story sequence by its mission and the trigger that starts it.
/// </summary>
public struct StorySequenceId {
  public GUID            Mission; // main, dungeon, encounter
  public StoryTriggerEvent
                         Trigger;
}

public enum StoryTriggerEvent {
  Intro,
  OutroWin,
  OutroLose,
  Script0,
  Script1,
  Script2,
  Script3,
  Script4,
  Script5,
  Script6,
  Script7,

  Test
}
}
