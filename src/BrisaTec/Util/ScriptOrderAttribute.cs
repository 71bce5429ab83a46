/*
 * A class attribute that carries one integer order, set once by the constructor and inherited by
 * subclasses.
 */
using System;

namespace BrisaTec.Util
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class ScriptOrderAttribute : Attribute
    {
        public int Order { get; private set; }

        public ScriptOrderAttribute(int order)
        {
            Order = order;
        }
    }
}
