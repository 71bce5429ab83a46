/*
 * Script action contract: Initialize receives the owning trigger, and Execute acts on a context
 * passed by reference.
 */
namespace BrisaTec.Ccg {
public interface IGameScriptAction {
  void Initialize(GameScriptTrigger trigger, bool isSessionTrigger);
  void Execute(ref GameScriptContext context);
}
}
