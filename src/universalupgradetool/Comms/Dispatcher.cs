/*
 * Funnels every request to one ClockConnection through a single background thread that owns the
 * link. Public request methods wrap their arguments in a Transaction, queue it, signal
 * transactionWaiting and block on the transaction's own event until the manager thread has run the
 * matching private handler and filled in the result. While online, the same thread polls the
 * active subscription groups on one-second and four-second schedules, forwards the values to
 * subscribers, watches for address changes and enforces a two-stage session timeout. Owners join
 * with Associate and leave with Disassociate; when none remain, an EXIT transaction stops the
 * thread and the connection is closed. A failure while online closes the connection and raises
 * ConnectionLost once, until a later login sets online again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using SolrenorDebug;
using Snmp;
using Snmp.AdvancedConfig;

namespace Comms
{
    /// <summary>
    /// Shared by any number of owner objects, which Associate registers and Disassociate removes.
    /// The manager thread starts in the constructor, and it is the only thread that runs the queued
    /// transactions and the polls.
    /// </summary>
    class Dispatcher : IDisposable
    {
        /// <summary>
        /// These are public delegate fields, not events, so holders can assign or invoke them
        /// directly. NotifyError raises ConnectionLost on a task after a 10 ms sleep, and
        /// Disassociate strips the departing owner's handlers from it.
        /// </summary>
        public EventHandler<ConnectionLostEventArgs> ConnectionLost;
        public EventHandler<ConnectionMadeEventArgs> ConnectionMade;
        /// <summary>
        /// Raised synchronously on the manager thread after a SET transaction that ended with a
        /// different remote address.
        /// </summary>
        public EventHandler<ConnectionMadeEventArgs> ConnectionChanged;
        /// <summary>
        /// Raised from QueryClock when a polled ipv4.current.address for a subdevice index differs
        /// from the value last seen for that index.
        /// </summary>
        public EventHandler<AddressChangedEventArgs> AddressChanged;
        /// <summary>
        /// First stage of the session timeout. It is raised once, and the connection is closed 15
        /// seconds later unless RegisterActivity clears timedOut first.
        /// </summary>
        public EventHandler<EventArgs> ConnectionTimeout;
        /// <summary>
        /// Raised through BeginInvoke after a named owner's departure empties the user set. It is
        /// not raised for a teardown started by the finalizer or HijackConnection.
        /// </summary>
        public EventHandler<EventArgs> NoMoreUsers;

        /// <summary>
        /// Owners registered through Associate. Disassociate starts teardown when this set is empty
        /// after a removal.
        /// </summary>
        HashSet<object> users = new HashSet<object>();
        /// <summary>
        /// Keyed by owner, rate and group name. Each value accumulates the keys to poll and a
        /// multicast handler for that combination.
        /// </summary>
        Dictionary<SubKey, Subscription> subscriptions = new Dictionary<SubKey, Subscription>();
        /// <summary>
        /// QueryClock skips any subscription whose key is absent here, so a subscription polls
        /// nothing until EnablePollGroup activates its group.
        /// </summary>
        HashSet<SubKey> activeSubscriptionGroups = new HashSet<SubKey>();   // the subscription group names that are active
        /// <summary>
        /// Carries work from caller threads to the manager thread in FIFO order. A
        /// default-constructed Transaction (type EXIT) serves as the stop sentinel.
        /// </summary>
        ConcurrentQueue<Transaction> pendingTransactions = new ConcurrentQueue<Transaction>();
        /// <summary>
        /// Ordered by recency: RegisterActivity moves the setter to the end, so LastUser returns
        /// the most recently active owner still associated.
        /// </summary>
        List<object> history = new List<object>();
        /// <summary>
        /// Auto-reset, so each Set wakes the manager thread's timed wait at most once. Every
        /// enqueue is followed by a Set.
        /// </summary>
        AutoResetEvent transactionWaiting = new AutoResetEvent(false);
        /// <summary>
        /// Result of the most recent connection call made by any handler. The handlers' return
        /// switches read it, and QueryClock records PASSWORD_CHANGE in it.
        /// </summary>
        Result transactionResult;
        /// <summary>
        /// Replaced with a fresh source when the thread starts and before each dequeued
        /// transaction. Cancel, CommsNotify and Disassociate cancel whichever source is current,
        /// which aborts only work already in progress.
        /// </summary>
        CancellationTokenSource cancelTransactions = new CancellationTokenSource();
        /// <summary>
        /// Maps each subdevice index to the ipv4.current.address value last seen for it. This lets
        /// QueryClock tell a change apart from the first report.
        /// </summary>
        Dictionary<int, string> reportedAddresses = new Dictionary<int, string>();
        private ClockConnection conn; // copies need to be accessible to disassociate function in its own thread, not only to Enqueue transactions 
        /// <summary>
        /// Cleared before each SET transaction and set by Set when the remote address differs
        /// afterwards. The manager loop then reports it through ConnectionChanged.
        /// </summary>
        ClockConnectionInfo addressChanged = null;
        Thread managerThread = null;
        /// <summary>
        /// Serializes the teardown tasks that Disassociate may start concurrently. A later task
        /// then finds managerThread already null.
        /// </summary>
        Object shutdownLock = new Object();
        /// <summary>
        /// Session timeout in milliseconds. Zero disables the timeout checks in the manager loop.
        /// </summary>
        uint sessionTimeout = 0;
        /// <summary>
        /// Tick-count deadline for the session timeout, kept in wrapping uint arithmetic.
        /// </summary>
        uint ticksAtSessionTimeout = 0;
        /// <summary>
        /// Zero means not paused. TimeAdvance never returns zero, so a live deadline can always be
        /// told apart from the unpaused state.
        /// </summary>
        uint pauseUntil = 0;
        ObjectMetadata metadata;
        string username = null;
        /// <summary>
        /// Skips the timeout check in the manager loop without moving the deadline. Turning it off
        /// again restarts the deadline through RegisterActivity.
        /// </summary>
        bool disableTimeout;
        /// <summary>
        /// Set when a successful SET requested a restart. It is passed in ConnectionLostEventArgs
        /// and cleared after the handlers run.
        /// </summary>
        bool offlineRequested = false;
        /// <summary>
        /// True only after a successful Login and cleared by NotifyError. It gates polling, the
        /// timeout checks and failure handling in the manager loop.
        /// </summary>
        bool online = false;
        bool timedOut = false;  // if no ifc activity for a period of time
        /// <summary>
        /// Set by CommsNotify and acted on at the top of the next manager loop pass.
        /// </summary>
        bool kickedOff = false; // if someone else logged in with this ifc
        bool disposed = false;
        bool hijacked = false;  // the connection was handed over by HijackConnection, so it is not ours to close

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the manager thread before disposing cancelTransactions and transactionWaiting,
        /// because that thread is still using both of them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // stop the manager thread first, it waits on these handles
                    Thread thread = managerThread;
                    if (thread != null && thread.IsAlive)
                    {
                        Cancel();
                        // The parameterless constructor makes an EXIT transaction. It is dequeued
                        // only after any transactions queued ahead of it, and then the thread
                        // returns.
                        pendingTransactions.Enqueue(new Transaction());
                        transactionWaiting.Set();
                        // Join has no time limit here, so Dispose blocks until the manager thread
                        // finishes its current connection call.
                        thread.Join();
                    }
                    cancelTransactions.Dispose();
                    transactionWaiting.Dispose();
                    
                    // A hijacked connection now belongs to the caller of HijackConnection, so it
                    // is left open.
                    if (conn != null && conn is IDisposable && !hijacked)
                    {
                        (conn as IDisposable).Dispose();
                    }
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Five minutes in milliseconds. A waiting caller gets TIMEOUT after this, although the
        /// manager thread may still run the queued transaction afterwards. GetFile waits five times
        /// as long, 25 minutes.
        /// </summary>
        int opTimeout = 300000;
        /// <summary>
        /// Establish a Dispatcher that owns a ClockConnection.
        /// </summary>
        public Dispatcher(ClockConnection conn, ObjectMetadata metadata, string username)
        {
            sessionTimeout = 0;

            this.conn = conn;
            this.metadata = new ObjectMetadata(metadata);
            this.username = username;

            // managerThread is always null at this point, so every instance starts its thread
            // here. The thread idles until a transaction arrives or a login sets online.
            if (managerThread == null || !managerThread.IsAlive)
            {
                managerThread = new Thread(new ThreadStart(ManagerThread));
                managerThread.Start();
            }
        }

        /// <summary>
        /// Disassociate(null) takes the teardown path directly, whatever owners are still
        /// registered.
        /// </summary>
        ~Dispatcher()
        {
            // finalizer is merely a fail-safe in case the other dispatcher instances don't let go of it
            Disassociate(null);
        }

        public bool Online
        {
            get { return online; }
        }

        public ClockConnectionInfo ConnectionInfo { get { return conn.connectionInfo; } }
        public string Username { get { return username; } }

        /// <summary>
        /// Extract the Connection instance embedded in the Dispatcher instance. Destroy the Dispatcher.
        /// </summary>
        public ClockConnection HijackConnection()
        {
            // hijacked is set first so that the teardown task started by Disassociate(null), and
            // any later Dispose, leaves the returned connection open.
            hijacked = true;
            Disassociate(null);
            return conn;
        }

        /// <summary>
        /// Add an owner to the circle of dispatcher users
        /// </summary>
        /// <param name="owner">Owner is a unique object (ie this) that refers to a dispatcher user.</param>
        public void Associate(object owner)
        {
            // Registering the same owner twice has no effect, because users is a set.
            if (!users.Contains(owner))
                { users.Add(owner); }
        }

        /// <summary>
        /// Access to the metadata store.
        /// </summary>
        public ObjectMetadata Metadata { get { return metadata; } }

        /// <summary>
        /// If some object wants to be free of this dispatcher, it calls this function.
        /// The built-in destructor automatically calls Disassociate, so it is not neccessary to call this function explicitly.
        /// </summary>
        /// <param name="owner">keep track of who wants to let go of this dispatcher</param>
        public void Disassociate(object owner)
        {
            // Works in two steps. A known owner is first removed along with its subscriptions,
            // history entry and handlers, and then the remaining user count decides whether to
            // tear everything down.
            bool found = false;

            lock (users)
            {
                found = users.Contains(owner);
            }

            // A null owner, or one never associated, skips the removal step.
            if (owner != null && found)
            {
                lock (users)
                {
                    users.Remove(owner);
                }

                RemoveSubscriptions(owner);

                int index = history.IndexOf(owner);
                if (index != -1)
                    { history.RemoveAt(index); }

                // Drops every delegate whose Target is the owner; only ConnectionLost,
                // ConnectionMade and ConnectionTimeout are scanned. ToList snapshots the matches
                // before the field is reassigned.
                if (ConnectionLost != null)
                    { foreach (var x in ConnectionLost.GetInvocationList().Where(x => x.Target == owner).ToList()) { ConnectionLost = (EventHandler<ConnectionLostEventArgs>)Delegate.RemoveAll(ConnectionLost, x); } }
                if (ConnectionMade != null)
                    { foreach (var x in ConnectionMade.GetInvocationList().Where(x => x.Target == owner).ToList()) { ConnectionMade = (EventHandler<ConnectionMadeEventArgs>)Delegate.RemoveAll(ConnectionMade, x); } }
                if (ConnectionTimeout != null)
                    { foreach (var x in ConnectionTimeout.GetInvocationList().Where(x => x.Target == owner).ToList()) { ConnectionTimeout = (EventHandler<EventArgs>)Delegate.RemoveAll(ConnectionTimeout, x); } }
            }

            // The count is recomputed after the removal, so the last owner leaving finds the set
            // empty.
            lock(users)
            {
               found = (users.Count > 0);
            }

            // Teardown runs for a null owner (finalizer or hijack), or when no users remain. This
            // includes a call for an unknown owner while the set is already empty.
            if (owner == null || !found)
            {
                // no more users, disconnect, kill-off dispatcher thread & storage
                Task.Factory.StartNew(() =>
                {
                    // Runs on a pool task so the caller, possibly the finalizer thread, does not
                    // wait for the thread join or the connection close.
                    lock(shutdownLock)
                    {
                        lock (cancelTransactions)
                        {
                            if (!cancelTransactions.IsCancellationRequested)
                            {
                                cancelTransactions.Cancel();
                            }
                        }

                        // A thread that has already ended is forgotten, so no EXIT sentinel is
                        // queued for it.
                        if (managerThread != null && !managerThread.IsAlive)
                        {
                            managerThread = null;
                        }

                        if (managerThread != null)
                        {
                            // Queues the EXIT sentinel and wakes the thread. If it does not end
                            // within 5 seconds, managerThread keeps its reference.
                            pendingTransactions.Enqueue(new Transaction());
                            transactionWaiting.Set();
                            if (managerThread.Join(5000))
                            {
                                managerThread = null;
                            }
                        }

                        // The close is awaited for at most 5 seconds, and a hijacked connection is
                        // not closed at all.
                        if (conn != null && !hijacked)
                        {
                            conn.Close().Wait(5000);
                        }

                        // Only a real owner departure notifies NoMoreUsers. Teardown from the
                        // finalizer or HijackConnection passes a null owner.
                        if (owner != null && NoMoreUsers != null)
                        {
                            NoMoreUsers.BeginInvoke(this, new EventArgs(), null, null);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Composite dictionary and set key made of owner, rate and group name, so the same group
        /// name held by two owners, or at two rates, stays separate.
        /// </summary>
        private class SubKey : IEquatable<SubKey>
        {
            public object owner;
            public Subscription.Rate rate;
            public string key;

            public SubKey(object owner, Subscription.Rate rate, string key)
            {
                this.owner = owner;
                this.rate = rate;
                this.key = key;
            }

            public bool Equals(SubKey b2)
            {
                // The owner is compared with Equals, so owners that override equality count as one
                // owner.
                if (!owner.Equals(b2.owner)) { return false; }
                if (!rate.Equals(b2.rate)) { return false; }
                if (!key.Equals(b2.key)) { return false; }
                return true;
            }

            public override bool Equals(object obj)
            {
                return (obj is SubKey) && Equals(obj as SubKey);
            }

            public static bool operator ==(SubKey a, SubKey b)
            {
                return a.Equals(b);
            }
            public static bool operator !=(SubKey a, SubKey b)
            {
                return !a.Equals(b);
            }
            public override int GetHashCode()
            {
                // Builds the hash from a string of the owner's hash, the rate name and the group.
                // For example, owner hash 42, rate FAST and group "status" hash the string
                // "42FASTstatus". Keys that are equal always produce the same string.
                return string.Format("{0}{1}{2}", owner.GetHashCode(), rate, key).GetHashCode();
            }
        }

        /// <summary>
        /// Merges into any existing subscription with the same owner, rate and group. The
        /// subscription polls nothing until EnablePollGroup activates the group.
        /// </summary>
        public void AddSubscription(object owner, string group, Subscription.Rate rate, EventHandler<NotificationEventArgs> handler, params string[] keys)
        {
            lock (subscriptions)
            {
                // The group name is stored in SubKey.key, not in the polled keys.
                SubKey subKey = new SubKey(owner, rate, group);
                if (subscriptions.ContainsKey(subKey))
                {
                    // Keys already present are skipped, so repeated calls do not poll a key twice.
                    foreach (var k in keys)
                    {
                        if (!subscriptions[subKey].keys.Contains(k))
                        {
                            subscriptions[subKey].keys.Add(k);
                        }
                    }

                    // A handler equal to one already in the invocation list, meaning the same
                    // target and method, is not added again.
                    if (handler != null && (subscriptions[subKey].handler == null || !subscriptions[subKey].handler.GetInvocationList().Contains(handler)))
                    {
                        subscriptions[subKey].handler += handler;
                    }
                } else
                {
                    // When handler is null, sub.handler stays null, and QueryClock then polls the
                    // keys without notifying anyone.
                    var sub = new Subscription();
                    sub.keys = new List<string>(keys);
                    sub.rate = rate;
                    sub.handler += handler;
                    subscriptions.Add(subKey, sub);
                }
            }
        }

        public void RemoveSubscriptions(object owner)
        {
            lock (activeSubscriptionGroups) { activeSubscriptionGroups.RemoveWhere(x => x.owner.Equals(owner)); }
            // ToList takes a snapshot first because removing entries while enumerating the live
            // Keys collection would invalidate the enumerator.
            lock (subscriptions) { foreach (var k in subscriptions.Keys.Where(x => x.owner.Equals(owner)).ToList()) { subscriptions.Remove(k); } }
        }

        /// <summary>
        /// Activates the group at all three rates, whether or not subscriptions exist for them, so
        /// a later AddSubscription at any rate is polled at once.
        /// </summary>
        public void EnablePollGroup(object owner, string group)
        {
            var keys = new List<SubKey>();
            keys.Add(new SubKey(owner, Subscription.Rate.SLOW, group));
            keys.Add(new SubKey(owner, Subscription.Rate.FAST, group));
            keys.Add(new SubKey(owner, Subscription.Rate.STATIC, group));

            lock (activeSubscriptionGroups)
            {
                foreach (var k in keys)
                {
                    if (!activeSubscriptionGroups.Contains(k))
                    {
                        activeSubscriptionGroups.Add(k);
                    }
                }
            }
        }

        public void DisablePollGroup(object owner, string group)
        {
            var keys = new List<SubKey>();
            keys.Add(new SubKey(owner, Subscription.Rate.SLOW, group));
            keys.Add(new SubKey(owner, Subscription.Rate.FAST, group));
            keys.Add(new SubKey(owner, Subscription.Rate.STATIC, group));

            lock (activeSubscriptionGroups)
            {
                foreach (var k in keys)
                {
                    if (activeSubscriptionGroups.Contains(k))
                    {
                        activeSubscriptionGroups.Remove(k);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the owner most recently passed to RegisterActivity that is still associated, or
        /// null if there is none.
        /// </summary>
        public object LastUser()
        {
            if (history.Count > 0)
                { return history.Last(); }
            else
                { return null; }
        }

        /// <summary>
        /// Log proof-of-life, reset timeout, remember who has been here
        /// </summary>
        public void RegisterActivity(object setter)
        {
            // Any activity cancels a pending timeout warning, so the first stage must expire again
            // before a disconnect.
            timedOut = false;
            if (sessionTimeout != 0)
            {
                // The new deadline is now plus the timeout. For example, TickCount 1000 with a
                // 600000 ms timeout gives 601000; a deadline past the end of the uint range wraps.
                ticksAtSessionTimeout = TimeAdvance((uint)Environment.TickCount, sessionTimeout);
            }
            else
            {
                ticksAtSessionTimeout = 0;
            }
            if (setter != null)
            {
                // Moves the setter to the end of history so that it has a single entry at the most
                // recent position.
                var index = history.IndexOf(setter);
                if (index != -1)
                    { history.RemoveAt(index); }
                history.Add(setter);
            }
        }

        /// <summary>
        /// The timeout is in milliseconds, and 0 disables it. The deadline restarts immediately.
        /// </summary>
        public void SetTimeout(object setter, uint timeout)
        {
            sessionTimeout = timeout;
            RegisterActivity(setter);
        }

        public bool DisableTimeout
        {
            get { return disableTimeout; }
            // Re-enabling restarts the deadline, so a deadline that passed while disabled does not
            // trigger a timeout at once.
            set { disableTimeout = value; if (!disableTimeout) RegisterActivity(null); }
        }

        public bool Paused
        {
            get { return pauseUntil != 0; }
            // Setting true delays polling for 60 seconds. Setting false does not zero the field
            // but leaves a 500 ms deadline, so Paused still reads true until the manager loop sees
            // it expire and clears it. For example, TickCount 10000 gives 70000 or 10500.
            set
            {
                pauseUntil = (uint)Environment.TickCount;
                if (value)
                    pauseUntil = TimeAdvance(pauseUntil, 60000);
                else
                    pauseUntil = TimeAdvance(pauseUntil, 500);
            }
        }

        /// <summary>
        /// Unit of work passed from a caller to the manager thread. The handler stores its outcome
        /// in result, outputArgs or fileData and then sets ev, which releases the waiting caller.
        /// </summary>
        public class Transaction : IDisposable
        {
            private bool disposed = false;

            public enum Type { GET, SET, GET_ALL, LOGIN, SESSION, PERMISSIONS, GET_FILE, EXIT }

            public Type type;
            /// <summary>
            /// A handler that never assigns result leaves this value in place, as GetFile does for
            /// non-TNC connections.
            /// </summary>
            public Result result = Result.UNIMPLEMENTED;

            public SnmpSet inputArgs;
            public SnmpSet outputArgs;
            public byte[] fileData;
            public ManualResetEvent ev;

            public uint timeout;
            public uint timer;
            public uint retries;

            /// <summary>
            /// Builds the EXIT sentinel used by Dispose and Disassociate to stop the manager loop.
            /// </summary>
            public Transaction()
            {
                type = Type.EXIT;
                timer = timeout = 3000;
                retries = 3;
                
                inputArgs = null;
                outputArgs = null;
                fileData = null;
                ev = new ManualResetEvent(false);
            }
            public Transaction(Type tpe, SnmpSet args)
            {
                timer = timeout = 3000;
                retries = 3;
                
                type = tpe;
                inputArgs = args;

                outputArgs = null;
                fileData = null;
                ev = new ManualResetEvent(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing && ev != null)
                    {
                        ev.Dispose();
                    }

                    disposed = true;
                }
            }
        }

        /// <summary>
        /// Always a SET transaction. Set recognises it by type and packs proxy data instead of
        /// sending a plain set.
        /// </summary>
        public class ProxyTransaction:Transaction
        {
            public ProxyData proxy;

            public ProxyTransaction(ProxyData proxy, SnmpSet args)
                : base(Transaction.Type.SET, args)
            {
                this.proxy = proxy;
            }
        }

        /// <summary>
        /// Follows the same pattern as the other public requests: enqueue, wake the thread, then
        /// block a pool task on the transaction event for up to opTimeout.
        /// </summary>
        public Task<Result> ProxySet(ProxyData proxy, SnmpSet values)
        {
            var task = Task<Result>.Factory.StartNew(() =>
            {
                Transaction tact = new ProxyTransaction(proxy, values);
                pendingTransactions.Enqueue(tact);
                transactionWaiting.Set();
                // On timeout, the caller gets TIMEOUT while the transaction stays queued and may
                // still run.
                if (tact.ev.WaitOne(opTimeout))
                    return tact.result;
                else
                    return Result.TIMEOUT;
            });

            return task;
        }

        public Task<Result> Set(SnmpSet values)
        {
            var task = Task<Result>.Factory.StartNew(() =>
            {
                Transaction tact = new Transaction(Transaction.Type.SET, values);
                pendingTransactions.Enqueue(tact);
                transactionWaiting.Set();
                if (tact.ev.WaitOne(opTimeout))
                    return tact.result;
                else
                    return Result.TIMEOUT;
            });

            return task;
        }

        public Task<Result> Login(bool relogin, string username, string authPass, string privPass)
        {
            var task = Task<Result>.Factory.StartNew(() =>
            {
                // The private Login handler reads these fixed keys back out, and it ignores any
                // other keys.
                SnmpSet args = new SnmpSet();
                args.Set("login.relogin", relogin);
                args.Set("user.own.name", username);
                args.Set("login.password.authentication", authPass);
                args.Set("login.password.privacy", privPass);

                Transaction tact = new Transaction(Transaction.Type.LOGIN, args);
                pendingTransactions.Enqueue(tact);
                transactionWaiting.Set();
                if (tact.ev.WaitOne(opTimeout))
                    return tact.result;
                else
                    return Result.TIMEOUT;
            });

            return task;
        }

        public Task<Result> Get(SnmpSet values)
        {
            var task = Task<Result>.Factory.StartNew(() =>
            {
                Transaction tact = new Transaction(Transaction.Type.GET, values);
                pendingTransactions.Enqueue(tact);
                transactionWaiting.Set();
                if (tact.ev.WaitOne(opTimeout))
                {
                    // Results are merged into the caller's set with the false flag. On a failed
                    // call, whatever outputArgs holds is still merged.
                    if (tact.outputArgs != null)
                        values.Set(tact.outputArgs, false);
                    return tact.result;
                }
                else
                    return Result.TIMEOUT;
            });

            return task;
        }

        public Task<Result> UpdatePermissions()
        {
            var task = Task<Result>.Factory.StartNew(() =>
            {
                Transaction tact = new Transaction(Transaction.Type.PERMISSIONS, null);
                pendingTransactions.Enqueue(tact);
                transactionWaiting.Set();
                if (tact.ev.WaitOne(opTimeout))
                    return tact.result;
                else
                    return Result.TIMEOUT;
            });

            return task;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread for up to opTimeout. It returns true only on
        /// SUCCESS, which the SESSION case in the manager loop always reports once it runs.
        /// </summary>
        public bool UpdateSessionObjects(SnmpSet values)
        {
            Transaction tact = new Transaction(Transaction.Type.SESSION, null);
            pendingTransactions.Enqueue(tact);
            transactionWaiting.Set();
            if (tact.ev.WaitOne(opTimeout) && tact.result == Result.SUCCESS)
                { values.Set(tact.outputArgs, true); return true; }
            else
                return false;
        }

        /// <summary>
        /// Calls the connection directly on the caller's thread, outside the transaction queue.
        /// </summary>
        public bool CheckPassword(bool priv, string password)
        {
            return conn.CheckPassword(priv, password);
        }

        public Task<Result> GetAll(SnmpSet values)
        {
            var task = Task<Result>.Factory.StartNew(() =>
            {
                // A GET_ALL transaction carries no input. The caller's set only receives whatever
                // the connection returns.
                Transaction tact = new Transaction(Transaction.Type.GET_ALL, null);
                pendingTransactions.Enqueue(tact);
                transactionWaiting.Set();
                if (tact.ev.WaitOne(opTimeout))
                {
                    if (tact.outputArgs != null)
                    {
                        values.Set(tact.outputArgs, false);
                    }

                    return tact.result;
                }
                else
                    return Result.TIMEOUT;
            });

            return task;
        }

        public Task<Tuple<Result, byte[]>> GetFile(string filename)
        {
            // The filename is passed through the input set. The handler falls back to "log" only
            // when the key is absent.
            SnmpSet parameters = new SnmpSet();
            parameters.Set("filename", filename);

            var task = Task<Tuple<Result, byte[]>>.Factory.StartNew(() =>
            {
                Transaction tact = new Transaction(Transaction.Type.GET_FILE, parameters);
                pendingTransactions.Enqueue(tact);
                transactionWaiting.Set();
                // File transfers get five times opTimeout. On timeout, the tuple carries TIMEOUT
                // and null data.
                if (tact.ev.WaitOne(opTimeout * 5))
                {
                    return new Tuple<Result, byte[]>(tact.result, tact.fileData);
                }
                else
                    return new Tuple<Result, byte[]>(Result.TIMEOUT, null);
            });

            return task;
        }

        public void Cancel()
        {
            lock (cancelTransactions)
            {
                // Cancels only the current source. The manager loop creates a new one before each
                // transaction, so requests queued after this call run normally.
                cancelTransactions.Cancel();
            }
        }

        /// <summary>
        /// Polls every active subscription at the given rate, or at all rates for ALL. It returns
        /// false only when the poll failed in a way that should drop the connection.
        /// </summary>
        private bool QueryClock(Subscription.Rate rate)
        {
            EventHandler<NotificationEventArgs> handler = null;
            SnmpSet args = new SnmpSet();
            bool keepGoing = true;

            // prepare a list of args for query, and an event handler
            lock (subscriptions)
            {
                // Subscriptions whose key is not in activeSubscriptionGroups are skipped, even
                // when their rate matches.
                foreach (var sub in subscriptions)
                {
                    lock (activeSubscriptionGroups)
                    {
                        keepGoing = activeSubscriptionGroups.Contains(sub.Key);
                    }

                    if (!keepGoing)
                        continue;

                    if ((rate == Subscription.Rate.ALL) || (sub.Value.rate == rate))
                    {
                        // Each distinct handler is combined once, so an owner subscribed to
                        // several groups with the same handler is called only once per poll.
                        if (handler == null || !handler.GetInvocationList().Contains(sub.Value.handler))
                        {
                            handler += sub.Value.handler;
                        }
                        foreach (var key in sub.Value.keys)
                        {
                            // Each key is inserted with a null placeholder, and the connection's
                            // Get fills in the value.
                            args.Set(key, null);
                        }
                    }
                }
            }

            //send the query, and call the event handler on the result
            if (handler != null || args.Keys.Count > 0)
            {
                // A poll with handlers but no keys skips the request and still calls the handlers
                // with an empty set.
                SnmpElement tempElement;
                
                if (args.Keys.Count > 0)
                {
                    // A closed connection makes the poll a no-op that still reports success, so
                    // the loop does not raise a failure for it.
                    if (!conn.IsOpen)
                    {
                        return true;    // attempt a reconnect now and then, but don't call it an error if it fails
                    }

                    // workaround for serial ifc lock in
                    if (conn is ClockConnectionTNC)
                        { args.Set("user.own.must_change_password", null); }

                    try
                    {
                        Result r;
                        // Blocks the manager thread until the reply arrives or the current token
                        // is cancelled.
                        transactionResult = r = conn.Get(args, cancelTransactions.Token).Result;
                        if (r != Result.SUCCESS)
                        {
                            // cancel has its own status return value
                            if (r == Result.CANCELLED)
                                { return true; }

                            Logger.debug.dprint("QueryClock(): get returned {0}", transactionResult.ToString());
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.debug.dprint("QueryClock(): exception {0}", ex.ToString());
                        return false;
                    }
                }

                // consider things which we don't put out in a subscription event, but which are important to the Dispatcher
                if (args.TryGetValue("user.own.must_change_password", out tempElement) && tempElement.Bool)
                {
                    // A required password change is recorded in transactionResult. Returning false
                    // makes the manager loop close the connection and report AUTO_REQUEST_FAILED.
                    transactionResult = Result.PASSWORD_CHANGE;
                    return false;
                }

                // Scans the polled values for entries that the Dispatcher itself tracks, before
                // the subscribers see them.
                foreach (var prop in args)
                {
                    var nam = new ObjectName(prop.Key);
                    if (nam.NameOnly == "ipv4.current.address")
                    {
                        // The first value seen for an index only records it. A later, different
                        // value raises AddressChanged with the old and new values, for example A
                        // then B gives the event (A, B).
                        if (reportedAddresses.ContainsKey(nam.SubDeviceIndex) && reportedAddresses[nam.SubDeviceIndex] != prop.Value.String && AddressChanged != null)
                        {
                            AddressChanged(this, new AddressChangedEventArgs(reportedAddresses[nam.SubDeviceIndex], prop.Value.String));
                        }

                        reportedAddresses[nam.SubDeviceIndex] = prop.Value.String;
                    }
                    else if (nam.Full == "system.status")
                    {
                        // Keeps the connection's status text current with every poll that includes
                        // system.status.
                        conn.connectionInfo.Status = prop.Value.String;
                    }
                }

                // All subscribers polled at this rate get the whole result set, including keys
                // requested by other subscriptions.
                if (handler != null)
                    handler(this, new NotificationEventArgs(0, args));
            }

            return true;
        }

        /// <summary>
        /// Peform a BACP set operation.
        /// Do not rely on the rest of the list to be sorted for correctness with regards to metadata.
        /// </summary>
        /// <returns>false if the dispatch loop should abort</returns>
        private bool Set(Transaction tact)
        {
            // Returns false when the dispatch loop should treat the session as failed; a requested
            // restart also returns false. The banner, test-time and proxy paths are handled before
            // the main set.
            List<KeyValuePair<string, SnmpElement>> argList = null;
            // The reopen result is not checked here; a failure shows up in the set call that
            // follows.
            if (!conn.IsOpen)
            {
                conn.ReOpen(true, cancelTransactions.Token).Wait();
            }

            // For TNC connections the arguments are ordered using metadata. The second argument is
            // false only for proxy transactions.
            if (conn is ClockConnectionTNC)
            {
                argList = metadata.SortSnmpSet(tact.inputArgs, !(tact is ProxyTransaction));
            }
            else
            {
                argList = tact.inputArgs.ToList();
            }

            // packetize data packet from unified set if it is a proxied transaction

            List<byte[]> packets = null;
            // Proxied sets to a TNC are packed into packets from the whole input set, while
            // argList still carries the non-proxied part.
            if (tact is ProxyTransaction && conn is ClockConnectionTNC)
            {
                var proxy = (tact as ProxyTransaction).proxy;

                packets = proxy.pack(tact.inputArgs, true);
                // A null packet list is reported as AUTH_FAILURE, and returning false makes the
                // loop drop the session if it is online.
                if (packets == null)
                {
                    tact.result = Result.AUTH_FAILURE;
                    return false;
                }
            }
            else
            {
                // When setting a login banner, send it separately from the bacp transaction

                if (conn is ClockConnectionTNC && tact.inputArgs.ContainsKey("system.login_banner"))
                {
                    // The banner is sent as a file prefixed with "n," where n is a character
                    // count. It is cut until its UTF-8 encoding fits in 32762 bytes; for example,
                    // 40000 ASCII characters send "32762," followed by the first 32762 characters.
                    // GetLoginBanner parses this prefix back out.
                    var banner = tact.inputArgs["system.login_banner"].String;
                    int fileSize = banner.Length;
                    // Trims one character at a time, so multi-byte characters can only shorten the
                    // text, never split a character.
                    while (Encoding.UTF8.GetByteCount(banner.Substring(0, fileSize)) > 32762)
                        { --fileSize; }

                    var bannerData = System.Text.Encoding.UTF8.GetBytes(
                        string.Format("{0},{1}", fileSize, banner.Substring(0, fileSize)));

                    try
                    {
                        // Written to the "user" file, which is the same file GetLoginBanner reads
                        // back.
                        tact.result = transactionResult = conn.PutFile("user", bannerData, null, cancelTransactions.Token).Result;
                    }
                    catch (Exception)
                    {
                        tact.result = transactionResult = Result.PROTOCOL_ERROR;
                    }

                    // A failed banner upload ends the transaction here, before the remaining
                    // values are sent. Cancellation keeps the session.
                    if (tact.result != Result.SUCCESS)
                    {
                        tact.ev.Set();

                        if (tact.result == Result.CANCELLED)
                            { return true; }
                        else
                            { return false; }
                    }
                }

                // python code indicates that the relative time is an offset from 1/1/1970

                if (conn is ClockConnectionRCM && tact.inputArgs.ContainsKey("source.test.time"))
                {
                    // The supplied test time is in seconds. It is converted by subtracting the
                    // clock's reported time.utc.offset, or 36 when no status is available, and
                    // then sent through the RCM-specific call.
                    long ts = tact.inputArgs["source.test.time"].Int64;
                    var c = conn as ClockConnectionRCM;
                    int sec_from_hclock_to_utc = 36;  // constant to convert from human clock time to Linux time_t in seconds
                    if (c.Status != null && c.Status.ContainsKey("time.utc.offset"))
                    {
                        sec_from_hclock_to_utc = c.Status["time.utc.offset"].Int32;
                    }
                    // For example, ts 1000 with the default of 36 gives 964 seconds after the Unix
                    // epoch.
                    ts -= sec_from_hclock_to_utc;

                    // The resulting DateTime has Unspecified kind.
                    var t = new DateTime(1970, 1, 1) + new TimeSpan(ts*TimeSpan.TicksPerSecond);

                    if (!c.send_set_time(t))
                    {
                        tact.result = transactionResult = Result.PROTOCOL_ERROR;
                        tact.ev.Set();
                        return false;
                    }

                    // After the time is sent directly, the first time.utc.offset entry is removed
                    // from the list so it is not set again in the ordinary message.
                    int index = 0;
                    for (index = 0; index < argList.Count; index++)
                    {
                        if (argList[index].Key == "time.utc.offset")
                            { break; }
                    }
                    if (index < argList.Count)
                        { argList.RemoveAt(index); }
                }
            }

            // When nothing remains to send and there are no proxy packets, the transaction
            // succeeds without contacting the clock.
            if (argList.Count == 0)
            {
                if (packets == null || packets.Count == 0)
                {
                    tact.result = transactionResult = Result.SUCCESS;
                    tact.ev.Set();
                    return true;
                }
                // otherwise, we are ok to continue to proxied set message, even though we do not have non-proxied store message
            }

            // Captured before sending, so a set that moves the connection to a new address can be
            // detected afterwards.
            string oldAddress = conn.connectionInfo.RemoteAddress;
            bool restart = false;
            try
            {
                if (packets != null)
                {
                    tact.result = transactionResult = (conn as ClockConnectionTNC).ProxySet(packets, argList, cancelTransactions.Token).Result;
                }
                else
                {
                    var sendList = new List<List<KeyValuePair<string, SnmpElement>>>();
                    sendList.Add(argList);

                    // When the list touches authentication protocols or the password count,
                    // everything from the first user.admin entry onward is sent as a second
                    // message. sendList[0] is argList itself, so RemoveRange trims the first
                    // message. For example, [a, user.auth_protocol.x, user.admin.name, b] sends
                    // [a, user.auth_protocol.x] and then [user.admin.name, b].
                    int adminIndex = argList.FindLastIndex(x => x.Key.StartsWith("user.auth_protocol.") || x.Key == "system.security_policy.password_count");
                    if (adminIndex != -1)
                    {
                        adminIndex = argList.FindIndex(x => x.Key.StartsWith("user.admin."));
                        if (adminIndex >= 0)
                        {
                            sendList.Add(argList.GetRange(adminIndex, argList.Count - adminIndex));
                            argList.RemoveRange(adminIndex, argList.Count - adminIndex);
                        }
                    }

                    
                    foreach (var l in sendList)
                    {
                        // Sending stops at the first failing message, and later messages are not
                        // sent.
                        transactionResult = conn.Set(l, cancelTransactions.Token).Result;
                        if (transactionResult != Result.SUCCESS)
                            { break; }

                        // ugly Solrenor firmware workaround: give it time to settle in
                        Thread.Sleep(250);
                    }
                    // The transaction reports the result of the last message sent.
                    tact.result = transactionResult;

                    // now that we're done with the lock message, don't allow an interruption before unlocking
                    if (transactionResult == Result.SUCCESS)
                    {
                        // A system.restart entry with any value other than 85 marks the set as
                        // restarting. The loop then treats the session as lost, and ConnectionLost
                        // reports offlineRequested.
                        var sysRestartArg = argList.FirstOrDefault(x => x.Key == "system.restart");
                        if (!sysRestartArg.Equals(default(KeyValuePair<string, SnmpElement>)) && sysRestartArg.Value.UInt32 != 85u)
                        {
                            restart = true;
                            offlineRequested = true;
                        }
                        // A changed address is passed on through addressChanged, and the manager
                        // loop raises ConnectionChanged from it.
                        if (oldAddress != conn.connectionInfo.RemoteAddress)
                        {
                            addressChanged = conn.connectionInfo;
                        }
                    }
                }
            }
            catch (Exception)
            {
                tact.result = transactionResult = Result.PROTOCOL_ERROR;
            }

            tact.ev.Set();

            // SUCCESS keeps the session unless a restart was requested. CANCELLED and BAD_VALUE
            // also keep it, and every other result drops it.
            switch (transactionResult)
            {
                case Result.SUCCESS: return !restart;
                case Result.CANCELLED: return true;
                case Result.BAD_VALUE: return true;
                default: return false;
            }
        }



        /// <summary>
        /// Reads the banner separately from the normal get, puts it in outputArgs and removes the
        /// key from inputArgs so that Get only sends the remaining keys. It returns false only when
        /// reading the TNC file failed without cancellation.
        /// </summary>
        private bool GetLoginBanner(Transaction tact)
        {
            tact.outputArgs = new SnmpSet();

            if (conn is ClockConnectionTNC)
            {
                // If connected to a TNC, get the extended length banner file in a separate transaction

                Tuple<Result, byte[]> result;
                
                try
                {
                        // Reads the "user" file that Set writes banners into.
                        result = conn.GetFile("user", null, cancelTransactions.Token).Result;
                }
                catch (Exception)
                {
                    result = new Tuple<Result, byte[]>(Result.PROTOCOL_ERROR, null);
                }

                // A failed read completes the transaction here. Only cancellation keeps the
                // session.
                if (result.Item1 != Result.SUCCESS)
                {
                    tact.result = transactionResult = result.Item1;
                    tact.ev.Set();

                    if (tact.result == Result.CANCELLED)
                        { return true; }
                    else
                        { return false; }
                }

                // trim off terminating 0xff

                int length = result.Item2.Length;
                // For example, the bytes of "5,hello" followed by 0xff 0xff give length 7, so only
                // "5,hello" is decoded.
                while (length > 0 && result.Item2[length - 1] == 0xff)
                    { --length; }

                string banner = null;
                try
                {
                    // Decoding errors leave the banner null.
                    banner = new string(Encoding.UTF8.GetChars(result.Item2, 0, length));
                }
                catch (Exception)
                {
                    banner = null;
                }

                // parse file to remove length prefix
                if (banner != null)
                {
                    // A leading number before the first comma is the stored character count.
                    // "5,hello" yields "hello", and a count larger than the remaining text is
                    // clipped to that text. A prefix that is not a number leaves the whole text
                    // unchanged.
                    var index = banner.IndexOf(',');
                    if (index > 0)
                    {
                        try
                        {
                            int realLength = Convert.ToInt32(banner.Substring(0, index));
                            if (realLength > banner.Length - (index + 1))
                            { realLength = banner.Length - (index + 1); }
                            banner = banner.Substring(index + 1, realLength);
                        }
                        catch (FormatException)
                        { }
                    }
                }


                // also, set up the SnmpSet for storage

                if (banner.TrimEnd().Length == 0)
                {
                    // Empty or whitespace-only banners are reported as unset.
                    tact.outputArgs.Set("system.login_banner", null);
                }
                else
                {
                    tact.outputArgs.Set("system.login_banner", banner);
                }

                // The banner's access rights are taken from the metadata of the file.size.user
                // object.
                tact.outputArgs.SetAccess("system.login_banner", metadata.GetAccess(new ObjectName("file.size.user")), FakeObjects.Connection(1));

            }
            else
            {
                // if connected to RCM, we know the banner doesn't actually exist, map it to null
                tact.outputArgs.Set("system.login_banner", null);
                // RCM connections report the banner as unset with no access.
                tact.outputArgs.SetAccess("system.login_banner", SnmpElement.AccessType.None, FakeObjects.Connection(1));
            }

            // clean up original transaction parameters, in case we're re-using the original transaction...
            tact.inputArgs.Remove("system.login_banner");

            // If the banner was the only requested key, Get finds the input empty and reports
            // SUCCESS without a connection call. The banner value stays in outputArgs.
            return true;
        }

        /// <summary>
        /// Handles GET transactions. A null input set means refresh the metadata, the banner is
        /// special-cased, and the values read are merged into outputArgs.
        /// </summary>
        private bool Get(Transaction tact)
        {
            if (!conn.IsOpen)
            {
                // A failed reopen completes the transaction with that result but keeps the loop's
                // session state.
                transactionResult = conn.ReOpen(true, cancelTransactions.Token).Result;
                if (transactionResult != Result.SUCCESS)
                {
                    tact.result = transactionResult;
                    tact.ev.Set();
                    return true;
                }
            }
            // special case, if tact.inputArgs == null, update LOCAL METADATA STORE AND EXIT.
            if (tact.inputArgs == null)
            {
                // A GET with null values, as produced by the public Get(null), refreshes the local
                // metadata. ResetAccess runs after the caller has been released.
                Result r;

                try
                {
                    transactionResult = r = conn.RefreshMetadata(cancelTransactions.Token).Result;
                    tact.result = r;
                }
                catch (Exception)
                {
                    tact.result = Result.PROTOCOL_ERROR;
                }

                tact.ev.Set();

                metadata.ResetAccess();
                return true;
            }

            // we can't get login banner from clock in standard way, special-case it

            if (tact.inputArgs.ContainsKey("system.login_banner") && !GetLoginBanner(tact))
                { return false; }


            // This branch is taken when the banner was the only requested key.
            if (tact.inputArgs.Count == 0)
            {
                tact.result = transactionResult = Result.SUCCESS;
                tact.ev.Set();
            }
            else
            {
                Result r;

                try
                {
                    // The connection fills the values into inputArgs, and they are then merged
                    // into outputArgs.
                    transactionResult = r = conn.Get(tact.inputArgs, cancelTransactions.Token).Result;
                    tact.result = r;
                }
                catch (Exception)
                {
                    tact.result = Result.PROTOCOL_ERROR;
                    tact.ev.Set();
                    return false;
                }
            }

            if (tact.outputArgs == null)
                { tact.outputArgs = new SnmpSet(); }

            // A merge with the false flag keeps the banner already stored by GetLoginBanner.
            tact.outputArgs.Set(tact.inputArgs, false);

            tact.ev.Set();

            switch (transactionResult)
            {
                case Result.SUCCESS: return true;
                case Result.CANCELLED: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Unpacks the arguments built by the public Login. A relogin takes the TNC path; a
        /// successful login sets online, records the user name and refreshes metadata.
        /// </summary>
        private bool Login(Transaction tact)
        {
            bool isRelogin = false;
            string username = null;
            string password = null;
            string privpass = null;

            // Keys other than the four login keys are ignored, and missing ones stay null or
            // false.
            foreach (var kvp in tact.inputArgs)
            {
                switch (kvp.Key)
                {
                    case "login.relogin":
                        isRelogin = kvp.Value.Bool;
                        break;
                    case "user.own.name":
                        username = kvp.Value.String;
                        break;
                    case "login.password.authentication":
                        // A password that was not set is passed as null, not as an empty value.
                        password = (kvp.Value.IsSet() ? kvp.Value.String : null);
                        break;
                    case "login.password.privacy":
                        privpass = (kvp.Value.IsSet() ? kvp.Value.String : null);
                        break;
                    default:
                        continue;
                }
            }

            if (!conn.IsOpen)
            {
                conn.ReOpen(false, cancelTransactions.Token).Wait();
            }

            try
            {
                if (isRelogin)
                {
                    // Relogin uses the TNC connection's own method. Any exception on either path
                    // is reported as PROTOCOL_ERROR.
                    tact.result = transactionResult = (conn as ClockConnectionTNC).ReLogin(cancelTransactions.Token);
                }
                else
                {
                    tact.result = transactionResult = conn.Login(username, password, privpass, cancelTransactions.Token).Result;
                }
            }
            catch (Exception)
            {
                tact.result = Result.PROTOCOL_ERROR;
                tact.ev.Set();
                return false;
            }

            // Only a successful login makes the Dispatcher online. The manager loop then resets
            // the timeout and raises ConnectionMade.
            if (transactionResult == Result.SUCCESS)
            {
                online = true;
                // The local username shadows the field, so this.username receives the unpacked
                // name.
                this.username = username;

                // in the case of TNC, we can now get access permissions
                metadata.UpdateFromConnection(conn);
            }

            tact.ev.Set();

            // CANCELLED counts as success for the loop. In the manager loop it therefore also
            // resets the timeout and raises ConnectionMade.
            if (transactionResult != Result.SUCCESS && transactionResult != Result.CANCELLED)
                { return false; }
            else
                { return true; }
        }

        /// <summary>
        /// Refreshes permissions on TNC connections and reloads metadata from the connection when
        /// that succeeds.
        /// </summary>
        private bool UpdatePermissions(Transaction tact)
        {
            if (!conn.IsOpen)
            {
                conn.ReOpen(true, cancelTransactions.Token).Wait();
            }

            var c = conn as ClockConnectionTNC;
            // Other connection types have no permissions to refresh, so they report SUCCESS.
            if (c == null)
            {
                tact.result = transactionResult = Result.SUCCESS;
                tact.ev.Set();
                return true;
            }

            Result r;
            try
            {
                transactionResult = r = c.RefreshPermissions(cancelTransactions.Token).Result;
                tact.result = r;

                if (transactionResult == Result.SUCCESS)
                {
                    metadata.UpdateFromConnection(conn);
                }
            }
            catch (Exception)
            {
                tact.result = transactionResult = Result.PROTOCOL_ERROR;
            }

            tact.ev.Set();

            switch (transactionResult)
            {
                case Result.SUCCESS: return true;
                case Result.CANCELLED: return true;
                default: return false;
            }
            
        }

        /// <summary>
        /// Downloads a named file from a TNC connection into fileData. Other connection types
        /// complete with null data and leave result at its default UNIMPLEMENTED.
        /// </summary>
        private bool GetFile(Transaction tact)
        {
            tact.outputArgs = new SnmpSet();
            SnmpElement filename;

            // Used only when the transaction has no filename entry; the public GetFile always
            // supplies one.
            string localFile = "log";
            if (tact.inputArgs.TryGetValue("filename", out filename))
            {
                localFile = filename.String;
            }

            if (conn is ClockConnectionTNC)
            {
                Tuple<Result, byte[]> result;

                try
                {
                    result = conn.GetFile(localFile, null, cancelTransactions.Token).Result;
                }
                catch (Exception)
                {
                    result = new Tuple<Result, byte[]>(Result.PROTOCOL_ERROR, null);
                }

                if (result.Item1 != Result.SUCCESS)
                {
                    tact.fileData = null;
                    tact.result = transactionResult = result.Item1;
                    tact.ev.Set();

                    if (tact.result == Result.CANCELLED)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                tact.result = transactionResult = Result.SUCCESS;
                tact.fileData = result.Item2;
                tact.ev.Set();

                return true;
            }

            // only the TNC has files
            tact.fileData = null;
            // No file transfer is possible here, so the caller is released with no data.
            tact.ev.Set();

            return true;
        }

        /// <summary>
        /// Fetches every value into a fresh outputArgs. As in the other handlers, CANCELLED keeps
        /// the session.
        /// </summary>
        private bool GetAll(Transaction tact)
        {
            if (!conn.IsOpen)
            {
                conn.ReOpen(true, cancelTransactions.Token).Wait();
            }
            tact.outputArgs = new SnmpSet();
            Result r;
            try
            {
                transactionResult = r = conn.GetAll(tact.outputArgs, cancelTransactions.Token).Result;
                tact.result = r;
                // The caller is released inside the try, before the result is mapped to a loop
                // status.
                tact.ev.Set();
            }
            catch (Exception)
            {
                tact.result = Result.PROTOCOL_ERROR;
                tact.ev.Set();
                return false;
            }

            switch (transactionResult)
            {
                case Result.SUCCESS: return true;
                case Result.CANCELLED: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Returns the milliseconds from ticksNow until ticksThen, or 0 once the deadline has
        /// passed, in wrapping uint arithmetic.
        /// </summary>
        private uint TimeTill(uint ticksNow, uint ticksThen)
        {
            var until = ticksThen - ticksNow;
            // For example, now 3000 and then 5000 give 2000. Now 5000 and then 3000 wrap the
            // difference to a huge value above 3000, so the result is 0.
            if (until > ticksThen)
                { return 0; }
            return until;
        }

        /// <summary>
        /// Adds a delay to a tick count with uint wrap-around and never yields 0, because 0 means
        /// no deadline for pauseUntil.
        /// </summary>
        private uint TimeAdvance(uint ticksNow, uint amount)
        {
            var then = ticksNow + amount;
            // For example, 4294967295 plus 1 wraps to 0 and is bumped to 1.
            if (then == 0)
            {
                then += 1;
            }
            return then;
        }

        /// <summary>
        /// Attached to the connection's notify event in ManagerThread. A special.notification flags
        /// kickedOff and aborts the request in progress.
        /// </summary>
        private void CommsNotify(object sender, NotificationEventArgs args)
        {
            if (args.values.ContainsKey("special.notification"))
            {
                // The manager loop picks this up on its next pass, raises KICKED_OFF and closes
                // the connection.
                kickedOff = true;
                lock (cancelTransactions)
                {
                    cancelTransactions.Cancel();
                }
            }
        }

        /// <summary>
        /// A problem will end up making the connection invalid - this function notifies the library user.
        /// </summary>
        private void NotifyError(ConnectionLostEventArgs.Reason reason)
        {
            // Returns early when already offline, so ConnectionLost fires at most once between
            // logins.
            if (!online)
                { return; }

            online = false;

            if (ConnectionLost != null)
            {
                Task.Factory.StartNew(() =>
                {
                    // The short delay runs on a pool task, so the manager thread continues before
                    // the handlers run.
                    System.Threading.Thread.Sleep(10);
                    Logger.debug.dprint("NotifyError({0})", reason.ToString());
                    // offlineRequested is reported here and cleared afterwards, so only the loss
                    // that follows a restart request carries it.
                    ConnectionLost(this, new ConnectionLostEventArgs(conn.connectionInfo, reason, offlineRequested));
                    offlineRequested = false;
                });
            }
        }

        /// <summary>
        /// background thread
        /// </summary>
        private void ManagerThread()
        {
            // Both polls first fall due 100 ms after start. Because both are due together, the
            // first poll is an ALL poll.
            uint ticksNow = (uint)Environment.TickCount;
            uint nextFastQuery = TimeAdvance(ticksNow, 100);
            uint nextSlowQuery = TimeAdvance(ticksNow, 100);

            // A session timeout of 0 gives a deadline that is never checked, because the timeout
            // test requires a non-zero sessionTimeout.
            ticksAtSessionTimeout = TimeAdvance(ticksNow, sessionTimeout);
            timedOut = false;
            kickedOff = false;
            // A fresh source here means a cancel issued before the thread started does not affect
            // the first transaction.
            cancelTransactions = new CancellationTokenSource();

            if (conn != null)
            {
                // Removing before adding keeps exactly one CommsNotify subscription, since
                // delegates for the same method and target compare equal.
                conn.notify -= new EventHandler<NotificationEventArgs>(CommsNotify);
                conn.notify += new EventHandler<NotificationEventArgs>(CommsNotify);
            }

            while (conn != null)
            {
                ticksNow = (uint)Environment.TickCount;
                // The loop wakes at least once a second even when idle.
                uint nextEventWait = 1000;
                Transaction tact;

                // calculation of how long to wait before timing out on the main-loop's processing,
                // so that it knows to handle a comms timeout or discontinuation of activity

                if (online)
                {
                    // While online, the wait is shortened to the nearest poll or timeout deadline.
                    // Offline, the loop waits for transactions or the one-second tick.
                    if (TimeTill(ticksNow, nextFastQuery) < nextEventWait)
                    {
                        nextEventWait = TimeTill(ticksNow, nextFastQuery);
                    }
                    if (TimeTill(ticksNow, nextSlowQuery) < nextEventWait)
                    {
                        nextEventWait = TimeTill(ticksNow, nextSlowQuery);
                    }
                    if (sessionTimeout != 0 && TimeTill(ticksNow, ticksAtSessionTimeout) < nextEventWait)
                    {
                        nextEventWait = TimeTill(ticksNow, ticksAtSessionTimeout);
                    }
                }

                // additional calculation to break out of the loop if there is a waiting message

                if (pendingTransactions.TryPeek(out tact))
                {
                    // A queued transaction means no wait at all.
                    nextEventWait = 0;
                }

                // NotifyError only fires while online. The close is not awaited before the loop
                // goes around again.
                if (kickedOff)
                {
                    NotifyError(ConnectionLostEventArgs.Reason.KICKED_OFF);
                    kickedOff = false;
                    conn.Close();
                    
                    continue;
                }

                // main-loop and processing commands

                if (nextEventWait >= 0)
                {
                    // A Set from an enqueue ends the wait early. The value never exceeds 1000, so
                    // the int cast is exact.
                    transactionWaiting.WaitOne((int)nextEventWait);
                }

                if (pendingTransactions.TryDequeue(out tact))
                {
                    lock (cancelTransactions)
                    {
                        // Each transaction gets its own token, so a cancel aimed at earlier work
                        // does not abort it.
                        cancelTransactions = new CancellationTokenSource();
                    }

                    bool success = true;
                    switch (tact.type)
                    {
                        case Transaction.Type.EXIT:
                            // Ends the thread. Transactions queued behind EXIT are never run, and
                            // their callers wait until opTimeout.
                            return;
                        case Transaction.Type.GET:
                            success = Get(tact);
                            break;
                        case Transaction.Type.GET_ALL:
                            success = GetAll(tact);
                            break;
                        case Transaction.Type.GET_FILE:
                            success = GetFile(tact);
                            break;
                        case Transaction.Type.LOGIN:
                            // ticksNow was read before the login ran, so the new timeout deadline
                            // counts from the start of the login.
                            if (Login(tact))
                            {
                                timedOut = false;
                                kickedOff = false;
                                ticksAtSessionTimeout = TimeAdvance(ticksNow, sessionTimeout);

                                if (ConnectionMade != null)
                                {
                                    // Raised on a pool task after 10 ms, with the connection's
                                    // current info.
                                    Task.Factory.StartNew(() => { System.Threading.Thread.Sleep(10); ConnectionMade.Invoke(this, new ConnectionMadeEventArgs(ConnectionInfo)); });
                                }
                            }
                            break;
                        case Transaction.Type.SET:
                            // Cleared first, so only an address change caused by this set is
                            // reported.
                            addressChanged = null;
                            success = Set(tact);
                            if(addressChanged != null && ConnectionChanged != null)
                            {
                                // Invoked synchronously on the manager thread, which delays the
                                // next transaction until the handlers return.
                                ConnectionChanged(this, new ConnectionMadeEventArgs(addressChanged));
                            }
                            break;
                        case Transaction.Type.PERMISSIONS:
                            success = UpdatePermissions(tact);
                            break;
                        case Transaction.Type.SESSION:
                            // Session objects are read directly from the connection, and the
                            // result is always SUCCESS.
                            tact.outputArgs = new SnmpSet();
                            conn.UpdateSessionObjects(tact.outputArgs);
                            tact.result = Result.SUCCESS;
                            tact.ev.Set();
                            break;
                        default:
                            break;
                    }

                    // Failures only drop the session while online; before login they just complete
                    // the transaction. The continue skips this pass's timeout checks and polls.
                    if (online && !success)
                    {
                        conn.Close().Wait(5000);
                        NotifyError(ConnectionLostEventArgs.Reason.NO_RESULT);
                        continue;
                    }
                }

                // no commands to process (or context switch happened) so see if there is anything else to do

                ticksNow = (uint)Environment.TickCount;
                if (online)
                {
                    // Two-stage timeout. The first expiry raises ConnectionTimeout and allows 15
                    // more seconds; if that expires with timedOut still set, the connection closes
                    // with TIMEOUT. With a 600000 ms timeout, the warning comes at 10 minutes and
                    // the disconnect at 10 minutes 15 seconds.
                    if (sessionTimeout != 0 && !disableTimeout && TimeTill(ticksNow, ticksAtSessionTimeout) == 0)
                    {
                        if (timedOut)
                        {
                            conn.Close().Wait(5000);
                            NotifyError(ConnectionLostEventArgs.Reason.TIMEOUT);
                            continue;
                        }
                        else
                        {
                            if(ConnectionTimeout != null)
                                { ConnectionTimeout(this, new EventArgs()); }
                            timedOut = true;
                            // The grace deadline counts from now rather than from the expired
                            // deadline.
                            ticksAtSessionTimeout = TimeAdvance((uint)Environment.TickCount, 15 * 1000);
                        }
                    }

                    // Paused is a special mode to delay recurring queries
                    if (pauseUntil == 0 || TimeTill(ticksNow, pauseUntil) == 0)
                    {
                        // disable paused mode if expired

                        pauseUntil = 0;

                        // now do the queries

                        if (TimeTill(ticksNow, nextFastQuery) == 0 && TimeTill(ticksNow, nextSlowQuery) == 0)
                        {
                            // Both schedules advance from their previous deadlines, so every
                            // fourth fast deadline falls on the slow one. These combined ALL polls
                            // are the only polls that include STATIC subscriptions.
                            nextSlowQuery = TimeAdvance(nextSlowQuery, 4 * 1000);
                            nextFastQuery = TimeAdvance(nextFastQuery, 1 * 1000);
                            if (!QueryClock(Subscription.Rate.ALL))
                            {
                                conn.Close().Wait(5000);
                                NotifyError(ConnectionLostEventArgs.Reason.AUTO_REQUEST_FAILED);
                            }
                        }
                        else if (TimeTill(ticksNow, nextSlowQuery) == 0)
                        {
                            // Only the slow schedule is due, so only SLOW subscriptions are
                            // polled. A failure closes the connection and reports
                            // AUTO_REQUEST_FAILED.
                            nextSlowQuery = TimeAdvance(nextSlowQuery, 4 * 1000);
                            if (!QueryClock(Subscription.Rate.SLOW))
                            {
                                conn.Close().Wait(5000);
                                NotifyError(ConnectionLostEventArgs.Reason.AUTO_REQUEST_FAILED);
                            }
                        }
                        else if (TimeTill(ticksNow, nextFastQuery) == 0)
                        {
                            // Only the fast schedule is due. After a stall, each pass advances the
                            // fast deadline by one second until it catches up with the current
                            // tick.
                            nextFastQuery = TimeAdvance(nextFastQuery, 1 * 1000);
                            if (!QueryClock(Subscription.Rate.FAST))
                            {
                                conn.Close().Wait(5000);
                                NotifyError(ConnectionLostEventArgs.Reason.AUTO_REQUEST_FAILED);
                            }
                        }
                    }
                }
            }
        }
    }
}
