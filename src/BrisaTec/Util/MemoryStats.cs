/*
 * Holds a used-memory size, its highwater mark and a context string for that peak.
 */
namespace BrisaTec.Util
{
  public struct MemoryStats
  {
    public long usedMemorySize;
    public long usedMemoryHighwaterMark;
    public string usedMemoryHighwaterContext;
  }
}
