/*
 * Declares a seedable random generator producing doubles, floats, signed and unsigned integers,
 * and strings.
 */
namespace BrisaTec.Util
{
  public interface IRng
  {
    /// <summary>
    /// Bounds are not fixed here, so any range semantics belong to the implementation.
    /// </summary>
    double GenerateDouble();
    double GenerateDouble(double range);
    int GenerateInt();
    int GenerateInt(int max);
    int GenerateInt(int min, int max);
    long GenerateLong();
    long GenerateLong(long max);
    long GenerateLong(long min, long max);
    float GenerateSingle();
    float GenerateSingle(float range);
    float GenerateSingle(float min, float max);
    uint GenerateUint();
    uint GenerateUint(uint max);
    uint GenerateUint(uint min, uint max);
    ulong GenerateUlong();
    /// <summary>
    /// Calling SetSeed lets a caller restart the generator from a chosen seed.
    /// </summary>
    void SetSeed(ulong seed);
    /// <summary>
    /// The characters to draw from and the resulting length are both supplied by the caller.
    /// </summary>
    string GenerateString(string chars, int length);
  }
}
