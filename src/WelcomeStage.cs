/*
 * Lists the welcome flow stages in order, from Init through Close.
 */
namespace BrisaTec.Ccg
{
  public enum WelcomeStage
  {
    Init,
    Begin,
    Sapo,
    End,
    Close
  }
}
