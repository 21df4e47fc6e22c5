/*
 * Connects to a Helvar router over TCP, discovers its output devices and groups, and keeps one
 * HelvarLight per device address in step with the bus. Work is split across three queues. Bytes
 * from the client are framed in onRx and queued as messages for receiveMessage. Plain commands go
 * through the command queue. Discovery and level reads run as actions, where query sends a request
 * and blocks up to 5000 ms until receiveReply fills the shared reply fields and signals an event.
 * A new connection clears all buffers and queues and starts a full refresh, while a disconnect
 * marks every light unavailable. Level traffic seen on the bus either updates lights directly or
 * schedules reads, repeated after the fade delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Device.Helvar
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    public class SOLNOTECHelvar : SOLNOTECBaseActions
    {

        // constant definitions ----------------------------------------------
        public const int defaultPort = 50000;

        // object variables --------------------------------------------------
        private readonly object mLightsLock = new object();
        /// <summary>
        /// Guards mTesting together with the client's console wiring, so the trace setting and
        /// onConsole change as a pair.
        /// </summary>
        private readonly object mSettingLock = new object();
        private readonly SOLNOTECTcp mClient = new SOLNOTECTcp() { autoReconnect = true };
        private readonly PCQueue<HelvarMessage> mReceiveQueue = new PCQueue<HelvarMessage>(@"Helvar Receive", ThreadPriority.Normal, 100);
        private readonly PCQueue<string> mCommandQueue = new PCQueue<string>(@"Helvar Command", ThreadPriority.Normal, 1000);
        private readonly PCQueue<Action> mActionQueue = new PCQueue<Action>(@"Helvar Action", ThreadPriority.Normal, 2000);
        private readonly object mSendLock = new object();
        private readonly Dictionary<string, HelvarLight> mLights = new Dictionary<string, HelvarLight>();
        /// <summary>
        /// Group number to member addresses from the router. It is replaced wholesale only at the
        /// end of a completed refresh.
        /// </summary>
        private readonly Dictionary<int, List<string>> mGroups = new Dictionary<int, List<string>>();
        /// <summary>
        /// Addresses whose level read is queued but not yet started, so repeated readLevel calls
        /// for one address queue a single read.
        /// </summary>
        private readonly HashSet<string> mPendingLevelReads = new HashSet<string>();
        /// <summary>
        /// At most one delayed re-read timer per key. A newer setAfter for the same key disposes
        /// the older timer.
        /// </summary>
        private readonly Dictionary<string, SOLNOTECTimer> mDelayedReadTimers = new Dictionary<string, SOLNOTECTimer>();
        /// <summary>
        /// Bytes can split lines or multibyte characters across packets. The decoder carries
        /// partial characters and this buffer carries partial lines between onRx calls; both are
        /// guarded by locking the buffer.
        /// </summary>
        private readonly StringBuilder mReceiveBuffer = new StringBuilder();
        private readonly Decoder mReceiveDecoder = Encoding.UTF8.GetDecoder();
        private readonly object mQueryLock = new object();
        private readonly ManualResetEvent mQueryEvent = new ManualResetEvent(false);
        private readonly List<string> mReplyValues = new List<string>();
        /// <summary>
        /// Non-null only while a query is waiting. receiveReply drops every reply when it is null.
        /// </summary>
        private string mQueryCommand;
        private HelvarMessage mQueryMessage;
        private bool mQueryError;
        /// <summary>
        /// Set once a first matching reply has arrived. Continuation pieces are accepted only after
        /// that.
        /// </summary>
        private bool mQueryMore;

        private string mHost = string.Empty;
        private int mPort = defaultPort;
        private volatile bool mConnected;
        private volatile bool mDisposing;
        /// <summary>
        /// True when the previous framed line ended with the partial marker. The next line is then
        /// treated as a continuation and skips the search for a leading message marker.
        /// </summary>
        private bool mReceiveExtended;
        private bool mTesting;
        /// <summary>
        /// mRefreshId grows on every connect, so a refresh started under an older id sees it is
        /// stale and stops. mRefreshRunning is 1 while a refresh is queued or running.
        /// </summary>
        private int mRefreshId;
        private int mRefreshRunning;

        // constructor & destructor ------------------------------------------
        public SOLNOTECHelvar()
            : base()
        {
            this.mClient.onException = this.onClientException;
            // An invalid address raises onInvalidIP.
            this.mClient.onInvalidAddress = this.onClientInvalidAddress;
            this.mClient.onConnected = this.onConnected;
            this.mClient.onReconnected = this.onReconnected;
            this.mClient.onDisconnected = this.onClientDisconnected;
            this.mClient.onRx = this.onRx;
            this.mClient.traceRx = false;
            this.mReceiveQueue.onDequeued = this.receiveMessage;
            // Queued commands go to sendCommand, which frames and sends them.
            this.mCommandQueue.onDequeued = this.sendCommand;
            // The action queue just runs each queued closure, which is how refreshLights and
            // refreshLevel execute.
            this.mActionQueue.onDequeued = delegate(Action action) { action(); };
        }

        // properties --------------------------------------------------------
        public int Port
        {
            get { return this.mPort; }
        }

        public bool isConnected
        {
            get { return this.mConnected; }
        }

        public List<HelvarLight> Lights
        {
            get
            {
                // Returns a sorted snapshot taken under the lock, so callers can iterate while the
                // dictionary changes. IDs compare segment by segment as numbers. The "Address"
                // prefix parses as 0 on both sides, so "Address.1.2.1.10" sorts after
                // "Address.1.2.1.9".
                lock (this.mLightsLock)
                    return this.mLights.Values.OrderBy(x => x.ID, new DottedComparer()).ToList();
            }
        }

        public Dictionary<int, List<string>> Groups
        {
            get
            {
                // The dictionary is new, but the member lists are the same instances held in
                // mGroups.
                lock (this.mLightsLock)
                    return this.mGroups.ToDictionary(x => x.Key, x => x.Value);
            }
        }

        // object action -----------------------------------------------------
        public override void Dispose()
        {
            this.onConsole?.Invoke(@"Dispose");
            // Flags are set and the query event signalled before the queues are disposed. A query
            // blocked in WaitOne therefore returns at once instead of waiting out its timeout.
            this.mDisposing = true;
            this.mConnected = false;
            this.mClient.UnLink();
            this.mClient.Dispose();
            this.mQueryEvent.Set();
            // Locks the same dictionary that setAfter and the timer callbacks use, so no timer is
            // added while the set is being disposed.
            lock (this.mDelayedReadTimers)
            {
                foreach (SOLNOTECTimer timer in this.mDelayedReadTimers.Values)
                    timer.Dispose();
                this.mDelayedReadTimers.Clear();
            }
            this.mReceiveQueue.Dispose();
            this.mCommandQueue.Dispose();
            this.mActionQueue.Dispose();
            base.Dispose();
        }

        public void setTesting(bool testing)
        {
            this.onConsole?.Invoke(string.Format(@"setTesting(testing: {0})", testing));
            lock (this.mSettingLock)
            {
                this.mTesting = testing;
                this.updateTrace();
            }
        }

        public void setConsole(Action<string> console)
        {
            console?.Invoke("setConsole");
            lock (this.mSettingLock)
            {
                this.onConsole = console;
                this.updateTrace();
            }

            // Lights created earlier keep their own onConsole reference, so each one is updated
            // here as well.
            foreach (HelvarLight light in this.Lights)
                light.onConsole = console;
        }

        private void updateTrace()
        {
            this.onConsole?.Invoke(string.Format(@"updateTrace(mTesting: {0})", mTesting));
            lock (this.mSettingLock)
                this.mClient.onConsole = this.mTesting ? this.onConsole : null;
        }

        public bool Link(string host, int port, bool testing = false)
        {
            this.onConsole?.Invoke(string.Format(@"Link(host: {0}, port: {1})", host, port));

            lock (this.mSettingLock)
            {
                this.mTesting = testing;
                this.updateTrace();
            }

            try
            {
                string newHost = (host ?? string.Empty).Trim();
                // An out-of-range port falls back to defaultPort, e.g. 0 or 70000 become 50000.
                int newPort = port <= 0 || port > 65535 ? defaultPort : port;

                if (newHost.Length == 0)
                {
                    this.onInvalidIP?.Invoke();
                    return false;
                }

                // When the target is unchanged and the client is still linked, nothing is relinked
                // and the current connection state is returned.
                if (newHost == this.mHost && newPort == this.mPort && this.mClient.isLinked)
                    return this.mClient.isConnected;

                this.mHost = newHost;
                this.mPort = newPort;
                this.Address = newHost;
                // Unlinking and then calling onDisconnected marks all known lights unavailable and
                // wakes any waiting query before linking to the new target.
                this.mClient.UnLink();
                this.onDisconnected();

                bool rc = this.mClient.Link(this.mHost, this.mPort, true);
                this.onConsole?.Invoke(string.Format(@"Link result: {0}", rc));
                return rc;
            }
            catch (Exception ex)
            {
                this.onException?.Invoke(@"Helvar Link", ex);
            }

            return false;
        }

        private void onConnected()
        {
            this.onConsole?.Invoke(@"onConnected");

            // Stale partial text from the previous session is dropped, so it cannot be glued onto
            // the first bytes of the new one.
            lock (this.mReceiveBuffer)
            {
                this.mReceiveBuffer.Clear();
                this.mReceiveDecoder.Reset();
                this.mReceiveExtended = false;
            }

            // Work queued in the old session is discarded. The pending-read set is cleared next so
            // those addresses can be queued again.
            this.mReceiveQueue.Clear();
            this.mCommandQueue.Clear();
            this.mActionQueue.Clear();

            lock (this.mPendingLevelReads)
                this.mPendingLevelReads.Clear();

            // The new id invalidates any refresh still running from before. The flag is forced to
            // 1 so refresh() will not queue a second one while this one waits.
            int refreshId = Interlocked.Increment(ref this.mRefreshId);
            this.mConnected = true;
            Interlocked.Exchange(ref this.mRefreshRunning, 1);
            this.mActionQueue.Enqueue(() => this.refreshLights(refreshId));
        }

        public void refresh()
        {
            this.onConsole?.Invoke(string.Format(@"refresh(mConnected: {0})", mConnected));
            if (!this.mConnected)
                return;

            // Exchange both tests and claims the flag. If a refresh is already queued or running,
            // this call does nothing.
            if (Interlocked.Exchange(ref this.mRefreshRunning, 1) == 1)
                return;

            int refreshId = Volatile.Read(ref this.mRefreshId);
            // If the queue refuses the action, the flag is released so a later call can try again.
            if (!this.mActionQueue.TryEnqueue(() => this.refreshLights(refreshId)))
                Interlocked.Exchange(ref this.mRefreshRunning, 0);
        }

        private void refreshLights(int refreshId)
        {
            this.onConsole?.Invoke(string.Format(@"refreshLights(refreshId: {0})", refreshId));
            try
            {
                // Checked before each subnet, device and group step, so a disconnect, dispose or
                // newer connection stops the walk early.
                Func<bool> mayRun = () => this.mConnected && !this.mDisposing && refreshId == Volatile.Read(ref this.mRefreshId);
                if (!mayRun())
                    return;

                List<KeyValuePair<int, int>> routers = new List<KeyValuePair<int, int>>();
                foreach (string item in HelvarMessage.items(this.query(HelvarMessage.query(HelvarMessage.cRouters, string.Empty))))
                {
                    int cluster, router;
                    if (HelvarMessage.router(item, out cluster, out router))
                        routers.Add(new KeyValuePair<int, int>(cluster, router));
                }

                // When the directory lists no routers, the host string itself is tried as a router
                // address.
                if (routers.Count == 0 && HelvarMessage.router(this.mHost, out int currentCluster, out int currentRouter))
                    routers.Add(new KeyValuePair<int, int>(currentCluster, currentRouter));

                if (routers.Count == 0)
                {
                    this.onError?.Invoke(@"No Helvar router was discovered in the directory and the current host is not a router address: " + this.mHost + @".");
                    return;
                }

                this.onBegin?.Invoke();
                int count = 0;
                foreach (KeyValuePair<int, int> router in routers)
                {
                    // Each router is scanned over subnets 1 to 4, with one device-list query per
                    // subnet addressed as "@cluster.router.subnet".
                    for (int subnet = 1; subnet <= 4; subnet++)
                    {
                        if (!mayRun())
                            return;

                        foreach (KeyValuePair<int, long> active in HelvarMessage.devices(this.query(HelvarMessage.query(HelvarMessage.cDevices, string.Format(@"@{0}.{1}.{2}", router.Key, router.Value, subnet)))))
                        {
                            if (!mayRun())
                                return;

                            if (HelvarMessage.isInput(active.Value))
                                continue;

                            string address = string.Format(@"{0}.{1}.{2}.{3}", router.Key, router.Value, subnet, active.Key);
                            string level = this.query(HelvarMessage.query(HelvarMessage.cLoadLevel, @"@" + address));
                            // A device whose level query returns nothing is skipped entirely, so
                            // it is neither added nor marked available.
                            if (level == null)
                                continue;

                            string name = this.query(HelvarMessage.query(HelvarMessage.cDescription, @"@" + address));
                            // addLight returns true in every case, so count includes new and
                            // already-known lights alike.
                            if (this.addLight(address, active.Value, name, level))
                                count++;
                        }
                    }
                }

                // Groups are collected locally and swapped in under the lock only after every
                // query has finished. A refresh cut short leaves the previous groups in place.
                Dictionary<int, List<string>> groups = new Dictionary<int, List<string>>();
                foreach (string item in HelvarMessage.items(this.query(HelvarMessage.query(HelvarMessage.cGroups, string.Empty))))
                {
                    if (!mayRun())
                        return;
                    if (int.TryParse(item, out int group))
                        groups[group] = HelvarMessage.items(this.query(HelvarMessage.query(HelvarMessage.cGroupDevices, string.Format(@"G:{0}", group))));
                }

                lock (this.mLightsLock)
                {
                    this.mGroups.Clear();
                    foreach (KeyValuePair<int, List<string>> group in groups)
                        this.mGroups[group.Key] = group.Value;
                }

                this.onConsole?.Invoke(string.Format(@"Helvar refreshed {0} routers, {1} lights and {2} groups", routers.Count, count, groups.Count));
                this.onEnd?.Invoke();
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception ex)
            {
                this.onException?.Invoke(@"refreshLights", ex);
            }
            finally
            {
                // Only the refresh for the current id clears the flag. A stale refresh finishing
                // late must not release the flag held for the one queued by the latest
                // onConnected.
                if (refreshId == Volatile.Read(ref this.mRefreshId))
                    Interlocked.Exchange(ref this.mRefreshRunning, 0);
            }
        }

        private bool addLight(string address, long type, string name, string state)
        {
            this.onConsole?.Invoke(string.Format(@"addLight(address: {0}, type: {1}, name: {2}, state: {3})", address, type, name, state));
            HelvarLight light;
            bool updated;
            bool added = false;
            // Only lookup and creation run under the lock; the light's own setters run outside it.
            lock (this.mLightsLock)
            {
                if (!this.mLights.TryGetValue(address, out light))
                {
                    light = new HelvarLight(this, address, type, name);
                    light.onConsole = this.onConsole;
                    light.onException = this.onException;
                    this.mLights[address] = light;
                    added = true;
                }
            }

            // All three setters run so the light is fully updated. Their results are combined, and
            // a new light raises onAdd instead of onUpdate.
            updated = light.setName(name);
            // A level that does not parse as a percent leaves the state unchanged.
            if (HelvarMessage.percent(state, out int level) && light.setState(level))
                updated = true;

            if (light.setAvailable(true))
                updated = true;

            if (added)
                this.onAdd?.Invoke(light);
            else if (updated)
                this.onUpdate?.Invoke(light);
            return true;
        }

        public void readLevel(string address)
        {
            this.onConsole?.Invoke(@"readLevel(address: " + address);
            if (!this.mConnected || string.IsNullOrEmpty(address))
                return;

            lock (this.mPendingLevelReads)
            {
                // Add returns false if the address is already pending, so a second call before the
                // first read runs is dropped.
                if (!this.mPendingLevelReads.Add(address))
                    return;
            }

            if (this.mActionQueue.TryEnqueue(() => this.refreshLevel(address)))
                return;

            // Rolls back the pending mark when the queue is full, so the address is not blocked
            // from future reads.
            lock (this.mPendingLevelReads)
                this.mPendingLevelReads.Remove(address);
            this.onConsole?.Invoke(@"Helvar action queue full; skipped manual light refresh: " + address);
        }

        private void refreshLevel(string address)
        {
            this.onConsole?.Invoke(@"refreshLevel(address: " + address);
            // The address is removed before querying, so a readLevel arriving during the query can
            // queue another read.
            lock (this.mPendingLevelReads)
                this.mPendingLevelReads.Remove(address);

            if (HelvarMessage.percent(this.query(HelvarMessage.query(HelvarMessage.cLoadLevel, @"@" + address)), out int level))
                this.updateLevel(address, level);
        }

        public void readGroup(int group)
        {
            this.onConsole?.Invoke(string.Format(@"readGroup(group: {0})", group));

            List<string> addresses;
            lock (this.mLightsLock)
                addresses = this.mGroups.TryGetValue(group, out addresses) ? addresses.ToList() : this.mLights.Keys.ToList();

            // Members that are not known lights are filtered out, each checked under the lock as
            // the list is enumerated.
            foreach (string address in addresses.Where(address =>
            {
                lock (this.mLightsLock)
                    return this.mLights.ContainsKey(address);
            }))
                this.readLevel(address);
        }

        private void setAfter(string address, Action respond, int delay)
        {
            this.onConsole?.Invoke(string.Format(@"setAfter(address {0} delay {1})", address, delay));

            // The response runs once immediately and again after the delay, so levels are read
            // when a change starts and after it should have finished.
            respond();
            if (delay <= 0 || this.mDisposing)
                return;

            SOLNOTECTimer timer = null;
            timer = new SOLNOTECTimer((string _) =>
            {
                respond();
                SOLNOTECTimer oldTimer;
                lock (this.mDelayedReadTimers)
                {
                    // The entry is removed only if it still points to this timer, so a newer timer
                    // for the same key is left alone.
                    if (this.mDelayedReadTimers.TryGetValue(address, out oldTimer) && ReferenceEquals(oldTimer, timer))
                        this.mDelayedReadTimers.Remove(address);
                }
            }, (Math.Min(delay, HelvarMessage.fadeMax) * 10) + 500, false, true);

            lock (this.mDelayedReadTimers)
            {
                SOLNOTECTimer oldTimer;
                // A repeat for the same key disposes the earlier timer, so a burst of changes
                // leaves one trailing read.
                if (this.mDelayedReadTimers.TryGetValue(address, out oldTimer))
                    oldTimer.Dispose();
                this.mDelayedReadTimers[address] = timer;
            }
        }

        private void onDisconnected()
        {
            this.onConsole?.Invoke(@"onDisconnected");
            this.mConnected = false;
            // Wakes a query blocked in WaitOne so the action worker is not held for the full
            // timeout.
            this.mQueryEvent.Set();
            foreach (HelvarLight light in this.Lights)
                if (light.setAvailable(false))
                    this.onUpdate?.Invoke(light);
        }

        public void send(string command)
        {
            this.onConsole?.Invoke(@"send(" + command);
            if (string.IsNullOrEmpty(command))
                return;

            // Fire-and-forget: a full queue only logs and drops the command.
            if (!this.mCommandQueue.TryEnqueue(command))
                this.onConsole?.Invoke(@"Helvar command queue full; discarded: " + command);
        }

        private void sendCommand(string command)
        {
            this.onConsole?.Invoke(@"sendCommand(" + command);
            this.sendMessage(string.Format(@"{0}{1}{2}", HelvarMessage.cCommand, command, HelvarMessage.cEnd));
        }

        private bool sendMessage(string line)
        {
            this.onConsole?.Invoke(@"sendMessage(line: " + line);
            try
            {
                // The send lock serializes writes from the command queue and from query. The
                // connection check sits inside it so nothing is written once a disconnect or
                // dispose is flagged.
                lock (this.mSendLock)
                {
                    if (!this.mConnected || this.mDisposing)
                        return false;
                    bool rc = this.mClient.TxSend(Encoding.ASCII.GetBytes(line));
                    // The sleep happens while the lock is held, so consecutive messages are spaced
                    // at least 10 ms apart.
                    Thread.Sleep(10);
                    return rc;
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.onException?.Invoke(@"Helvar send", ex);
            }
            return false;
        }

        /// <summary>
        /// All callers run on the action queue, so only one query is outstanding. The shared
        /// reply fields depend on that.
        /// </summary>
        private string query(string command)
        {
            this.onConsole?.Invoke(@"query(" + command);

            string result = null;
            lock (this.mQueryLock)
            {
                // Reply state is reset under the lock before sending, so a reply that arrives
                // right after the send already finds this command. The command is also parsed so
                // replies can be matched by command, address and group.
                this.mQueryCommand = command;
                this.mQueryMessage = HelvarMessage.parse(HelvarMessage.cCommand + command, false, false);
                this.mQueryError = false;
                this.mQueryMore = false;
                this.mReplyValues.Clear();
                this.mQueryEvent.Reset();
            }

            // A failed send or a wait longer than 5000 ms yields null.
            if (this.sendMessage(string.Format(@"{0}{1}{2}", HelvarMessage.cCommand, command, HelvarMessage.cEnd)) &&
                this.mQueryEvent.WaitOne(5000))
            {
                lock (this.mQueryLock)
                {
                    // Reply pieces are joined with "#", e.g. pieces "a" and "b" give "a#b". An
                    // error reply or no pieces gives null.
                    if (!this.mQueryError && this.mQueryCommand != null && this.mReplyValues.Count > 0)
                        result = string.Join(@"#", this.mReplyValues);
                }
            }

            // Clearing the command makes receiveReply ignore late replies for this query.
            lock (this.mQueryLock)
                this.mQueryCommand = null;

            this.onConsole?.Invoke(@"query(" + command + @") result: " + result + @")");
            return result;
        }

        private void onRx(byte[] data)
        {
            this.onConsole?.Invoke(string.Format(@"onRx(count: {0})", data?.Length));
            if (data == null || data.Length == 0)
                return;

            lock (this.mReceiveBuffer)
            {
                char[] chars = new char[this.mReceiveDecoder.GetCharCount(data, 0, data.Length)];
                this.mReceiveDecoder.GetChars(data, 0, data.Length, chars, 0);
                this.mReceiveBuffer.Append(chars);

                // Keeps only the newest 65536 characters when the buffer grows past that.
                if (this.mReceiveBuffer.Length > 65536)
                    this.mReceiveBuffer.Remove(0, this.mReceiveBuffer.Length - 65536);

                while (true)
                {
                    string buffer = this.mReceiveBuffer.ToString();
                    // Each pass takes the text up to the first end or partial marker. The marker
                    // is consumed but not kept in the line.
                    int index = buffer.IndexOfAny(new[] { HelvarMessage.cEnd, HelvarMessage.cPartial });
                    if (index < 0)
                        break;

                    bool more = buffer[index] == HelvarMessage.cPartial;
                    bool extended = this.mReceiveExtended;
                    string line = buffer.Substring(0, index);
                    this.mReceiveBuffer.Remove(0, index + 1);

                    if (!extended)
                    {
                        // For a fresh line, text before the first message-type marker is
                        // discarded, and a line with no such marker is dropped.
                        int start = line.IndexOfAny(new[] { HelvarMessage.cCommand, HelvarMessage.cInternal, HelvarMessage.cReply, HelvarMessage.cError });
                        if (start < 0)
                            continue;
                        line = line.Substring(start);
                    }

                    // Whether this line ended with the partial marker decides whether the next one
                    // is parsed as a continuation.
                    this.mReceiveExtended = more;
                    HelvarMessage message = HelvarMessage.parse(line, more, extended);
                    if (message != null)
                        this.mReceiveQueue.Enqueue(message);
                }
            }
        }

        private void receiveMessage(HelvarMessage message)
        {
            this.onConsole?.Invoke(string.Format(@"receiveMessage(HelvarMessage: {0})", message));
            try
            {
                // Replies only feed the pending query. Anything that is neither a reply nor a
                // command is ignored.
                if (message.isReply)
                {
                    this.receiveReply(message);
                    return;
                }

                if (!message.isCommand)
                    return;

                // The F value, 0 when absent, is the delay handed to setAfter for recall,
                // proportion and modify messages.
                int delay = message.number("F", 0);
                switch (message.Command)
                {
                    // A group level with known members updates each member directly. An unknown
                    // group falls back to readGroup, which reads all lights when the group is
                    // missing.
                    case HelvarMessage.cLevelGroup:
                        List<string> addresses;
                        lock (this.mLightsLock)
                            if (!this.mGroups.TryGetValue(message.number("G", -1), out addresses))
                                addresses = null;

                        if (addresses == null) this.readGroup(message.number("G", -1));
                        else foreach (string address in addresses) this.updateLevel(address, message.number("L", 0));
                        break;
                    case HelvarMessage.cLevelDevice:
                        this.updateLevel(message.Address, message.number("L", 0));
                        break;
                    // These messages change levels without carrying them, so the affected lights
                    // are read now and again after the delay.
                    case HelvarMessage.cRecallGroup:
                    case HelvarMessage.cProportionGroup:
                    case HelvarMessage.cModifyGroup:
                        int group = message.number("G", 1);
                        // Group keys start with "?G:" and device keys with "?" plus the address,
                        // so group and device timers never replace each other.
                        this.setAfter(string.Format(@"?G:{0}", group), () => this.readGroup(group), delay);
                        break;
                    case HelvarMessage.cRecallDevice:
                    case HelvarMessage.cProportionDevice:
                    case HelvarMessage.cModifyDevice:
                        this.setAfter(@"?" + message.Address, () => this.readLevel(message.Address), delay);
                        break;
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.onException?.Invoke(@"Helvar receive", ex);
            }
        }

        private void receiveReply(HelvarMessage message)
        {
            this.onConsole?.Invoke(string.Format(@"receiveReply(HelvarMessage: {0})", message));
            lock (this.mQueryLock)
            {
                if (this.mQueryCommand == null || this.mQueryMessage == null)
                    return;

                // Continuation pieces count only after a matching first reply set mQueryMore. Any
                // other reply must match the pending query's command, address and G value, or it
                // is ignored.
                if (message.isMore)
                {
                    if (!this.mQueryMore)
                        return;
                }
                else if (message.Command != this.mQueryMessage.Command ||
                    message.Address != this.mQueryMessage.Address ||
                    message.number("G", 0) != this.mQueryMessage.number("G", 0))
                {
                    return;
                }

                this.mQueryMore = true;
                if (message.isError)
                    this.mQueryError = true;
                else if (!string.IsNullOrEmpty(message.Answer))
                    this.mReplyValues.Add(message.Answer);

                // The event fires on the final piece. A partial piece keeps query waiting for the
                // rest.
                if (!message.isPartial)
                    this.mQueryEvent.Set();
            }
        }

        internal void updateLevel(string address, int level)
        {
            this.onConsole?.Invoke(string.Format(@"updateLevel(address: {0}, level: {1})", address, level));
            HelvarLight light;
            lock (this.mLightsLock)
            {
                // Unknown addresses are ignored, and a null address is looked up as an empty
                // string.
                if (!this.mLights.TryGetValue(address ?? string.Empty, out light))
                    return;
            }

            // A level seen while connected also marks the light available. onUpdate fires once if
            // either the availability or the state changed.
            bool updated = this.mConnected && light.setAvailable(true);
            if (light.setState(level) || updated)
                this.onUpdate?.Invoke(light);
        }

        private void onClientException(string message, Exception ex)
        {
            this.onException?.Invoke(message, ex);
        }

        private void onClientInvalidAddress(Exception ex)
        {
            this.onConsole?.Invoke(@"onClientInvalidAddress(" + ex.Message);
            this.onInvalidIP?.Invoke();
        }

        private void onReconnected()
        {
            this.onConsole?.Invoke(@"onReconnected");
        }

        private void onClientDisconnected()
        {
            this.onConsole?.Invoke(@"onClientDisconnected");
            this.onDisconnected();
        }

        /// <summary>
        /// Compares dotted strings segment by segment as integers, with missing or non-numeric
        /// segments counting as 0. For example, "1.2.10" sorts after "1.2.9", and "1.2" equals
        /// "1.2.0".
        /// </summary>
        private sealed class DottedComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                string[] left = (x ?? string.Empty).Split('.');
                string[] right = (y ?? string.Empty).Split('.');
                for (int index = 0; index < Math.Max(left.Length, right.Length); index++)
                {
                    int leftValue, rightValue;
                    int.TryParse(index < left.Length ? left[index] : string.Empty, out leftValue);
                    int.TryParse(index < right.Length ? right[index] : string.Empty, out rightValue);
                    if (leftValue != rightValue)
                        return leftValue.CompareTo(rightValue);
                }
                return 0;
            }
        }
    }
}
