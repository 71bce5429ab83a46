/*
 * Factory methods that build two- and three-item STuple values, with the type arguments inferred
 * from the items.
 */
namespace BrisaTec.Util
{
    public static class STuple
    {
        public static STuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
        {
            return new STuple<T1, T2>(item1, item2);
        }

        public static STuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3)
        {
            return new STuple<T1, T2, T3>(item1, item2, item3);
        }
    }
}
