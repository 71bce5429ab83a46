// Project helper class for Transform hierarchies; PlayerModifier.cs aliases it (NodeUtil) but calls no member yet.
namespace BrisaTec.Util
{
    public static class TransformUtil
    {
    }
}
