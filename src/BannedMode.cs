/*
 * Bit flags for the modes an account is barred from; None is 0, meaning no bit is set.
 */
namespace BrisaTec.Ccg
{
    [System.Flags]
    public enum BannedMode
    {
        None = 0x0,
        Login = 0x1,
        Casual = 0x40,
        Ranked = 0x80,
        TwoHG = 0x200,
        Arena = 0x100
    }
}
