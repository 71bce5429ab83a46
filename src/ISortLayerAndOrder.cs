/*
 * Internal pair of sorting layer id and order in layer, with a scene-presence check and an Update
 * call.
 */
namespace BrisaTec.Ccg {
internal interface ISortLayerAndOrder {
  int SortingLayerId { get; set; }
  int OrderInLayer { get; set; }
  bool ExistsInScene { get; }
  void Update();
}
}
