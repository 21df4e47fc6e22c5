/*
 * Keeps one TCP connection to a resolved address, with a worker thread for each Link call. A
 * generation counter, raised under _lock by every Link and UnLink, tells a worker whether it still
 * owns the link. A stale worker leaves _client and _isConnected alone and stops. The worker
 * connects within five seconds, publishes the client and passes received blocks to onRx until the
 * peer closes or a read fails. It then clears the state and, with autoReconnect, waits a second
 * and tries again. TxSend writes to whichever client is current.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// TCP client for one host and port. The link runs on a thread of its own: onConnected on
    /// every connect, onRx for each received block, onDisconnected when the connection drops and,
    /// with autoReconnect, a new attempt every second until UnLink.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        public const int cRetryMs = 1000;
        public const int cConnectMs = 5000;

        public bool				autoReconnect;
        public bool				traceRx;
        public Action<string>			onConsole;
        public Action<string, Exception>	onException;
        public Action<Exception>		onInvalidAddress;
        public Action				onConnected;
        public Action				onReconnected;
        public Action				onDisconnected;
        public Action<byte[]>			onRx;

        private readonly object		_lock = new object();
        private readonly object		_sendLock = new object();
        private int				_generation;
        private TcpClient			_client;
        private ManualResetEvent		_stop;

        private volatile bool		_isLinked;
        public bool isLinked
        {
            get { return _isLinked; }
        }

        private volatile bool		_isConnected;
        public bool isConnected
        {
            get { return _isConnected; }
        }

        /// <summary>
        /// Starts the link. With wait, returns once the first attempt is over, whether it
        /// connected; without, returns true at once.
        /// </summary>
        public bool Link(string host, int port, bool wait)
        {
            onConsole?.Invoke(string.Format("Link(host: {0}, port: {1}, wait: {2})", host, port, wait));
            // Unlinking first makes any earlier worker stale, so it drops its connection and
            // cannot publish one over the new link.
            UnLink();

            IPAddress	Address;
            try
            {
                if (!IPAddress.TryParse(host, out Address))
                    Address = Dns.GetHostAddresses(host)[0];
            }
            catch (Exception exception)
            {
                onInvalidAddress?.Invoke(exception);
                return false;
            }

            // Set when the first attempt ends either way, so Link with wait does not sit through
            // the reconnect cycle.
            ManualResetEvent	FirstTry = new ManualResetEvent(false);
            int		Generation;
            ManualResetEvent	Stop = new ManualResetEvent(false);
            lock (_lock)
            {
                Generation = ++_generation;
                _stop = Stop;
                _isLinked = true;
            }
            Thread	Worker = new Thread(() => run(Address, port, Generation, Stop, FirstTry)) { Name = "SOLNOTECTcp " + host, IsBackground = true };
            Worker.Start();

            if (!wait)
                return true;
            // Waits at most cConnectMs + 1000 = 6000 ms, one second past the connect limit, and
            // returns whatever isConnected holds then.
            FirstTry.WaitOne(cConnectMs + 1000);
            return isConnected;
        }

        public void UnLink()
        {
            onConsole?.Invoke("UnLink");
            lock (_lock)
            {
                // Raising the generation makes the running worker stale. Setting its stop event
                // cuts its retry wait short, and closing the client makes a blocked Read fail.
                _generation++;
                _isLinked = false;
                _isConnected = false;
                _stop?.Set();
                _client?.Close();
                _client = null;
            }
        }

        private bool isCurrent(int generation)
        {
            lock (_lock)
                return generation == _generation;
        }

        private void run(IPAddress address, int port, int generation, ManualResetEvent stop, ManualResetEvent firstTry)
        {
            onConsole?.Invoke("run");
            bool	Connected = false;
            bool	Failing = false;
            while (isCurrent(generation))
            {
                bool	Up = false;
                TcpClient	Client = new TcpClient(address.AddressFamily);
                try
                {
                    // A connect that takes longer than cConnectMs throws TimeoutException into the
                    // catch and counts as a failed attempt.
                    Client.ConnectAsync(address, port).WaitAsync(TimeSpan.FromMilliseconds(cConnectMs)).GetAwaiter().GetResult();
                    lock (_lock)
                    {
                        // A Link or UnLink during the connect makes this attempt stale. The break
                        // leaves the loop, and the finally still closes the new client.
                        if (generation != _generation)
                            break;
                        _client = Client;
                        _isConnected = true;
                    }
                    firstTry.Set();
                    onConnected?.Invoke();
                    // onConnected is raised on every connection, and onReconnected as well from
                    // the second on. Connect, drop, connect gives onConnected, onDisconnected,
                    // onConnected, onReconnected.
                    if (Connected)
                        onReconnected?.Invoke();
                    Connected = true;
                    Up = true;
                    Failing = false;
                    // Blocks until the peer closes, which returns normally, or a read fails, which
                    // goes to the catch.
                    receive(Client, generation);
                }
                catch (Exception exception)
                {
                    // Reported once a failure, not again for every retry of it.
                    if (isCurrent(generation) && !Failing)
                        onException?.Invoke("SOLNOTECTcp " + address + ":" + port, exception);
                    // A successful connect clears Failing, so the first failure after it,
                    // including a read error, is reported again.
                    Failing = true;
                }
                finally
                {
                    Client.Close();
                }

                // Setting it again after the first attempt changes nothing, as the event stays
                // set.
                firstTry.Set();
                lock (_lock)
                {
                    if (generation != _generation)
                        break;
                    _isConnected = false;
                    _client = null;
                }
                // Only an attempt that had connected raises onDisconnected; failed connects do
                // not.
                if (Up)
                    onDisconnected?.Invoke();
                // stop.WaitOne returns true once UnLink sets the event, which ends the loop
                // without waiting the full second.
                if (!autoReconnect || stop.WaitOne(cRetryMs))
                    break;
            }
            firstTry.Set();
        }

        private void receive(TcpClient client, int generation)
        {
            onConsole?.Invoke("receive");
            NetworkStream	Stream = client.GetStream();
            byte[]		Buffer = new byte[4096];
            int			Count;
            // Read returns 0 when the peer closes. The generation is checked after each read, so a
            // block read after UnLink is dropped.
            while ((Count = Stream.Read(Buffer, 0, Buffer.Length)) > 0 && isCurrent(generation))
            {
                // Copied because Buffer is reused by the next read while a handler may keep Data.
                byte[]	Data = new byte[Count];
                Array.Copy(Buffer, Data, Count);
                if (traceRx)
                    onConsole?.Invoke("Rx: " + Encoding.ASCII.GetString(Data));
                // Runs on the worker thread. Blocks come as TCP delivers them, so one may hold
                // part of a message or several.
                onRx?.Invoke(Data);
            }
        }

        public bool TxSend(byte[] data)
        {
            onConsole?.Invoke(string.Format("TxSend(count: {0})", data == null ? 0 : data.Length));
            TcpClient	Client;
            lock (_lock)
                Client = _client;
            if (Client == null || data == null)
                return false;
            try
            {
                lock (_sendLock)
                    Client.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECTcp send", exception);
                // Closing the client makes the worker's Read fail, so the worker drops the
                // connection and, with autoReconnect, connects again.
                Client.Close();
            }
            return false;
        }

        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            UnLink();
        }
    }
}
