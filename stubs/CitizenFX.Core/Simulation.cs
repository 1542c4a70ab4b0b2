// Stand-in for FiveM's CitizenFX.Core (see the README): the small simulated world that the
// stand-in's natives act on, and the frames that run the scripts on one thread. stubs/Host and the
// tests drive it; a real server has the game and FiveM in its place.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CitizenFX.Core.Native;

namespace CitizenFX.Core
{
    public class SimulatedEntity
    {
        public int Handle;
        public string Kind;
        public int ModelHash;
        public Vector3 OwnPosition;
        /// <summary>
        /// Pitch, roll and heading in degrees; offsets turn with the heading (Z) alone.
        /// </summary>
        public Vector3 Rotation;
        public bool IsDead;
        public int NetworkId;
        public float Fuel = 50f;
        /// <summary>
        /// Named bones in the entity's own space; a bone's index is its place in this list.
        /// </summary>
        public List<KeyValuePair<string, Vector3>> Bones = new List<KeyValuePair<string, Vector3>>();
        public int AttachedTo;
        public Vector3 AttachOffset;
        public bool MarkedForDeletion;
        public Dictionary<string, bool> Flags = new Dictionary<string, bool>();
        public HashSet<uint> Weapons = new HashSet<uint> { (uint)WeaponHash.Unarmed };
        public uint CurrentWeapon = (uint)WeaponHash.Unarmed;
    }

    public class SimulatedRope
    {
        public int Id;
        public Vector3 Position;
        public float Length;
        public int FirstEntity;
        public int SecondEntity;
    }

    public static class Simulation
    {
        public const int FrameMilliseconds = 10;
        public const int LocalServerId = 1;

        public static int GameTime;
        public static string ResourceFolder;
        public static string ResourceName;
        public static int LocalPed;
        /// <summary>
        /// Server ids of the players this client knows; a player's id is its place in this list.
        /// </summary>
        public static List<int> PlayerServerIds;
        public static Dictionary<int, SimulatedEntity> Entities;
        public static Dictionary<int, SimulatedRope> Ropes;
        /// <summary>
        /// Looped particle handle mapped to its effect name and the entity it plays on.
        /// </summary>
        public static Dictionary<int, KeyValuePair<string, int>> Particles;
        /// <summary>
        /// What the scripts did, one readable line a thing; the host prints and clears it.
        /// </summary>
        public static List<string> Log = new List<string>();

        internal static List<BaseScript> Scripts;
        internal static HashSet<int> JustPressedControls;
        internal static HashSet<int> JustReleasedControls;
        internal static HashSet<int> DisabledControls;
        internal static HashSet<int> LoadedModels;
        internal static HashSet<string> LoadedAssets;
        internal static Dictionary<int, string> ModelNames = new Dictionary<int, string>();
        internal static bool RopeTexturesLoaded;
        internal static int NextHandle;
        internal static int NextNetworkId;

        static List<Action> pendingInput;
        static List<Action> eventsInFlight;
        static List<KeyValuePair<int, TaskCompletionSource<bool>>> delays;
        static readonly FrameContext context = new FrameContext();

        public static void Reset(string resourceFolder)
        {
            GameTime = 0;
            ResourceFolder = Path.GetFullPath(resourceFolder).TrimEnd(Path.DirectorySeparatorChar);
            ResourceName = Path.GetFileName(ResourceFolder);
            PlayerServerIds = new List<int> { LocalServerId };
            Entities = new Dictionary<int, SimulatedEntity>();
            Ropes = new Dictionary<int, SimulatedRope>();
            Particles = new Dictionary<int, KeyValuePair<string, int>>();
            Log.Clear();
            Scripts = new List<BaseScript>();
            JustPressedControls = new HashSet<int>();
            JustReleasedControls = new HashSet<int>();
            DisabledControls = new HashSet<int>();
            LoadedModels = new HashSet<int>();
            LoadedAssets = new HashSet<string>();
            RopeTexturesLoaded = false;
            NextHandle = 0;
            NextNetworkId = 0;
            pendingInput = new List<Action>();
            eventsInFlight = new List<Action>();
            delays = new List<KeyValuePair<int, TaskCompletionSource<bool>>>();
            LocalPed = Spawn("ped", "mp_m_freemode_01", Vector3.Zero, 0f).Handle;
        }

