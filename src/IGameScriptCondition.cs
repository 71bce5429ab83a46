/*
 * Script condition contract: Initialize receives the trigger, and Evaluate tests a context passed
 * by reference.
 */
namespace BrisaTec.Ccg {
public interface IGameScriptCondition {
  void Initialize(GameScriptTrigger trigger);
  bool Evaluate(ref GameScriptContext context);
}
}
