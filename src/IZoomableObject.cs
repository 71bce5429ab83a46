/*
 * Object with a zoom state, checks on whether it may zoom or unzoom, and the calls to do so.
 */
namespace BrisaTec.Ccg {
public interface IZoomableObject {
  bool IsZoomed { get; }
  bool CanBeZoomed();
  bool CanBeUnzoomed();
  void Zoom();
  void Unzoom();
}
}
