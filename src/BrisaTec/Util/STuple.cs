using UnityEngine;

namespace BrisaTec.Util
{
    /// <summary>
    /// Simple value struct as compared to C# Tuples which are classes and return reference types
    /// </summary>
    public struct STuple<T1,T2>
    {
        /// <summary>
        /// Fields are mutable, but assigning or returning the struct copies it, so editing a copy
        /// leaves the original unchanged.
        /// </summary>
        public T1 Item1;
        public T2 Item2;
        public STuple(T1 i1, T2 i2) { Item1 = i1; Item2 = i2; }
    }
    
    /// <summary>
    /// Simple value struct as compared to C# Tuples which are classes and return reference types
    /// </summary>
    public struct STuple<T1, T2, T3>
    {
        public T1 Item1;
        public T2 Item2;
        public T3 Item3;
        public STuple(T1 i1, T2 i2, T3 i3) { Item1 = i1; Item2 = i2; Item3 = i3; }
    }
}
