// Plain stand-in for the robotics simulation engine's core (Microsoft.Robotics.Simulation.Engine):
// the global port that inserts and deletes entities, notifications for subscribers named in a
// partner list, and frames that run by themselves on a timer. No renderer, no physics. Not the
// real engine.
namespace Microsoft.Robotics.Simulation.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using Microsoft.Ccr.Core;
    using Microsoft.Dss.ServiceModel.Dssp;
    using Microsoft.Dss.ServiceModel.DsspServiceBase;
    using Microsoft.Robotics.Simulation.Physics;
    using W3C.Soap;

    public class InsertSimulationEntity : Insert<VisualEntity, PortSet<DefaultInsertResponseType, Fault>>
    {
        public InsertSimulationEntity()
        {
        }

        public InsertSimulationEntity(VisualEntity entity)
            : base(entity)
        {
        }
    }

    public class DeleteSimulationEntity : Delete<VisualEntity, PortSet<DefaultDeleteResponseType, Fault>>
    {
        public DeleteSimulationEntity()
        {
        }

        public DeleteSimulationEntity(VisualEntity entity)
            : base(entity)
        {
        }
    }

    /// <summary>The engine's global port, and the port its subscribers get notifications on.</summary>
    public class SimulationEnginePort : PortSet<InsertSimulationEntity, DeleteSimulationEntity>
    {
        public PortSet<DefaultInsertResponseType, Fault> Insert(VisualEntity entity)
        {
            InsertSimulationEntity insert = new InsertSimulationEntity(entity);
            Post(insert);
            return insert.ResponsePort;
        }

        /// <summary>
        /// Registers the notification port for inserts and deletes of entities named by a partner
        /// of the list (the partner's name or the last segment of its service).
        /// </summary>
        public void Subscribe(IEnumerable<PartnerType> partnerList, SimulationEnginePort notificationPort)
        {
            SimulationEngine.AddSubscriber(partnerList, notificationPort);
        }
    }

    public partial class SimulationEngine
    {
        private const int FrameIntervalMilliseconds = 50;

        private static readonly object _lock = new object();
        private static readonly List<VisualEntity> _entities = new List<VisualEntity>();
        private static readonly List<KeyValuePair<List<string>, SimulationEnginePort>> _subscribers = new List<KeyValuePair<List<string>, SimulationEnginePort>>();
        private static readonly HashSet<VisualEntity> _failing = new HashSet<VisualEntity>();
        private static readonly PhysicsEngine _physicsEngine = new PhysicsEngine();
        private static readonly CameraEntity _mainCamera = new CameraEntity();
        private static Thread _frames;
        private static long _frameCount;

        public static readonly SimulationEnginePort GlobalInstancePort = new SimulationEnginePort();

        internal static readonly Port<ITask> DeferredTasks = new Port<ITask>();

        static SimulationEngine()
        {
            Arbiter.Activate(
                Arbiter.Receive<InsertSimulationEntity>(true, GlobalInstancePort, InsertHandler),
                Arbiter.Receive<DeleteSimulationEntity>(true, GlobalInstancePort, DeleteHandler));
        }

        /// <summary>The recording physics engine that every entity is initialized with.</summary>
        public static PhysicsEngine PhysicsEngine
        {
            get { return _physicsEngine; }
        }

        public static CameraEntity MainCamera
        {
            get { return _mainCamera; }
        }

        /// <summary>The number of frames run so far.</summary>
        public static long FrameCount
        {
            get { return Interlocked.Read(ref _frameCount); }
        }

        /// <summary>The entities inserted through the global port (not their children).</summary>
        public static VisualEntity[] Entities
        {
            get { lock (_lock) return _entities.ToArray(); }
        }

        /// <summary>The entity of that name, searched through the whole tree; null if none.</summary>
        public static VisualEntity FindEntity(string name)
        {
            lock (_lock)
            {
                foreach (VisualEntity entity in Tree(_entities))
                {
                    if (entity.State.Name == name)
                        return entity;
                }
            }

            return null;
        }

        /// <summary>The entities and all their descendants, parents first.</summary>
        internal static List<VisualEntity> Tree(IEnumerable<VisualEntity> roots)
        {
            List<VisualEntity> all = new List<VisualEntity>();
            foreach (VisualEntity root in roots)
            {
                all.Add(root);
                all.AddRange(Tree(root.Children));
            }

            return all;
        }

        internal static void InitializeTree(VisualEntity entity)
        {
            lock (_lock)
            {
                // Entities get a null graphics device here, while the real engine passes its XNA
                // GraphicsDevice, so an Initialize override that uses the device meets null in
                // this stub.
                entity.Initialize(null, _physicsEngine);
                entity.IsInitialized = true;
                foreach (VisualEntity child in entity.Children)
                {
                    if (!child.IsInitialized)
                        InitializeTree(child);
                }
            }
        }

        internal static void AddSubscriber(IEnumerable<PartnerType> partnerList, SimulationEnginePort notificationPort)
        {
            List<string> names = new List<string>();
            foreach (PartnerType partner in partnerList)
            {
                if (!string.IsNullOrEmpty(partner.Name))
                    names.Add(partner.Name);
                if (!string.IsNullOrEmpty(partner.Service))
                {
                    string service = partner.Service.TrimEnd('/');
                    names.Add(Uri.UnescapeDataString(service.Substring(service.LastIndexOf('/') + 1)));
                }
            }

            lock (_lock)
                _subscribers.Add(new KeyValuePair<List<string>, SimulationEnginePort>(names, notificationPort));
        }

        private static List<SimulationEnginePort> SubscribersOf(VisualEntity entity)
        {
            List<SimulationEnginePort> ports = new List<SimulationEnginePort>();
            foreach (KeyValuePair<List<string>, SimulationEnginePort> subscriber in _subscribers)
            {
                if (subscriber.Key.Exists(delegate(string name) { return string.Equals(name, entity.State.Name, StringComparison.OrdinalIgnoreCase); }))
                    ports.Add(subscriber.Value);
            }

            return ports;
        }

        private static void InsertHandler(InsertSimulationEntity insert)
        {
            VisualEntity entity = insert.Body;
            List<SimulationEnginePort> subscribers;
            lock (_lock)
            {
                string error = null;
                if (entity == null)
                    error = "No entity to insert";
                else if (entity.IsInitialized || (entity.State.Name != null && FindEntity(entity.State.Name) != null))
                    error = "An entity named " + entity.State.Name + " is already in the simulation";
                if (error == null)
                {
                    _entities.Add(entity);
                    try
                    {
                        InitializeTree(entity);
                    }
                    catch (Exception e)
                    {
                        _entities.Remove(entity);
                        error = "Initializing " + entity.State.Name + " failed: " + e.Message;
                    }
                }

                if (error != null)
                {
                    Fault fault = new Fault();
                    fault.Reason = error;
                    insert.ResponsePort.Post(fault);
                    return;
                }

                subscribers = SubscribersOf(entity);
                // The frame thread starts only after the first successful insert, so no frame runs
                // and no deferred task is taken before then; the real engine runs frames from its
                // start, with or without entities.
                if (_frames == null)
                {
                    _frames = new Thread(RunFrames);
                    _frames.IsBackground = true;
                    _frames.Name = "simulation frames";
                    _frames.Start();
                }
            }

            insert.ResponsePort.Post(DefaultInsertResponseType.Instance);
            foreach (SimulationEnginePort port in subscribers)
                port.Post(new InsertSimulationEntity(entity));
        }

        private static void DeleteHandler(DeleteSimulationEntity delete)
        {
            VisualEntity entity;
            List<SimulationEnginePort> subscribers;
            lock (_lock)
            {
                entity = _entities.Find(delegate(VisualEntity e) { return ReferenceEquals(e, delete.Body); });
                if (entity == null && delete.Body != null && delete.Body.State.Name != null)
                    entity = _entities.Find(delegate(VisualEntity e) { return e.State.Name == delete.Body.State.Name; });
                if (entity == null)
                {
                    Fault fault = new Fault();
                    fault.Reason = "No entity " + (delete.Body == null ? null : delete.Body.State.Name) + " in the simulation";
                    delete.ResponsePort.Post(fault);
                    return;
                }

                _entities.Remove(entity);
                List<VisualEntity> removed = Tree(new VisualEntity[] { entity });
                foreach (VisualEntity e in removed)
                {
                    e.IsInitialized = false;
                    _failing.Remove(e);
                }

                _physicsEngine.DeleteEntities(removed);
                subscribers = SubscribersOf(entity);
            }

            delete.ResponsePort.Post(DefaultDeleteResponseType.Instance);
            foreach (SimulationEnginePort port in subscribers)
                port.Post(new DeleteSimulationEntity(entity));
        }

        /// <summary>
        /// Frames come from a timer here. The thread sleeps 50 ms, so ElapsedTime is about 0.05 s
        /// plus the time the previous frame took, and each frame only runs deferred tasks and
        /// updates the entities. The real engine also steps its physics and renders every frame.
        /// </summary>
        private static void RunFrames()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                Thread.Sleep(FrameIntervalMilliseconds);
                double now = clock.Elapsed.TotalSeconds;
                FrameUpdate update = new FrameUpdate();
                update.ElapsedTime = now - last;
                update.ApplicationTime = now;
                last = now;
                lock (_lock)
                {
                    ITask task;
                    while (DeferredTasks.Test(out task))
                        RunTask(task);
                    foreach (VisualEntity entity in _entities.ToArray())
                    {
                        try
                        {
                            entity.Update(update);
                        }
                        catch (Exception e)
                        {
                            if (_failing.Add(entity))
                                DsspServiceBase.Log("ERROR simulation engine: updating " + entity.State.Name + " failed: " + e);
                        }
                    }

                    Interlocked.Increment(ref _frameCount);
                }
            }
        }

        /// <summary>Runs a deferred task on the frame thread (other receivers are activated as usual).</summary>
        private static void RunTask(ITask task)
        {
            if (task.GetType().IsGenericType && task.GetType().GetGenericTypeDefinition() == typeof(Task<>))
                Dispatcher.RunNow(delegate() { return Yield(task); }, task);
            else
                Arbiter.Activate(task);
        }

        private static IEnumerator<ITask> Yield(ITask task)
        {
            yield return task;
        }
    }
}
