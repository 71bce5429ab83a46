using System.Threading;

namespace BrisaTec.Util
{
    /// <summary>
    /// Instance is built on first use: a T is constructed and, when T implements ISingleton, its
    /// Init() result becomes the instance. Other threads wait while it is built. Init may publish
    /// its result early with setPendingInstance, so code it runs that reads Instance gets that
    /// object instead of starting a second build.
    /// </summary>
    public class MTSingleton<T> where T : class, new()
    {
        private static readonly object sync = new object();
        private static volatile T instance;
        private static T pending;
        private static T bootstrap;
        private static bool initializing;

        public static T Instance
        {
            get
            {
                T result = instance;
                if (result != null)
                {
                    return result;
                }
                lock (sync)
                {
                    if (instance != null)
                    {
                        return instance;
                    }
                    if (initializing)
                    {
                        // Re-entered from Init on the building thread (the lock is re-entrant).
                        if (pending != null)
                        {
                            return pending;
                        }
                        XDebug.LogWarning("MTSingleton<{0}>.Instance read during Init before setPendingInstance; using the unfinished object", typeof(T).Name);
                        return bootstrap;
                    }
                    initializing = true;
                    pending = null;
                    try
                    {
                        instance = build();
                    }
                    finally
                    {
                        initializing = false;
                        pending = null;
                        bootstrap = null;
                    }
                    return instance;
                }
            }
        }

        public static bool IsInstantiated
        {
            get
            {
                if (instance != null)
                {
                    return true;
                }
                // While Init runs, the building thread sees a published pending instance.
                if (Monitor.IsEntered(sync))
                {
                    return initializing && pending != null;
                }
                return false;
            }
        }

        /// <summary>Publishes the object Init is building before Init returns.</summary>
        protected static void setPendingInstance(T value)
        {
            lock (sync)
            {
                if (initializing)
                {
                    pending = value;
                }
            }
        }

        private static T build()
        {
            bootstrap = new T();
            ISingleton singleton = bootstrap as ISingleton;
            if (singleton == null)
            {
                return bootstrap;
            }
            ISingleton initialized = singleton.Init();
            T result = initialized as T;
            if (result == null)
            {
                XDebug.LogError("MTSingleton<{0}>: Init returned {1}", typeof(T).Name, initialized == null ? "null" : initialized.GetType().Name);
            }
            return result;
        }
    }
}
