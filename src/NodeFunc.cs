/*
 * Function attached to a node: none, or GoArea.
 */
namespace BrisaTec.Ccg {
public enum NodeFunc {
  None,
  GoArea
};
}
