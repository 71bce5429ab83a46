/*
 * Inventory enums: currencies, card crafting operations, and the steps of fulfilling an external
 * transaction, listed from unfulfilled record through front end to fulfilled record.
 */
namespace BrisaTec.Ccg
{
    public enum Currency
    {
        Gold,
        Mythril,
        Essence,
        Emblem,
        RealMoney
    }

    public enum CardOp
    {
        MakeEss,
        MakeWild,
        Upgrade,
        Unmake
    }

    /// <summary>
    /// The members run 0 to 2 in the order the step names give.
    /// </summary>
    public enum ExternalTxnFulfillStep
    {
        PersistenceRecordUnfulfilled,
        FrontEndFulfill,
        PersistenceRecordFulfilled
    }
}
