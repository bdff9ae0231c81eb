// Stand-in for the FlawlessCode single-instance library: the first process of an application id
// holds a lock file, later processes hand their arguments to it through a named pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using SolraVio.Miscellaneous.Tools;

namespace FlawlessCode
{
    /// <summary>
    /// Tells whether this process is the first one running with an application id, and carries
    /// the arguments of later processes to the first one.
    /// </summary>
    public class SingleInstance
    {
        #region Constants

        /// <summary>
        /// Milliseconds a later instance waits for the first instance's pipe.
        /// </summary>
        private const int ConnectTimeout = 5000;

        #endregion

        #region Fields

        private readonly string _pipeName;
        private readonly FileStream _lockStream;
        private SynchronizationContext _context;

        #endregion

        #region Events

        /// <summary>
        /// Occurs in the first instance when a later instance passes its arguments; raised on the
        /// synchronization context that started listening, if it had one.
        /// </summary>
        public event EventHandler<GenericEventArgs<string>> ArgumentsReceived;

        #endregion

        #region Constructors

        /// <summary>
        /// Checks whether another process of this machine already holds the application id.
        /// </summary>
        public SingleInstance(Guid identifier)
        {
            _pipeName = identifier.ToString();
            var lockFile = Path.Combine(Path.GetTempPath(), "FlawlessCode." + _pipeName + ".lock");
            _lockStream = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                // The lock is held until the process ends.
                _lockStream.Lock(0, 1);
                IsFirstInstance = true;
            }
            catch (IOException)
            {
                _lockStream.Dispose();
                _lockStream = null;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets whether this is the first running instance of the application id.
        /// </summary>
        public bool IsFirstInstance { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Starts receiving the arguments of later instances on a background thread.
        /// </summary>
        public void ListenForArgumentsFromSuccessiveInstances()
        {
            if (!IsFirstInstance)
            {
                throw new InvalidOperationException("This is not the first instance.");
            }

            _context = SynchronizationContext.Current;
            var thread = new Thread(ListenForArguments) { IsBackground = true, Name = "SingleInstance" };
            thread.Start();
        }

        /// <summary>
        /// Sends the arguments to the first instance; nothing happens when it does not answer.
        /// </summary>
        public void PassArgumentsToFirstInstance(string arguments)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    client.Connect(ConnectTimeout);
                    var bytes = Encoding.UTF8.GetBytes(arguments ?? string.Empty);
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
            }
            catch (TimeoutException)
            {
            }
            catch (IOException)
            {
            }
        }

        #endregion

        #region Private methods

        private void ListenForArguments()
        {
            while (true)
            {
                string arguments;
                try
                {
                    using (var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server, Encoding.UTF8))
                        {
                            arguments = reader.ReadToEnd();
                        }
                    }
                }
                catch (IOException)
                {
                    continue;
                }

                OnArgumentsReceived(arguments);
            }
        }

        private void OnArgumentsReceived(string arguments)
        {
            var args = new GenericEventArgs<string>(arguments);
            if (_context != null)
            {
                _context.Post(state => EventsHelper.Raise(ArgumentsReceived, this, args), null);
            }
            else
            {
                EventsHelper.Raise(ArgumentsReceived, this, args);
            }
        }

        #endregion
    }
}
