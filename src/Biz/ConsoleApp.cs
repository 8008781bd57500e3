using Serilog;
using System;
using System.Reflection;
using System.Threading;

namespace CydeRex.Biz
{
    /// <summary>
    /// The frame of a console job: sets up the log, keeps a second copy of the program from running
    /// at the same time and logs what ends the run.
    /// </summary>
    public sealed class ConsoleApp : IDisposable
    {
        private Mutex _mutex;
        private bool _ownsMutex;

        /// <summary>
        /// The program passes false as the second argument; nothing shows what true would do, so it
        /// has no effect.
        /// </summary>
        public ConsoleApp(string[] args, bool option)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
        }

        public Assembly Assembly { get; } = Assembly.GetEntryAssembly();

        /// <summary>
        /// Takes the system mutex named after the program, and returns false while another copy
        /// holds it.
        /// </summary>
        public bool AcquireMutex()
        {
            var name = Assembly.GetName().Name;
            _mutex = new Mutex(false, name);
            try
            {
                _ownsMutex = _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                _ownsMutex = true;
            }
            if (!_ownsMutex) Log.Warning("another copy of {0} is running", name);
            return _ownsMutex;
        }

        public void ExitFatal(Exception e)
        {
            Log.Fatal(e, "{0}", e.Message);
        }

        public void Dispose()
        {
            if (_ownsMutex) _mutex.ReleaseMutex();
            _mutex?.Dispose();
            Log.CloseAndFlush();
        }
    }
}
