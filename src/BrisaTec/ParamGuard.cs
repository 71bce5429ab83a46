// Marker value that ends a list of format arguments so caller-info parameters can follow.
namespace BrisaTec
{
    public struct ParamGuard
    {
        public static readonly ParamGuard Instance = default(ParamGuard);
    }
}
