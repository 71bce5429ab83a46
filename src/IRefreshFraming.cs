/*
 * Single-method contract for objects that can reapply their framing on request.
 */
namespace BrisaTec.Ccg {
public interface IRefreshFraming {
  void RefreshFraming();
}
}
