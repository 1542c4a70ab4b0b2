// Stand-in for FiveM's CitizenFX.Core (see the README): scripts, their events and ticks, run by
// the simulated frames in Simulation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public abstract class BaseScript
    {
        internal bool IsServer;
        readonly List<Func<Task>> tickHandlers = new List<Func<Task>>();
        readonly Dictionary<Func<Task>, Task> runningTicks = new Dictionary<Func<Task>, Task>();

        public EventHandlerDictionary EventHandlers { get; } = new EventHandlerDictionary();

        protected event Func<Task> Tick
        {
            add { tickHandlers.Add(value); }
            remove { tickHandlers.Remove(value); }
        }

        /// <summary>
        /// Completes in the first frame at which the game clock has moved on by this much.
        /// </summary>
        public static Task Delay(int milliseconds = 0)
        {
            return Simulation.Delay(milliseconds);
        }

        /// <summary>
        /// A local event: this side's handlers run at once.
        /// </summary>
        public void TriggerEvent(string eventName, params object[] args)
        {
            Simulation.Record("event " + Simulation.Describe(eventName, args));
            Simulation.Deliver(IsServer, eventName, null, args);
        }

        /// <summary>
        /// Every server event leaves as the player with server id 1 here, whatever the local player
        /// is; in FiveM the server sees the client that actually sent it.
        /// </summary>
        public void TriggerServerEvent(string eventName, params object[] args)
        {
            Simulation.SendToServer(Simulation.LocalServerId, eventName, args);
        }

        /// <summary>
        /// Sends the event to every client.
        /// </summary>
        public void TriggerClientEvent(string eventName, params object[] args)
        {
            Simulation.SendToClients(eventName, args);
        }

        internal void RunTicks()
        {
            foreach (Func<Task> handler in tickHandlers.ToList())
            {
                Task running;
                if (runningTicks.TryGetValue(handler, out running))
                {
                    if (!running.IsCompleted)
                    {
                        continue;
                    }
                    if (running.IsFaulted)
                    {
                        Simulation.Record("error: " + running.Exception.InnerException);
                    }
                }
                runningTicks[handler] = handler();
            }
        }
    }

    public class EventHandlerDictionary
    {
        readonly Dictionary<string, EventHandlerEntry> entries = new Dictionary<string, EventHandlerEntry>();

        public EventHandlerEntry this[string eventName]
        {
            get
            {
                EventHandlerEntry entry;
                if (!entries.TryGetValue(eventName, out entry))
                {
                    entry = entries[eventName] = new EventHandlerEntry();
                }
                return entry;
            }
            set { entries[eventName] = value; }
        }

        internal void Invoke(string eventName, Player source, object[] args)
        {
            EventHandlerEntry entry;
            if (!entries.TryGetValue(eventName, out entry))
            {
                return;
            }
            foreach (Delegate handler in entry.Handlers.ToList())
            {
                Simulation.Run(() =>
                {
                    // A [FromSource] parameter takes the sending player; the others take the
                    // arguments in order, converted as a network round trip would.
                    Queue<object> values = new Queue<object>(args);
                    object[] parameters = handler.Method.GetParameters()
                        .Select(parameter => parameter.IsDefined(typeof(FromSourceAttribute)) ? source : ConvertTo(values.Dequeue(), parameter.ParameterType))
                        .ToArray();
                    try
                    {
                        handler.DynamicInvoke(parameters);
                    }
                    catch (TargetInvocationException exception)
                    {
                        Simulation.Record("error in " + eventName + ": " + exception.InnerException);
                    }
                });
            }
        }

        static object ConvertTo(object value, Type type)
        {
            return type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class EventHandlerEntry
    {
        internal readonly List<Delegate> Handlers = new List<Delegate>();

        /// <summary>
        /// Handlers can only be added in this stub, while FiveM's entry also removes one with -=.
        /// </summary>
        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate handler)
        {
            entry.Handlers.Add(handler);
            return entry;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromSourceAttribute : Attribute
    {
    }

    /// <summary>
    /// A player as the server sees it; Handle is the server id.
    /// </summary>
    public class Player
    {
        internal Player(int serverId)
        {
            Handle = serverId.ToString(CultureInfo.InvariantCulture);
        }

        public string Handle { get; }
    }

    public static class Debug
    {
        public static void WriteLine(string message)
        {
            Simulation.Record(message);
        }
    }
}
