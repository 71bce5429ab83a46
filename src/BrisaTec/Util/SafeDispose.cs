using System;

namespace BrisaTec.Util
{
    public static class SafeDispose
    {
        /// <summary>Disposes the object if it is disposable, then sets the reference to null.</summary>
        public static void Dispose<T>(ref T obj) where T : class
        {
            IDisposable disposable = obj as IDisposable;
            obj = null;
            if (disposable != null)
                disposable.Dispose();
        }
    }
}
