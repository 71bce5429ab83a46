namespace BrisaTec.Ccg {
// This entity is an imposter to the client side targeting
//   , all targets resulting to this entity should be converted and replaced with the underlying entity
//   , also all and underlying entities should report to have the SubEntity as their parent
public interface ISubSEntity : ISEntity {
  /// <summary>
  /// JSON restore runs in two passes: first the entity itself, then the links that need other
  /// entities restored.
  /// </summary>
  bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer);
  bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer);
  /// <summary>
  /// Cloned against a target game so the copy binds to that game's entities.
  /// </summary>
  ISubSEntity Clone(SGame sgame);
}
}
