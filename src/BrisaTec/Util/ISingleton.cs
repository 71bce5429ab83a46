/*
 * Declares an Init method for singletons that returns an ISingleton, so calls can chain.
 */
namespace BrisaTec.Util
{
  public interface ISingleton
  {
    ISingleton Init();
  }
}
