/*
 * Gives types hooks around Json serialization, each receiving the active option flags.
 */
namespace BrisaTec.Util
{
  public interface IJsonSerializeReceiver
  {
    void OnBeforeJsonSerialize(Json.OptionFlags flags);
    void OnAfterJsonDeserialize(Json.OptionFlags flags);
  }
}
