/*
 * Strict float comparisons wrapped as named methods, usable wherever a two-float predicate is
 * expected.
 */
namespace BrisaTec.Util
{
    public static class XFunc
    {
        public static bool LessThan(float a, float b)
        {
            return a < b;
        }

        public static bool GreaterThan(float a, float b)
        {
            return a > b;
        }
    }
}
