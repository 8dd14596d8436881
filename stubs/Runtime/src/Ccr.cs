// Plain stand-in for the CCR (Concurrency and Coordination Runtime): ports, receivers, choices,
// interleaves and iterator handlers, run on the thread pool. Not the real runtime.
namespace Microsoft.Ccr.Core
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public delegate void Handler();
    public delegate void Handler<T>(T value);
    public delegate IEnumerator<ITask> IteratorHandler<T>(T value);
    public delegate IEnumerator<ITask> IteratorHandler<T0, T1>(T0 value0, T1 value1);
    public delegate IEnumerator<ITask> IteratorHandler<T0, T1, T2>(T0 value0, T1 value1, T2 value2);

    /// <summary>Something that can be activated or yielded by an iterator.</summary>
    public interface ITask
    {
    }

    public interface IPort
    {
        void PostUnknownType(object item);

        bool TryPostUnknownType(object item);
    }

    /// <summary>
    /// Where an armed receiver hands its work: the work (a handler call, or an iterator) and the
    /// item it handles. Returns false when the owner takes no more items.
    /// </summary>
    internal delegate bool Dispatch(Func<IEnumerator<ITask>> work, object item);

    /// <summary>A receiver, choice or interleave: something armed on ports.</summary>
    public abstract class ReceiverTask : ITask
    {
        internal abstract void Arm(Dispatch dispatch);

        internal abstract void Disarm();
    }

    public class Port<T> : IPort, IWatchable, ITakeable
    {
        private readonly List<T> _items = new List<T>();
        private readonly List<Receiver<T>> _receivers = new List<Receiver<T>>();
        private readonly List<Action> _watchers = new List<Action>();

        public virtual void Post(T item)
        {
            List<Action> watchers;
            lock (this)
            {
                _receivers.RemoveAll(r => r.Dead);
                foreach (Receiver<T> receiver in _receivers.ToArray())
                {
                    if (receiver.Offer(item))
                        return;
                }

                _items.Add(item);
                watchers = new List<Action>(_watchers);
                _watchers.Clear();
            }

            foreach (Action watcher in watchers)
                watcher();
        }

        public void PostUnknownType(object item)
        {
            Post((T)item);
        }

        public bool TryPostUnknownType(object item)
        {
            if (!(item is T) && item != null)
                return false;
            Post((T)item);
            return true;
        }

        public bool Test(out T item)
        {
            lock (this)
            {
                if (_items.Count == 0)
                {
                    item = default(T);
                    return false;
                }

                item = _items[0];
                _items.RemoveAt(0);
                return true;
            }
        }

        bool ITakeable.TryTake(out object item)
        {
            T typed;
            bool taken = Test(out typed);
            item = typed;
            return taken;
        }

        public T Test()
        {
            T item;
            Test(out item);
            return item;
        }

        internal void Register(Receiver<T> receiver)
        {
            lock (this)
            {
                while (_items.Count > 0 && receiver.Offer(_items[0]))
                {
                    _items.RemoveAt(0);
                }

                if (!receiver.Dead)
                    _receivers.Add(receiver);
            }
        }

        /// <summary>Calls the action once, as soon as the port holds an item.</summary>
        void IWatchable.WhenItem(Action action)
        {
            lock (this)
            {
                if (_items.Count == 0)
                {
                    _watchers.Add(action);
                    return;
                }
            }

            action();
        }
    }

    public class Receiver<T> : ReceiverTask
    {
        private readonly bool _persist;
        private readonly Port<T> _port;
        private readonly Handler<T> _handler;
        private readonly IteratorHandler<T> _iterator;
        private Dispatch _dispatch;
        private bool _dead;

        internal Receiver(bool persist, Port<T> port, Handler<T> handler, IteratorHandler<T> iterator)
        {
            _persist = persist;
            _port = port;
            _handler = handler;
            _iterator = iterator;
        }

        internal bool Dead
        {
            get { return _dead; }
        }

        internal override void Arm(Dispatch dispatch)
        {
            _dispatch = dispatch;
            _port.Register(this);
        }

        internal override void Disarm()
        {
            _dead = true;
        }

        internal bool Offer(T item)
        {
            lock (this)
            {
                if (_dead || _dispatch == null)
                    return false;
                Func<IEnumerator<ITask>> work = delegate()
                {
                    if (_iterator != null)
                        return _iterator(item);
                    _handler(item);
                    return null;
                };
                if (!_dispatch(work, item))
                {
                    _dead = true;
                    return false;
                }

                if (!_persist)
                    _dead = true;
                return true;
            }
        }
    }

    /// <summary>The first receiver to get an item wins; the others are disarmed.</summary>
    public class Choice : ReceiverTask
    {
        private readonly ReceiverTask[] _branches;
        private readonly IPortSet _waitOn;
        private bool _done;

        public Choice(params ReceiverTask[] branches)
        {
            _branches = branches;
        }

        /// <summary>A choice that waits for any item of the port set and leaves it there.</summary>
        internal Choice(IPortSet waitOn)
        {
            _waitOn = waitOn;
            _branches = new ReceiverTask[0];
        }

        internal override void Arm(Dispatch dispatch)
        {
            if (_waitOn != null)
            {
                foreach (IPort port in _waitOn.Ports)
                {
                    ((IWatchable)port).WhenItem(delegate()
                    {
                        lock (this)
                        {
                            if (_done)
                                return;
                            _done = true;
                        }

                        dispatch(delegate() { return null; }, null);
                    });
                }

                return;
            }

            foreach (ReceiverTask branch in _branches)
            {
                branch.Arm(delegate(Func<IEnumerator<ITask>> work, object item)
                {
                    lock (this)
                    {
                        if (_done)
                            return false;
                        _done = true;
                    }

                    foreach (ReceiverTask other in _branches)
                        other.Disarm();
                    return dispatch(work, item);
                });
            }
        }

        internal override void Disarm()
        {
            lock (this)
                _done = true;
            foreach (ReceiverTask branch in _branches)
                branch.Disarm();
        }
    }

    internal interface IWatchable
    {
        void WhenItem(Action action);
    }

    internal interface ITakeable
    {
        bool TryTake(out object item);
    }

    public interface IPortSet : IPort
    {
        IPort[] Ports { get; }
    }

    public class TeardownReceiverGroup
    {
        internal readonly ReceiverTask[] Receivers;

        public TeardownReceiverGroup(params ReceiverTask[] receivers)
        {
            Receivers = receivers;
        }
    }

    public class ExclusiveReceiverGroup
    {
        internal readonly ReceiverTask[] Receivers;

        public ExclusiveReceiverGroup(params ReceiverTask[] receivers)
        {
            Receivers = receivers;
        }
    }

    public class ConcurrentReceiverGroup
    {
        internal readonly ReceiverTask[] Receivers;

        public ConcurrentReceiverGroup(params ReceiverTask[] receivers)
        {
            Receivers = receivers;
        }
    }

    /// <summary>
    /// Runs exclusive handlers (iterators until they end) one at a time and apart from all
    /// others, concurrent ones beside each other, in the order their items came; a teardown
    /// handler runs exclusively and ends the interleave.
    /// </summary>
    public class Interleave : ReceiverTask
    {
        private readonly Dictionary<ReceiverTask, Kind> _kinds = new Dictionary<ReceiverTask, Kind>();
        private readonly Queue<Pending> _pending = new Queue<Pending>();
        private int _running;
        private bool _exclusive;
        private bool _ended;
        private bool _armed;

        public Interleave(TeardownReceiverGroup teardown, ExclusiveReceiverGroup exclusive, ConcurrentReceiverGroup concurrent)
        {
            foreach (ReceiverTask r in teardown.Receivers)
                Add(r, Kind.Teardown);
            foreach (ReceiverTask r in exclusive.Receivers)
                Add(r, Kind.Exclusive);
            foreach (ReceiverTask r in concurrent.Receivers)
                Add(r, Kind.Concurrent);
        }

        private enum Kind
        {
            Teardown,
            Exclusive,
            Concurrent
        }

        /// <summary>Adds the receivers of another interleave to this one.</summary>
        public void CombineWith(Interleave other)
        {
            foreach (KeyValuePair<ReceiverTask, Kind> pair in other._kinds)
                Add(pair.Key, pair.Value);
        }

        private void Add(ReceiverTask receiver, Kind kind)
        {
            bool armed;
            lock (this)
            {
                _kinds[receiver] = kind;
                armed = _armed;
            }

            if (armed)
                ArmOne(receiver, kind);
        }

        private void ArmOne(ReceiverTask receiver, Kind kind)
        {
            receiver.Arm(delegate(Func<IEnumerator<ITask>> work, object item)
            {
                lock (this)
                {
                    if (_ended)
                        return false;
                    _pending.Enqueue(new Pending(kind, work, item));
                    Pump();
                    return true;
                }
            });
        }

        internal override void Arm(Dispatch dispatch)
        {
            KeyValuePair<ReceiverTask, Kind>[] all;
            lock (this)
            {
                _armed = true;
                all = new List<KeyValuePair<ReceiverTask, Kind>>(_kinds).ToArray();
            }

            foreach (KeyValuePair<ReceiverTask, Kind> pair in all)
                ArmOne(pair.Key, pair.Value);
        }

        internal override void Disarm()
        {
            List<ReceiverTask> all;
            lock (this)
            {
                _ended = true;
                all = new List<ReceiverTask>(_kinds.Keys);
            }

            foreach (ReceiverTask receiver in all)
                receiver.Disarm();
        }

        private void Pump()
        {
            while (_pending.Count > 0 && !_exclusive)
            {
                Pending next = _pending.Peek();
                if (next.Kind != Kind.Concurrent)
                {
                    if (_running > 0)
                        return;
                    _exclusive = true;
                }
                else
                {
                    _running++;
                }

                _pending.Dequeue();
                if (next.Kind == Kind.Teardown)
                {
                    _ended = true;
                    _pending.Clear();
                }

                Pending current = next;
                Dispatcher.Run(current.Work, current.Item, delegate()
                {
                    lock (this)
                    {
                        if (current.Kind == Kind.Concurrent)
                            _running--;
                        else
                            _exclusive = false;
                        Pump();
                    }

                    if (current.Kind == Kind.Teardown)
                        Disarm();
                });
            }
        }

        private class Pending
        {
            public readonly Kind Kind;
            public readonly Func<IEnumerator<ITask>> Work;
            public readonly object Item;

            public Pending(Kind kind, Func<IEnumerator<ITask>> work, object item)
            {
                Kind = kind;
                Work = work;
                Item = item;
            }
        }
    }

    /// <summary>Runs a handler once, with its argument.</summary>
    public class Task<T> : ReceiverTask
    {
        private readonly T _value;
        private readonly Handler<T> _handler;

        public Task(T value, Handler<T> handler)
        {
            _value = value;
            _handler = handler;
        }

        internal override void Arm(Dispatch dispatch)
        {
            dispatch(delegate()
            {
                _handler(_value);
                return null;
            }, _value);
        }

        internal override void Disarm()
        {
        }
    }

    public class SuccessResult
    {
        public static readonly SuccessResult Instance = new SuccessResult();
    }

    public class SuccessFailurePort : PortSet<SuccessResult, Exception>
    {
    }

    public static class Arbiter
    {
        public static Receiver<T> Receive<T>(bool persist, Port<T> port, Handler<T> handler)
        {
            return new Receiver<T>(persist, port, handler, null);
        }

        public static Receiver<T> ReceiveWithIterator<T>(bool persist, Port<T> port, IteratorHandler<T> handler)
        {
            return new Receiver<T>(persist, port, null, handler);
        }

        public static Choice Choice<T0, T1>(PortSet<T0, T1> portSet, Handler<T0> handler0, Handler<T1> handler1)
        {
            return new Choice(Receive(false, portSet.P0, handler0), Receive(false, portSet.P1, handler1));
        }

        public static Interleave Interleave(TeardownReceiverGroup teardown, ExclusiveReceiverGroup exclusive, ConcurrentReceiverGroup concurrent)
        {
            return new Interleave(teardown, exclusive, concurrent);
        }

        /// <summary>
        /// Unlike the CCR, whose Arbiter.Activate takes a DispatcherQueue ahead of the tasks, this
        /// stub takes only the tasks and runs every handler on the .NET thread pool.
        /// </summary>
        public static void Activate(params ITask[] tasks)
        {
            foreach (ITask task in tasks)
                Dispatcher.Activate(task);
        }
    }

    /// <summary>
    /// Runs handlers and iterators on the thread pool. An exception thrown while an item is
    /// handled (in its handler, its iterator or a receiver that iterator yielded) goes to
    /// <see cref="Faulted"/> with the item.
    /// </summary>
    public static class Dispatcher
    {
        /// <summary>Set by the service runtime: turns an exception into a reply to the item.</summary>
        public static Action<object, Exception> Faulted = delegate(object item, Exception e) { Console.Error.WriteLine(e); };

        static Dispatcher()
        {
            // Unlike the CCR, whose Dispatcher is an instance that runs tasks on threads of its
            // own, this stub's Dispatcher is static, uses the shared thread pool and raises that
            // pool's minimum to 64 worker and 64 I/O threads.
            ThreadPool.SetMinThreads(64, 64);
        }

        /// <summary>Waits for an item on any port of the set and takes it; null after the timeout.</summary>
        public static object Receive(IPortSet portSet, TimeSpan timeout)
        {
            using (SemaphoreSlim signal = new SemaphoreSlim(0))
            {
                DateTime end = DateTime.UtcNow + timeout;
                while (true)
                {
                    foreach (IPort port in portSet.Ports)
                    {
                        object item;
                        if (((ITakeable)port).TryTake(out item))
                            return item;
                    }

                    foreach (IPort port in portSet.Ports)
                        ((IWatchable)port).WhenItem(delegate() { signal.Release(); });
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !signal.Wait(left))
                        return null;
                }
            }
        }

        internal static void Activate(ITask task)
        {
            ReceiverTask receiver = task as ReceiverTask;
            if (receiver == null)
                throw new ArgumentException("cannot activate " + task);
            receiver.Arm(delegate(Func<IEnumerator<ITask>> work, object item)
            {
                Run(work, item, null);
                return true;
            });
        }

        internal static void Run(Func<IEnumerator<ITask>> work, object item, Action done)
        {
            ThreadPool.QueueUserWorkItem(delegate(object unused)
            {
                try
                {
                    RunNow(work, item);
                }
                finally
                {
                    if (done != null)
                        done();
                }
            });
        }

        /// <summary>Runs the work on this thread; an iterator runs to its end.</summary>
        public static void RunNow(Func<IEnumerator<ITask>> work, object item)
        {
            try
            {
                Iterate(work(), item);
            }
            catch (Exception e)
            {
                Faulted(item, e);
            }
        }

        private static void Wait(ITask task, object owner)
        {
            ReceiverTask receiver = task is IPortSet ? new Choice((IPortSet)task) : (ReceiverTask)task;
            Func<IEnumerator<ITask>> fired = null;
            using (ManualResetEventSlim signal = new ManualResetEventSlim())
            {
                receiver.Arm(delegate(Func<IEnumerator<ITask>> work, object item)
                {
                    lock (signal)
                    {
                        if (fired != null)
                            return false;
                        fired = work;
                    }

                    signal.Set();
                    return true;
                });
                // A yielded task holds this pool thread blocked until it fires, unlike the CCR,
                // where an iterator waiting on a yielded task is resumed later without keeping a
                // thread while it waits.
                signal.Wait();
            }

            receiver.Disarm();
            Iterate(fired(), owner);
        }

        /// <summary>Runs an iterator to its end, waiting for each task it yields.</summary>
        private static void Iterate(IEnumerator<ITask> iterator, object owner)
        {
            if (iterator == null)
                return;
            using (iterator)
            {
                while (iterator.MoveNext())
                {
                    if (iterator.Current != null)
                        Wait(iterator.Current, owner);
                }
            }
        }
    }
}