        /// <summary>
        /// Creates every BaseScript in the assembly, as FiveM does when it loads a script.
        /// </summary>
        public static void LoadScripts(Assembly assembly, bool isServer)
        {
            foreach (Type type in assembly.GetTypes().Where(type => typeof(BaseScript).IsAssignableFrom(type) && !type.IsAbstract))
            {
                Run(() =>
                {
                    BaseScript script = (BaseScript)Activator.CreateInstance(type);
                    script.IsServer = isServer;
                    Scripts.Add(script);
                });
            }
        }

        /// <summary>
        /// A networked entity of kind "ped", "vehicle" or "object", as the world or another client
        /// would create it.
        /// </summary>
        public static SimulatedEntity Spawn(string kind, string model, Vector3 position, float heading)
        {
            SimulatedEntity entity = Create(kind, API.GetHashKey(model), position, true);
            entity.Rotation = new Vector3(0f, 0f, heading);
            return entity;
        }

        internal static SimulatedEntity Create(string kind, int modelHash, Vector3 position, bool networked)
        {
            SimulatedEntity entity = new SimulatedEntity { Handle = ++NextHandle, Kind = kind, ModelHash = modelHash, OwnPosition = position };
            if (networked)
            {
                entity.NetworkId = ++NextNetworkId;
            }
            Entities[entity.Handle] = entity;
            return entity;
        }

        public static SimulatedEntity Find(int handle)
        {
            SimulatedEntity entity;
            return Entities.TryGetValue(handle, out entity) ? entity : null;
        }

        public static Vector3 PositionOf(SimulatedEntity entity)
        {
            SimulatedEntity parent = Find(entity.AttachedTo);
            // Every bone of the parent stands at its origin, so only the offset counts.
            return parent == null ? entity.OwnPosition : OffsetToWorld(parent, entity.AttachOffset);
        }

        public static Vector3 OffsetToWorld(SimulatedEntity entity, Vector3 offset)
        {
            double heading = entity.Rotation.Z * Math.PI / 180.0;
            float cos = (float)Math.Cos(heading), sin = (float)Math.Sin(heading);
            return PositionOf(entity) + new Vector3(offset.X * cos - offset.Y * sin, offset.X * sin + offset.Y * cos, offset.Z);
        }

        public static Vector3 WorldToOffset(SimulatedEntity entity, Vector3 position)
        {
            double heading = entity.Rotation.Z * Math.PI / 180.0;
            float cos = (float)Math.Cos(heading), sin = (float)Math.Sin(heading);
            Vector3 difference = position - PositionOf(entity);
            return new Vector3(difference.X * cos + difference.Y * sin, -difference.X * sin + difference.Y * cos, difference.Z);
        }

        public static void Detach(int handle)
        {
            SimulatedEntity entity = Find(handle);
            if (entity != null && entity.AttachedTo != 0)
            {
                entity.OwnPosition = PositionOf(entity);
                entity.AttachedTo = 0;
                Record("entity " + handle + " detached at " + entity.OwnPosition);
            }
        }

        public static void Delete(int handle)
        {
            if (Entities.ContainsKey(handle))
            {
                foreach (SimulatedEntity child in Entities.Values.Where(child => child.AttachedTo == handle).ToList())
                {
                    Detach(child.Handle);
                }
                Entities.Remove(handle);
                Record("entity " + handle + " deleted");
            }
        }

