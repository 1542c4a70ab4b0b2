/*
 * Lets the local player take a fuel nozzle from a nearby fuel-pump prop, carry it on a rope, mount
 * it on a vehicle's fuel cap, spray fuel and put it back, and draws the ropes and spray of every
 * other player from network events. On pickup, CreateHandPump spawns a networked nozzle and sends
 * "pump:attachCable" with its network id. The "pump:attachCable" handler then builds an ACable
 * from the pump to that nozzle and, for the local owner only, sets CurrentHandPumpId and puts the
 * nozzle in the ped's hand. OnTick uses CurrentHandPumpId, CurrentPumpPosition and PlayerPumps to
 * decide each frame which prompt to show and which step a key release runs. UpdateRopes advances
 * every cable about twice a second.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RefuelingNozzle
{
    /// <summary>
    /// Client script holding the local player's nozzle state plus the cables and spray effects of
    /// all players, keyed by server id; the constructor runs once on load and the two Tick handlers
    /// then repeat.
    /// </summary>
    class Engine : BaseScript
    {
        /// <summary>
        /// Disposed at the end of the constructor, so every setting has to be read there and
        /// nowhere else.
        /// </summary>
        SectionScript config = new SectionScript("settings.ini", true);

        /// <summary>
        /// These three are static and are overwritten from the [FuelTank] section; each new ACable
        /// receives their current values.
        /// </summary>
        public static float RefuelingRopeLength = 3.5f;
        public static float RefuelingRopeMaxLength = 7f;
        public static bool RefuelExplodeAfterRopeBreak = false;

        /// <summary>
        /// Local entity handle of the nozzle the local player holds or has mounted; 0 means no
        /// nozzle and sends OnTick into its pickup branch. It only becomes non-zero in
        /// CreatePlayerPumpCable, once the attach event for this player has come back.
        /// </summary>
        public int CurrentHandPumpId = 0;
        /// <summary>
        /// Keeps the nozzle handle after DeleteHandPump has cleared CurrentHandPumpId, so
        /// DeletePlayerPumpCable can still detach and delete the object when the detach event
        /// arrives.
        /// </summary>
        public int TempPumpId = 0;
        /// <summary>
        /// Network id of the nozzle created in CreateHandPump, sent with a spray start so other
        /// clients can look up the same object.
        /// </summary>
        public int CurrentHandPumpNetId = 0;
        /// <summary>
        /// World position of the fuel cap the nozzle is mounted on; Vector3.Zero means the nozzle
        /// is in the hand rather than on a vehicle, and OnTick branches on exactly that.
        /// </summary>
        public Vector3 CurrentPumpPosition = Vector3.Zero;
        /// <summary>
        /// Position of the pump prop the nozzle was taken from; OnTick offers to put the nozzle
        /// back only within 2 m of it.
        /// </summary>
        public Vector3 CurrentPumpTankPosition = Vector3.Zero;
        /// <summary>
        /// One cable per player server id; an entry for CurrentServerID tells OnTick that the local
        /// cable exists and the nozzle may be used.
        /// </summary>
        Dictionary<int, ACable> PlayerPumps = new Dictionary<int, ACable>();
        /// <summary>
        /// Looped particle handle per player server id, so a later stop can end the right effect.
        /// </summary>
        Dictionary<int, int> PlayerParticles = new Dictionary<int, int>();
        /// <summary>
        /// Spray starts and stops per player server id. A start that is still waiting when the
        /// count moves on has been stopped or replaced, and starts no effect.
        /// </summary>
        Dictionary<int, int> ParticleRequests = new Dictionary<int, int>();
        /// <summary>
        /// Model hash of a pump prop mapped to the height above the prop origin where its cable
        /// starts; the keys are also the only props FindNearestFuelPump treats as pumps.
        /// </summary>
        Dictionary<int, float> TankModels = new Dictionary<int, float>();
        /// <summary>
        /// Model hash of a vehicle mapped to two vehicle-local fuel-cap offsets; the first is used
        /// with toRight false, the second with toRight true.
        /// </summary>
        Dictionary<int, Tuple<Vector3, Vector3>> FuelCapOffsets = new Dictionary<int, Tuple<Vector3, Vector3>>();

        /// <summary>
        /// Prompt texts; these initial values are replaced in the constructor by the [Locales]
        /// entries or by the defaults given there.
        /// </summary>
        public string DismountFuelPump = "[~r~E~w~] Dismount Fuel Pump";
        public string DropNozzle = "Press ~r~E~w~ To Drop The Nozzle";
        public string MountFuelPump = "[~r~E~w~] Mount Fuel Pump";
        public string PlaceFuelPump = "[~r~E~w~] Place Fuel Pump";
        public string PickupFuelPump = "[~g~E~w~] Pickup Fuel Pump";
        public string VehicleTankFull = "~g~Tank Full";

        /// <summary>
        /// Control index checked with IsControlJustReleased on pad 0, so every interaction fires
        /// when the key is released, not when it is pressed.
        /// </summary>
        public int InteractionKey = 38;
        /// <summary>
        /// Set while the local spray control is held; mount, place and death use it to decide
        /// whether a spray stop must be sent first.
        /// </summary>
        public bool isSpraying = false;
        public bool UnarmPedWhenHoldingNozzle = true;
        /// <summary>
        /// Milliseconds OnTick waits after dismounting, which stops the same release from being
        /// read again at once.
        /// </summary>
        public int WaitTimeAfterRefuel = 3000;
        /// <summary>
        /// When true, a held nozzle with an existing cable can spray through control 24 even while
        /// it is not mounted.
        /// </summary>
        public bool CanUseNozzleDetached = false;

        /// <summary>
        /// Local player's server id, compared against the ids carried by the pump events.
        /// </summary>
        public int CurrentServerID = 0;

        /// <summary>
        /// Nearest pump prop and its distance; when no pump is within 2 m the prop has handle 0.
        /// The constructor sets it before the first tick, so OnTick can read Item1 without a null
        /// check.
        /// </summary>
        public Tuple<Prop, float> CurrentPumpData = null;

        public Engine() 
        {
            // Section names are passed with their brackets, matching how the ini reader keys them.
            InteractionKey = config.GetValue<int>("[Info]", "InteractionKey", 38);
            UnarmPedWhenHoldingNozzle = config.GetValue<bool>("[Info]", "UnarmPedWhenHoldingNozzle", true);
            WaitTimeAfterRefuel = config.GetValue<int>("[Info]", "WaitTimeAfterRefuel", 500);
            CanUseNozzleDetached = config.GetValue<bool>("[Info]", "CanUseNozzleDetached", false);

            DismountFuelPump = config.GetValue<string>("[Locales]", "DismountFuelPump", "[~r~E~w~] Dismount Fuel Pump");
            DropNozzle = config.GetValue<string>("[Locales]", "DropNozzle", "Press ~r~E~w~ To Drop The Nozzle");
            MountFuelPump = config.GetValue<string>("[Locales]", "MountFuelPump", "[~g~E~w~] Mount Fuel Pump");
            PlaceFuelPump = config.GetValue<string>("[Locales]", "PlaceFuelPump", "[~r~E~w~] Place Fuel Pump");
            PickupFuelPump = config.GetValue<string>("[Locales]", "PickupFuelPump", "[~g~E~w~] Pickup Fuel Pump");
            VehicleTankFull = config.GetValue<string>("[Locales]", "VehicleTankFull", "~g~Tank Full");

            RefuelingRopeLength = config.GetValue<float>("[FuelTank]", "RopeLength", 3.5f);
            RefuelingRopeMaxLength = config.GetValue<float>("[FuelTank]", "RopeMaxLength", 7f);
            RefuelExplodeAfterRopeBreak = config.GetValue<bool>("[FuelTank]", "ExplodeAfterRopeBreak", false);

            // The two model lists are read from raw sections because their keys are model names
            // rather than fixed setting names.
            foreach (var section in config.GetAllSections())
            {
                if (section.Item1 == "[FuelTankModels]")
                {
                    foreach (var pair in section.Item2)
                    {
                        // Hashing the model name yields the same value GetEntityModel and
                        // Model.Hash return, and those are what the lookups later use.
                        int hash = API.GetHashKey(pair.Key);
                        // Parsed with float.Parse, so a non-numeric value throws out of the
                        // constructor instead of being skipped. A value of "1.2" makes the cable
                        // start 1.2 above the prop origin.
                        float tankPos = float.Parse(pair.Value);

                        // Assigning by indexer means a later entry for the same model replaces the
                        // earlier one.
                        TankModels[hash] = tankPos;
                    }
                }

                if (section.Item1 == "[FuelCapOffsets]")
                {
                    foreach (var pair in section.Item2)
                    {
                        int hash = API.GetHashKey(pair.Key);
                        // The value must be six comma-separated floats "x,y,z,x2,y2,z2";
                        // "0.5,-1.2,0.3,-0.5,-1.2,0.3" stores (0.5,-1.2,0.3) as the first offset
                        // and (-0.5,-1.2,0.3) as the second. Any other count, or any part that
                        // fails to parse, silently leaves the model out, so it falls back to the
                        // bone or wheel positions.
                        string[] args = pair.Value.Split(new char[] { ',' });

                        if (args.Length == 6)
                        {
                            if (float.TryParse(args[0], out float offX))
                            {
                                if (float.TryParse(args[1], out float offY))
                                {
                                    if (float.TryParse(args[2], out float offZ))
                                    {
                                        if (float.TryParse(args[3], out float offX2))
                                        {
                                            if (float.TryParse(args[4], out float offY2))
                                            {
                                                if (float.TryParse(args[5], out float offZ2))
                                                {
                                                    FuelCapOffsets[hash] = new Tuple<Vector3, Vector3>(new Vector3(offX, offY, offZ), new Vector3(offX2, offY2, offZ2));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // id is the server id of the nozzle's owner, position is where the cable starts, and
            // pump is the nozzle's network id.
            EventHandlers["pump:attachCable"] += new Action<int, Vector3, int>((id, position, pump) =>
            {
                CreatePlayerPumpCable(id, position, pump);
            });

            EventHandlers["pump:detachCable"] += new Action<int>((id) =>
            {
                DeletePlayerPumpCable(id);
            });

            // A start carries the nozzle's network id; a stop carries 0 and only ends the effect
            // for that player.
            EventHandlers["pump:triggerSpray"] += new Action<int, bool, int>((id, trigger, pump) =>
            {
                if (trigger)
                {
                    StartPlayerParticles(id, pump);
                }
                else
                {
                    StopPlayerParticles(id);
                }
            });

            CurrentServerID = API.GetPlayerServerId(API.PlayerId());
            Debug.WriteLine("Thanks for using Refueling Nozzles By CallaVik!");
            config.Dispose();
            // Must run after TankModels is filled, because only those models count as pumps.
            CurrentPumpData = FindNearestFuelPump();
            // Two separate tick handlers, so the 500 ms delay in UpdateRopes does not slow the
            // per-frame input handling in OnTick.
            Tick += OnTick;
            Tick += UpdateRopes;
        }

        /// <summary>
        /// Runs roughly every 500 ms: advances each player's cable and, while the local player
        /// holds nothing, refreshes the nearest pump OnTick will offer.
        /// </summary>
        async Task UpdateRopes()
        {
            // Iterates over a copy, so a cable whose detach handler removes it from PlayerPumps
            // does not break the loop.
            foreach (var pump in PlayerPumps.ToArray())
            {
                pump.Value.Update();
            }

            // The world-wide prop scan happens only while no nozzle is held, since the pickup
            // prompt is the only thing that reads the result.
            if (CurrentHandPumpId == 0)
            {
                CurrentPumpData = FindNearestFuelPump();
            }

            await Delay(500);
        }

        /// <summary>
        /// Per-frame state machine for the local player, on foot and outside a vehicle. With no
        /// nozzle it offers pickup. With a nozzle in hand it offers spray, mount, put back or drop.
        /// With the nozzle on a vehicle it offers dismount. Branches with nothing to show wait 500
        /// ms.
        /// </summary>
        async Task OnTick()
        {
            Ped playerPed = Game.PlayerPed;

            if (playerPed.CurrentVehicle == null && playerPed.IsOnFoot)
            {
                if (CurrentHandPumpId != 0)
                {
                    // The nozzle object has vanished, so the refuel is stopped and the local state
                    // cleared without sending any server event.
                    if (!API.DoesEntityExist(CurrentHandPumpId))
                    {
                        TriggerEvent("fuel:stopRefuelFromPump");
                        CurrentHandPumpId = 0;
                        CurrentPumpPosition = Vector3.Zero;
                    }
                    else
                    {
                        // Attached means either in the hand or on a vehicle; a nozzle that is no
                        // longer attached to anything goes to the else branch below and is
                        // returned.
                        if (API.IsEntityAttached(CurrentHandPumpId))
                        {
                            if (playerPed.IsAlive)
                            {
                                if (CurrentPumpPosition != Vector3.Zero)
                                {
                                    // Mounted state: dismount is offered only within 1 m of the
                                    // nozzle itself.
                                    Vector3 pumpPos = API.GetEntityCoords(CurrentHandPumpId, true);

                                    if ((pumpPos - playerPed.Position).Length() < 1.0f)
                                    {
                                        DrawText3D(pumpPos.X, pumpPos.Y, pumpPos.Z, DismountFuelPump);

                                        if (API.IsControlJustReleased(0, InteractionKey))
                                        {
                                            TriggerEvent("fuel:stopRefuelFromPump");
                                            // The refuel is stopped before the nozzle returns to
                                            // the hand, so fueling ends as soon as it leaves the
                                            // cap.
                                            DetachHandPump();
                                            await Delay(WaitTimeAfterRefuel);
                                        }
                                    }
                                    else
                                    {
                                        await Delay(500);
                                    }
                                }
                                else
                                {
                                    // Hand-held state: these controls are disabled every frame
                                    // because the disable only lasts one frame; control 23 is
                                    // blocked whether or not the ped is unarmed.
                                    if (UnarmPedWhenHoldingNozzle)
                                    {
                                        playerPed.Weapons.Select(WeaponHash.Unarmed);
                                        API.DisableControlAction(0, 24, true);
                                        API.DisableControlAction(0, 25, true);
                                    }

                                    API.DisableControlAction(0, 23, true);

                                    Vector3 pumpPos = CurrentPumpTankPosition;
                                    Vector3 pedPos = playerPed.Position;

                                    // No cable is registered for this player, either because the
                                    // attach event has not come back or because the cable was
                                    // removed, so the only option is to drop the nozzle.
                                    if (!PlayerPumps.ContainsKey(CurrentServerID))
                                    {
                                        Screen.ShowSubtitle(DropNozzle, 2500);

                                        if (API.IsControlJustReleased(0, InteractionKey))
                                        {
                                            // DropHandPump sends no server event; this path is
                                            // used only when no cable entry exists for the local
                                            // player.
                                            DropHandPump();
                                        }
                                    }
                                    else
                                    {
                                        if (CanUseNozzleDetached)
                                        {
                                            API.DisableControlAction(0, 24, true);

                                            if (API.IsDisabledControlJustPressed(0, 24))
                                            {
                                                // The start sends the network id so every client can
                                                // attach the effect to the same nozzle; the stop
                                                // sends 0.
                                                TriggerServerEvent("pump:triggerSpray", true, CurrentHandPumpNetId);
                                                isSpraying = true;
                                            }
                                            else if (API.IsDisabledControlJustReleased(0, 24))
                                            {
                                                TriggerServerEvent("pump:triggerSpray", false, 0);
                                                isSpraying = false;
                                            }
                                        }

                                        // Item1 is null unless a locally controlled vehicle within
                                        // 5 m has a fuel cap within 1 m of the player.
                                        Tuple<Vehicle, Vector3, bool> fuelCap = GetNearestFuelCap();

                                        // Near the pump, the closer target wins: a cap 0.8 m away
                                        // against a pump 1.5 m away offers mounting, while a cap
                                        // 0.9 m away against a pump 0.6 m away offers putting the
                                        // nozzle back.
                                        if ((pumpPos - pedPos).Length() < 2.0f)
                                        {
                                            if (fuelCap.Item1 != null)
                                            {
                                                float currentFuel = API.GetVehicleFuelLevel(fuelCap.Item1.Handle);

                                                if ((fuelCap.Item2 - pedPos).Length() < (pumpPos - pedPos).Length())
                                                {
                                                    // At or above 100 fuel only the full notice is
                                                    // drawn, and the key does nothing.
                                                    if (currentFuel >= 100.0f)
                                                    {
                                                        DrawText3D(fuelCap.Item2.X, fuelCap.Item2.Y, fuelCap.Item2.Z, VehicleTankFull);
                                                    }
                                                    else
                                                    {
                                                        DrawText3D(fuelCap.Item2.X, fuelCap.Item2.Y, fuelCap.Item2.Z, MountFuelPump);

                                                        if (API.IsControlJustReleased(0, InteractionKey))
                                                        {
                                                            // The spray is stopped for everyone before the
                                                            // nozzle goes onto the vehicle.
                                                            if (isSpraying)
                                                            {
                                                                TriggerServerEvent("pump:triggerSpray", false, 0);
                                                            }

                                                            // AttachHandPump sets CurrentPumpPosition, which
                                                            // sends the next tick into the mounted branch; the
                                                            // fuel event then receives the ped and vehicle
                                                            // handles.
                                                            AttachHandPump(fuelCap.Item1, fuelCap.Item2, fuelCap.Item3);
                                                            TriggerEvent("fuel:refuelFromPump", playerPed.Handle, fuelCap.Item1.Handle);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Putting the nozzle back only asks the server to
                                                    // detach; the object itself is deleted later, when
                                                    // the detach event reaches DeletePlayerPumpCable.
                                                    DrawText3D(pumpPos.X, pumpPos.Y, pumpPos.Z + 1.2f, PlaceFuelPump);

                                                    if (API.IsControlJustReleased(0, InteractionKey))
                                                    {
                                                        if (isSpraying)
                                                        {
                                                            TriggerServerEvent("pump:triggerSpray", false, 0);
                                                        }

                                                        DeleteHandPump();
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                DrawText3D(pumpPos.X, pumpPos.Y, pumpPos.Z + 1.2f, PlaceFuelPump);

                                                if (API.IsControlJustReleased(0, InteractionKey))
                                                {
                                                    if (isSpraying)
                                                    {
                                                        TriggerServerEvent("pump:triggerSpray", false, 0);
                                                    }

                                                    DeleteHandPump();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // More than 2 m from the pump only mounting is
                                            // offered, so the nozzle cannot be put back from a
                                            // distance.
                                            if (fuelCap.Item1 != null)
                                            {
                                                float currentFuel = API.GetVehicleFuelLevel(fuelCap.Item1.Handle);

                                                if (currentFuel >= 100.0f)
                                                {
                                                    DrawText3D(fuelCap.Item2.X, fuelCap.Item2.Y, fuelCap.Item2.Z, VehicleTankFull);
                                                }
                                                else
                                                {
                                                    DrawText3D(fuelCap.Item2.X, fuelCap.Item2.Y, fuelCap.Item2.Z, MountFuelPump);

                                                    if (API.IsControlJustReleased(0, InteractionKey))
                                                    {
                                                        if (isSpraying)
                                                        {
                                                            TriggerServerEvent("pump:triggerSpray", false, 0);
                                                        }

                                                        AttachHandPump(fuelCap.Item1, fuelCap.Item2, fuelCap.Item3);
                                                        TriggerEvent("fuel:refuelFromPump", playerPed.Handle, fuelCap.Item1.Handle);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A dead player loses the nozzle: the spray is stopped and the
                                // nozzle returned through the usual detach event.
                                if (isSpraying)
                                {
                                    TriggerServerEvent("pump:triggerSpray", false, 0);
                                }

                                DeleteHandPump();
                            }
                        }
                        else
                        {
                            // The nozzle exists but is no longer attached, for example after
                            // falling off a vehicle; it is handled like a return, and the refuel
                            // is stopped first.
                            TriggerEvent("fuel:stopRefuelFromPump");
                            DeleteHandPump();
                        }
                    }
                }
                else
                {
                    if (playerPed.IsAlive)
                    {
                        // Handle 0 is FindNearestFuelPump's marker for "no pump within 2 m".
                        if (CurrentPumpData.Item1.Handle != 0)
                        {
                            Vector3 pos = CurrentPumpData.Item1.Position;

                            if (API.HasPedGotWeapon(playerPed.Handle, (uint)WeaponHash.PetrolCan, false))
                            {
                                DrawText3D(pos.X, pos.Y, pos.Z + 1.2f, PickupFuelPump);
                            }
                            else
                            {
                                DrawText3D(pos.X, pos.Y, pos.Z + 1.2f, PickupFuelPump);
                            }

                            // CreateHandPump is async void, so the line after it runs before the
                            // nozzle exists. CurrentHandPumpId stays 0 until the attach event
                            // returns, and this branch keeps showing the pickup prompt until then.
                            if (API.IsControlJustReleased(0, InteractionKey))
                            {
                                CreateHandPump(CurrentPumpData);
                                // Stores the prop origin, not the raised cable start, as the point
                                // the 2 m put-back check measures from.
                                CurrentPumpTankPosition = pos;
                            }
                        }
                        else
                        {
                            await Delay(500);
                        }
                    }
                    else
                    {
                        await Delay(500);
                    }
                }
            }
            else
            {
                await Delay(500);
            }
        }

        /// <summary>
        /// Runs on every client for any player's spray start. StopPlayerParticles first ends the
        /// old effect and advances the request counter; the counter value captured here is the
        /// start's token. For example, this start takes 3, a stop arrives while the asset loads and
        /// makes it 4, and this start then returns without drawing.
        /// </summary>
        public async void StartPlayerParticles(int id, int pumpID)
        {
            StopPlayerParticles(id);
            int request = ParticleRequests[id];

            if (pumpID != 0)
            {
                // -1 means the server id is not a player known to this client, so nothing is
                // drawn.
                int player = API.GetPlayerFromServerId(id);

                if (player != -1)
                {
                    // Polls for the networked nozzle every 100 ms. timeout reaches 1100 on the
                    // eleventh pass and the loop breaks, so the wait is about 1.1 s at most.
                    int objID = API.NetToObj(pumpID);
                    int timeout = 0;

                    while (objID == 0)
                    {
                        timeout += 100;
                        objID = API.NetToObj(pumpID);
                        await Delay(100);

                        if (timeout > 1000)
                        {
                            break;
                        }
                    }

                    if (objID != 0)
                    {
                        string assetName = "core";
                        string effectName = "veh_petrol_leak";

                        // Requests the particle asset and polls it every millisecond until it is
                        // loaded.
                        while (!API.HasNamedPtfxAssetLoaded(assetName))
                        {
                            API.RequestNamedPtfxAsset(assetName);
                            await Delay(1);
                        }

                        // Checked after all the awaits, since any stop or newer start during them
                        // has moved the counter.
                        if (ParticleRequests[id] != request)
                        {
                            return;
                        }

                        API.UseParticleFxAssetNextCall(assetName);

                        // The effect is looped and attached to the nozzle at a fixed local offset
                        // and rotation, so it follows the nozzle.
                        int particle = API.StartParticleFxLoopedOnEntity(effectName, objID, 0.0f, 0.230f, 0.250f, 0.0f, 0f, -70.0f, 1.0f, true, true, true);

                        PlayerParticles.Add(id, particle);
                    }
                }
            }
        }

        /// <summary>
        /// A missing counter reads as 0 and becomes 1. Bumping it cancels any start still waiting,
        /// even when no effect is running yet.
        /// </summary>
        public void StopPlayerParticles(int player)
        {
            ParticleRequests.TryGetValue(player, out int requests);
            ParticleRequests[player] = requests + 1;
            if (PlayerParticles.ContainsKey(player))
            {
                API.StopParticleFxLooped(PlayerParticles[player], true);
                PlayerParticles.Remove(player);
            }
        }

        /// <summary>
        /// Returns the chosen vehicle, the world position of its cap, and true when it is the
        /// second, right-hand cap. Only the nearest vehicle within 5 m that this client controls
        /// over the network is considered. Its closer cap must be within 1 m; otherwise the result
        /// has a null vehicle. Caps at 0.7 and 1.4 m give the first cap with false; caps both at
        /// 1.2 m give nothing.
        /// </summary>
        public Tuple<Vehicle, Vector3, bool> GetNearestFuelCap()
        {
            Tuple<Vehicle, Vector3, bool> NoVehicle = new Tuple<Vehicle, Vector3, bool>(null, new Vector3(), false);

            Vehicle FoundVehicle = null;
            float MinimumDistance = 1000f;

            Vector3 InitialPlayerPosition = Game.PlayerPed.Position;

            foreach (var vehicle in World.GetAllVehicles())
            {
                Vector3 positionDiff = vehicle.Position - InitialPlayerPosition;
                float distance = positionDiff.Length();

                if (distance < 5f)
                {
                    // Vehicles owned by another client are skipped even when they are nearer.
                    if (API.NetworkHasControlOfEntity(vehicle.Handle))
                    {
                        if (distance < MinimumDistance)
                        {
                            MinimumDistance = distance;
                            FoundVehicle = vehicle;
                        }
                    }
                }
            }

            if (FoundVehicle != null)
            {
                Tuple<Vector3, Vector3> fuelCapPositions = GetVehicleRefuelPositions(FoundVehicle);

                Vector3 difference = InitialPlayerPosition - fuelCapPositions.Item1;

                float InitialFuelCapDistance = difference.Length();

                difference = InitialPlayerPosition - fuelCapPositions.Item2;

                float SecondaryFuelCapDistance = difference.Length();

                if (InitialFuelCapDistance < SecondaryFuelCapDistance)
                {
                    if (InitialFuelCapDistance < 1f)
                    {
                        return new Tuple<Vehicle, Vector3, bool>(FoundVehicle, fuelCapPositions.Item1, false);
                    }
                    else
                    {
                        return new Tuple<Vehicle, Vector3, bool>(null, new Vector3(), false);
                    }
                }
                else if (SecondaryFuelCapDistance < InitialFuelCapDistance)
                {
                    if (SecondaryFuelCapDistance < 1f)
                    {
                        return new Tuple<Vehicle, Vector3, bool>(FoundVehicle, fuelCapPositions.Item2, true);
                    }
                    else
                    {
                        return new Tuple<Vehicle, Vector3, bool>(null, new Vector3(), false);
                    }
                }
                else
                {
                    if (InitialFuelCapDistance < 1f)
                    {
                        return new Tuple<Vehicle, Vector3, bool>(FoundVehicle, fuelCapPositions.Item1, false);
                    }
                    else
                    {
                        return new Tuple<Vehicle, Vector3, bool>(null, new Vector3(), false);
                    }
                }
            }

            return NoVehicle;
        }

        /// <summary>
        /// Gives the two fuel-cap positions in world coordinates. A configured model uses its
        /// offsets; otherwise a "petroltank" bone is used; otherwise positions are built from the
        /// rear wheels.
        /// </summary>
        public Tuple<Vector3,Vector3> GetVehicleRefuelPositions(Vehicle vehicle)
        {
            int model = vehicle.Model.Hash;

            if (FuelCapOffsets.ContainsKey(model))
            {
                Vector3 offset = FuelCapOffsets[model].Item1;
                Vector3 offset2 = FuelCapOffsets[model].Item2;

                // GetOffsetPosition turns the vehicle-local offset into a world position at the
                // vehicle's current placement.
                Vector3 newpos = vehicle.GetOffsetPosition(offset);
                Vector3 newpos2 = vehicle.GetOffsetPosition(offset2);

                return new Tuple<Vector3,Vector3>(newpos, newpos2);
            }
            else
            {
                int boneId = API.GetEntityBoneIndexByName(vehicle.Handle, "petroltank");

                if (boneId != -1)
                {
                    Vector3 petrolPos = vehicle.Bones[boneId].Position;

                    // Each cap goes 0.2 m sideways from the bone. The second step scales
                    // -ForwardVector by -0.05, which moves 0.05 m forward, and the cap is then
                    // raised 0.15 m. The second cap mirrors this to the right.
                    Vector3 petrolPosition = GetPointInfrontOfPosition(petrolPos, -vehicle.RightVector, 0.200f);
                    petrolPosition = GetPointInfrontOfPosition(petrolPosition, -vehicle.ForwardVector, -0.050f);
                    Vector3 petrolOffset = new Vector3(petrolPosition.X, petrolPosition.Y, petrolPosition.Z + 0.15f);

                    Vector3 petrolPosition2 = GetPointInfrontOfPosition(petrolPos, vehicle.RightVector, 0.200f);
                    petrolPosition2 = GetPointInfrontOfPosition(petrolPosition2, -vehicle.ForwardVector, -0.050f);
                    Vector3 petrolOffset2 = new Vector3(petrolPosition2.X, petrolPosition2.Y, petrolPosition2.Z + 0.15f);

                    return new Tuple<Vector3, Vector3>(petrolOffset, petrolOffset2);
                }
                else
                {
                    // Fallback: 0.25 m outside each rear wheel, 0.2 m behind it and 0.6 m up.
                    int leftWheelBoneId = API.GetEntityBoneIndexByName(vehicle.Handle, "wheel_lr");
                    int rightWheelBoneId = API.GetEntityBoneIndexByName(vehicle.Handle, "wheel_rr");

                    Vector3 leftWheelCoords = vehicle.Bones[leftWheelBoneId].Position;
                    Vector3 rightWheelCoords = vehicle.Bones[rightWheelBoneId].Position;

                    Vector3 outsideLeftWheel = GetPointInfrontOfPosition(leftWheelCoords, -vehicle.RightVector, 0.25f);
                    Vector3 behindLeftWheel = GetPointInfrontOfPosition(outsideLeftWheel, -vehicle.ForwardVector, 0.200f);
                    Vector3 offset = new Vector3(behindLeftWheel.X, behindLeftWheel.Y, behindLeftWheel.Z + 0.6f);

                    Vector3 outsideRightWheel = GetPointInfrontOfPosition(rightWheelCoords, vehicle.RightVector, 0.25f);
                    Vector3 behindRightWheel = GetPointInfrontOfPosition(outsideRightWheel, -vehicle.ForwardVector, 0.200f);
                    Vector3 offset2 = new Vector3(behindRightWheel.X, behindRightWheel.Y, behindRightWheel.Z + 0.6f);

                    return new Tuple<Vector3, Vector3>(offset, offset2);
                }
            }
        }

        /// <summary>
        /// Scans every prop for a living prop whose model is in TankModels. The 2.0 seeded into the
        /// result is the search radius, so the nearest match closer than 2 m wins. With no match
        /// the result holds Prop(0), which callers test by handle.
        /// </summary>
        public Tuple<Prop, float> FindNearestFuelPump()
        {
            Tuple<Prop, float> NearestPump = new Tuple<Prop, float>(new Prop(0), 2.0f);

            Ped playerPed = Game.PlayerPed;
            Vector3 playerPos = playerPed.Position;

            foreach (Prop prop in World.GetAllProps())
            {
                if (TankModels.ContainsKey(API.GetEntityModel(prop.Handle)) && prop.IsAlive)
                {
                    Vector3 diff = playerPos - prop.Position;
                    float distance = diff.Length();

                    if (distance < NearestPump.Item2)
                    {
                        NearestPump = new Tuple<Prop, float>(prop, distance);
                    }
                }
            }

            return NearestPump;
        }

        /// <summary>
        /// Runs on every client for any player's attach event. It replaces that player's cable and
        /// waits up to about 1.1 s for the nozzle object, in the same way as StartPlayerParticles.
        /// It then ropes the pump position to the nozzle. Only on the owner's client does it put
        /// the nozzle in the hand and set CurrentHandPumpId.
        /// </summary>
        public async void CreatePlayerPumpCable(int id, Vector3 position, int pumpID)
        {
            DeletePlayerPumpCable(id);

            if (pumpID != 0)
            {
                int player = API.GetPlayerFromServerId(id);

                if (player != -1)
                {
                    int objID = API.NetToObj(pumpID);

                    int timeout = 0;

                    while (objID == 0)
                    {
                        timeout += 100;
                        objID = API.NetToObj(pumpID);
                        await Delay(100);

                        if (timeout > 1000)
                        {
                            break;
                        }
                    }

                    if (objID != 0)
                    {
                        ACable cable = new ACable(position, RefuelingRopeLength, RefuelingRopeMaxLength, RefuelExplodeAfterRopeBreak);

                        cable.Target = new Prop(objID);
                        cable.Create();

                        // The rope can detach by itself, for example when it is stretched past its
                        // limit. In that case the refuel and the spray are stopped only for the
                        // owner of the nozzle, and then the cable is cleaned up like a normal detach.
                        cable.OnCableDetach += () =>
                        {
                            // player is the local index from GetPlayerFromServerId, so comparing
                            // it with PlayerId picks out the owner's client.
                            if (player == API.PlayerId())
                            {
                                TriggerEvent("fuel:stopRefuelFromPump");
                            }

                            if (player == API.PlayerId() && isSpraying)
                            {
                                TriggerServerEvent("pump:triggerSpray", false, 0);
                            }

                            DeletePlayerPumpCable(id);
                        };

                        // The removal at the start of this method clears any earlier entry for
                        // this id before the new cable is added.
                        PlayerPumps.Add(id, cable);

                        if (player == API.PlayerId())
                        {
                            CurrentHandPumpId = objID;
                            int playerPed = Game.PlayerPed.Handle;

                            // This uses the same bone and offsets as DetachHandPump, so a nozzle
                            // looks the same whether it was just picked up or taken off a vehicle.
                            API.AttachEntityToEntity(CurrentHandPumpId, playerPed, API.GetPedBoneIndex(playerPed, 60309),
                                0.055f, 0.05f, 0f, -50.0f, -90.0f, -50.0f, true, true, false, true, 0, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes a player's rope and forgets the cable. On the owner's client it also detaches
        /// and deletes the nozzle that DeleteHandPump left in TempPumpId.
        /// </summary>
        public void DeletePlayerPumpCable(int id)
        {
            if (PlayerPumps.ContainsKey(id))
            {
                ACable cable = PlayerPumps[id];

                // The target is cleared before the detach, then the ropes are deleted.
                cable.Target = null;
                cable.DetachTarget();
                cable.DeleteRopes();
                PlayerPumps.Remove(id);

                int player = API.GetPlayerFromServerId(id);

                if (player == API.PlayerId())
                {
                    API.DetachEntity(TempPumpId, true, true);
                    API.DeleteEntity(ref TempPumpId);
                }
            }
        }

        /// <summary>
        /// Moves the held nozzle onto the vehicle. The cap's world position is turned into a
        /// vehicle-local offset and the nozzle is attached to the vehicle root (bone -1). It faces
        /// outward with yaw 90 on the right cap or -90 on the left, and is pitched -50 on vehicles
        /// with a "petroltank" bone or -45 otherwise.
        /// </summary>
        public void AttachHandPump(Vehicle veh, Vector3 position, bool toRight)
        {
            if (CurrentHandPumpId != 0)
            {
                PlaySound("mount");

                API.DetachEntity(CurrentHandPumpId, true, true);
                // A non-zero CurrentPumpPosition is what OnTick reads as "mounted".
                CurrentPumpPosition = position;
                Vector3 offsetPosition = veh.GetPositionOffset(position);

                int boneID = API.GetEntityBoneIndexByName(veh.Handle, "petroltank");
                float pitch = -45.0f;

                if (boneID != -1)
                {
                    pitch = -50.0f;
                }

                if (toRight)
                {
                    API.AttachEntityToEntity(CurrentHandPumpId, veh.Handle, -1, offsetPosition.X, offsetPosition.Y, offsetPosition.Z,
                        pitch, 0.0f, 90.0f, true, true, false, false, 0, true);
                }
                else
                {
                    API.AttachEntityToEntity(CurrentHandPumpId, veh.Handle, -1, offsetPosition.X, offsetPosition.Y, offsetPosition.Z,
                        pitch, 0.0f, -90.0f, true, true, false, false, 0, true);
                }
            }
        }

        /// <summary>
        /// Only acts when the nozzle is mounted. It clears CurrentPumpPosition and puts the nozzle
        /// back in the hand with the same attachment CreatePlayerPumpCable uses.
        /// </summary>
        public void DetachHandPump()
        {
            if (CurrentHandPumpId != 0 && CurrentPumpPosition != Vector3.Zero)
            {
                PlaySound("unmount");

                API.DetachEntity(CurrentHandPumpId, true, true);
                CurrentPumpPosition = Vector3.Zero;

                Ped playerPed = Game.PlayerPed;

                API.AttachEntityToEntity(CurrentHandPumpId, playerPed.Handle, API.GetPedBoneIndex(playerPed.Handle, 60309),
                    0.055f, 0.05f, 0f, -50.0f, -90.0f, -50.0f, true, true, false, true, 0, true);
            }
        }

        /// <summary>
        /// Detaches the nozzle and marks it for deletion, then clears all local nozzle state so the
        /// next tick shows the pickup prompt again.
        /// </summary>
        public void DropHandPump()
        {
            if (CurrentHandPumpId != 0)
            {
                API.DetachEntity(CurrentHandPumpId, true, true);
                API.MarkObjectForDeletion(CurrentHandPumpId);

                CurrentPumpPosition = Vector3.Zero;
                CurrentHandPumpId = 0;
            }
        }

        /// <summary>
        /// Hands the nozzle to TempPumpId and clears the local state at once. The server is then
        /// asked to detach; the object itself is removed in DeletePlayerPumpCable when the event
        /// returns.
        /// </summary>
        public void DeleteHandPump()
        {
            if (CurrentHandPumpId != 0)
            {
                TempPumpId = CurrentHandPumpId;
                CurrentHandPumpId = 0;
                CurrentPumpPosition = Vector3.Zero;

                TriggerServerEvent("pump:detachCable");

                PlaySound("place");
            }
        }

        /// <summary>
        /// The cable starts at the prop origin plus the TankModels height, or 2.3 m up when the
        /// model is not listed. Any nozzle still held is released first. The method then loads the
        /// nozzle model and spawns it 5 m below the ped. The object is networked and kept on this
        /// client, and the attach request is sent with its network id.
        /// </summary>
        public async void CreateHandPump(Tuple<Prop,float> pumpData)
        {
            Prop pumpProp = pumpData.Item1;
            Vector3 pumpOrigin = pumpProp.Position;
            // For example, a prop at z 30 listed with 1.2 gives a cable start at z 31.2; an
            // unlisted one gives z 32.3.
            Vector3 pumpPos = new Vector3(pumpOrigin.X, pumpOrigin.Y, pumpOrigin.Z + 2.3f);

            int hash = pumpProp.Model.Hash;

            if (TankModels.ContainsKey(hash))
            {
                pumpPos = new Vector3(pumpOrigin.X, pumpOrigin.Y, pumpOrigin.Z + TankModels[hash]);
            }

            PlaySound("pickup");

            DeleteHandPump();

            int model = API.GetHashKey("prop_cs_fuel_nozle");

            while (!API.HasModelLoaded((uint)model))
            {
                API.RequestModel((uint)model);
                await Delay(1);
            }
            
            Ped playerPed = Game.PlayerPed;
            Vector3 coords = API.GetOffsetFromEntityInWorldCoords(playerPed.Handle, 0f, 0f, -5.0f);
            CurrentPumpPosition = Vector3.Zero;

            int pump = API.CreateObject(model, coords.X, coords.Y, coords.Z, true, true, false);
            CurrentHandPumpNetId = API.ObjToNet(pump);

            API.SetNetworkIdExistsOnAllMachines(CurrentHandPumpNetId, true);
            API.NetworkSetNetworkIdDynamic(CurrentHandPumpNetId, true);
            // With migration off, the nozzle stays owned by the client that created it.
            API.SetNetworkIdCanMigrate(CurrentHandPumpNetId, false);

            TriggerServerEvent("pump:attachCable", pumpPos, CurrentHandPumpNetId);
        }

        /// <summary>
        /// Draws centered text at a world point, but only when World3dToScreen2d reports that the
        /// point projects onto the screen.
        /// </summary>
        public void DrawText3D(float x, float y, float z, string text)
        {
            float screenX = 0, screenY = 0;
            if (API.World3dToScreen2d(x, y, z, ref screenX, ref screenY))
            {
                API.SetTextScale(0.35f, 0.35f);
                API.SetTextFont(4);
                API.SetTextProportional(true);
                API.SetTextColour(255, 255, 255, 215);
                API.SetTextEntry("STRING");
                API.SetTextCentre(true);
                API.AddTextComponentString(text);
                API.DrawText(screenX, screenY);
            }
        }

        /// <summary>
        /// Adds direction times distance to the position; a negative distance moves the other way.
        /// (0,0,0) with direction (1,0,0) and distance -0.05 gives (-0.05,0,0).
        /// </summary>
        public Vector3 GetPointInfrontOfPosition(Vector3 position, Vector3 forward, float distance)
        {
            return new Vector3(position.X + (forward.X * distance), position.Y + (forward.Y * distance), position.Z + (forward.Z * distance));
        }

        /// <summary>
        /// Sends the UI page a JSON message with Type "playSound" and the sound name as File.
        /// </summary>
        public void PlaySound(string sound)
        {
            API.SendNuiMessage(JsonVar.GenerateJsonString(new JsonVar("Type", "playSound"), new JsonVar("File", sound)));
        }
    }
}
