/*
 * Single-method contract for objects that can rebuild their text on request.
 */
namespace BrisaTec.Ccg {
public interface IRefreshText {
  void RefreshText();
}
}
