using System.Runtime.CompilerServices;
using System.Threading;

namespace SolraVio.Tests
{
    /// <summary>
    /// Runs when the test assembly is loaded. xunit runs each test on a thread-pool thread and
    /// Mono's synchronous HttpWebRequest waits on pool work, so with the default minimum (one
    /// thread per CPU) a few blocked tests starve the pool: timer ticks and responses then wait
    /// for the pool's slow thread injection (seconds). A higher minimum lets the pool start the
    /// threads at once.
    /// </summary>
    internal static class ThreadPoolSetup
    {
        #region Methods

        [ModuleInitializer]
        internal static void Initialize()
        {
            int workers, ports;
            ThreadPool.GetMinThreads(out workers, out ports);
            ThreadPool.SetMinThreads(64, ports);
        }

        #endregion
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks the method the compiler calls when the module is loaded (not in .NET Framework 4.8).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
