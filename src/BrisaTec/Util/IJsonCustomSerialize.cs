/*
 * Lets a type supply its own Json write and parse logic through the given contexts.
 */
namespace BrisaTec.Util
{
  public interface IJsonCustomSerialize
  {
    bool Write(Json.WriteContext context);
    bool Parse(Json.ReadContext context);
  }
}