        public static string NameOf(int modelHash)
        {
            string name;
            return ModelNames.TryGetValue(modelHash, out name) ? name : modelHash.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The control is just pressed in the next frame and just released in the one after.
        /// </summary>
        public static void Press(int control)
        {
            pendingInput.Add(() =>
            {
                SetControl(control, true);
                pendingInput.Add(() => SetControl(control, false));
            });
        }

        public static void SetControlLater(int control, bool down)
        {
            pendingInput.Add(() => SetControl(control, down));
        }

        static void SetControl(int control, bool down)
        {
            (down ? JustPressedControls : JustReleasedControls).Add(control);
        }

        /// <summary>
        /// A server event from the client of the player with that server id.
        /// </summary>
        public static void SendToServer(int serverId, string eventName, object[] args)
        {
            Record("client " + serverId + " -> server: " + Describe(eventName, args));
            eventsInFlight.Add(() => Deliver(true, eventName, new Player(serverId), args));
        }

        public static void SendToClients(string eventName, object[] args)
        {
            Record("server -> clients: " + Describe(eventName, args));
            eventsInFlight.Add(() => Deliver(false, eventName, null, args));
        }

        internal static void Deliver(bool toServer, string eventName, Player source, object[] args)
        {
            foreach (BaseScript script in Scripts.Where(script => script.IsServer == toServer).ToList())
            {
                script.EventHandlers.Invoke(eventName, source, args);
            }
        }

        internal static string Describe(string eventName, object[] args)
        {
            return string.Join(" ", new[] { eventName }.Concat(args.Select(arg => Convert.ToString(arg, CultureInfo.InvariantCulture))));
        }

        internal static Task Delay(int milliseconds)
        {
            TaskCompletionSource<bool> source = new TaskCompletionSource<bool>();
            delays.Add(new KeyValuePair<int, TaskCompletionSource<bool>>(GameTime + milliseconds, source));
            return source.Task;
        }

        public static void Wait(int milliseconds)
        {
            for (int waited = 0; waited < milliseconds; waited += FrameMilliseconds)
            {
                Frame();
            }
        }

        /// <summary>
        /// One frame: input, the network events sent in the last frame, due delays, then the tick
        /// handlers whose last run has finished.
        /// </summary>
        public static void Frame()
        {
            Run(() =>
            {
                GameTime += FrameMilliseconds;
                JustPressedControls.Clear();
                JustReleasedControls.Clear();
                DisabledControls.Clear();
                RunAll(ref pendingInput);
                RunAll(ref eventsInFlight);
                context.Drain();
                foreach (KeyValuePair<int, TaskCompletionSource<bool>> delay in delays.Where(delay => delay.Key <= GameTime).ToList())
                {
                    delays.Remove(delay);
                    delay.Value.SetResult(true);
                }
                context.Drain();
                foreach (BaseScript script in Scripts.ToList())
                {
                    script.RunTicks();
                    context.Drain();
                }
            });
        }

        static void RunAll(ref List<Action> actions)
        {
            // Whatever these actions queue goes to the next frame.
            List<Action> now = actions;
            actions = new List<Action>();
            foreach (Action action in now)
            {
                action();
            }
        }

        /// <summary>
        /// Runs script code on this thread with the frame's context, so that async continuations
        /// come back inside a frame; an exception is printed, not swallowed.
        /// </summary>
        public static void Run(Action action)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                action();
                context.Drain();
            }
            catch (Exception exception)
            {
                Record("error: " + exception);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        public static void Record(string line)
        {
            Log.Add(line);
        }

        class FrameContext : SynchronizationContext
        {
            readonly Queue<KeyValuePair<SendOrPostCallback, object>> queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(callback, state));
            }

            public void Drain()
            {
                while (queue.Count > 0)
                {
                    KeyValuePair<SendOrPostCallback, object> work = queue.Dequeue();
                    try
                    {
                        work.Key(work.Value);
                    }
                    catch (Exception exception)
                    {
                        Record("error: " + exception);
                    }
                }
            }
        }
    }
}
