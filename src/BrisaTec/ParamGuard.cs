/*
 * Empty struct with a single shared default value, Instance.
 */
namespace BrisaTec
{
    public struct ParamGuard
    {
        public static readonly ParamGuard Instance = default(ParamGuard);
    }
}
