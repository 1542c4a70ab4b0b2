using CitizenFX.Core;
using System;

namespace RefuelingNozzle
{
    /// <summary>
    /// Server script that sends each pump event on to every client with the server id of the
    /// player who sent it, so that every client draws every player's rope and spray.
    /// </summary>
    class Server : BaseScript
    {
        public Server()
        {
            EventHandlers["pump:attachCable"] += new Action<Player, Vector3, int>(AttachCable);
            EventHandlers["pump:detachCable"] += new Action<Player>(DetachCable);
            EventHandlers["pump:triggerSpray"] += new Action<Player, bool, int>(TriggerSpray);
        }

        void AttachCable([FromSource] Player source, Vector3 anchor, int nozzleNetworkId)
        {
            TriggerClientEvent("pump:attachCable", int.Parse(source.Handle), anchor, nozzleNetworkId);
        }

        void DetachCable([FromSource] Player source)
        {
            TriggerClientEvent("pump:detachCable", int.Parse(source.Handle));
        }

        void TriggerSpray([FromSource] Player source, bool trigger, int nozzleNetworkId)
        {
            TriggerClientEvent("pump:triggerSpray", int.Parse(source.Handle), trigger, nozzleNetworkId);
        }
    }
}
