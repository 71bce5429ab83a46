// The script execution order of a MonoBehaviour (lower runs earlier), as Unity's DefaultExecutionOrder.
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
