using CitizenFX.Core;
using Xunit;

namespace RefuelingNozzle.Tests
{
    public class JobTests
    {
        static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).Length() < 0.001f, "expected " + expected + ", got " + actual);
        }

        /// <summary>
        /// Picks up the nozzle and presses E at the first cap of an adder at 5,0,0 with that fuel
        /// level; its [FuelCapOffsets] entry puts that cap at 4,-1.6,0.4.
        /// </summary>
        static SimulatedEntity MountOnAdder(string fuel, out SimulatedEntity vehicle)
        {
            SimulatedEntity nozzle = Resource.PickUp();
            vehicle = Resource.Spawn("vehicle adder 5 0 0");
            Resource.Run("fuel " + vehicle.Handle + " " + fuel, "move 4 -1.6 0", "wait 100", "press 38", "wait 100");
            return nozzle;
        }

        [Fact]
        public void SettingsChangeTheKeyTheTextTheRopeAndTheFuelCaps()
        {
            // Each pair swaps a default setting for a new value, so the old key 38 should no
            // longer act and the new text, rope lengths, pump height and cap list should apply.
            Resource.Load(Resource.WithSettings(
                "InteractionKey 38", "InteractionKey 51",
                "PickupFuelPump [~g~E~w~] Pickup Fuel Pump", "PickupFuelPump Take the nozzle",
                "RopeLength 3.5", "RopeLength 5",
                "RopeMaxLength 7", "RopeMaxLength 50",
                "prop_gas_pump_1a 2.3", "prop_gas_pump_1a 1.5",
                "adder -1.0,-1.6,0.4,1.0,-1.6,0.4", "adder 0,-2.5,0.5,0,-3,0.5\nblista 1,2,3"));
            Resource.Spawn("prop prop_gas_pump_1a 0 0 0");
            // Pressing the old key 38 shows the new prompt but must not pick anything up.
            Resource.Run("move 1 0 0", "wait 1000", "press 38", "wait 200");
            Assert.True(Resource.Logged("text \"Take the nozzle\""));
            Assert.Null(Resource.Nozzle());

            Resource.Run("press 51", "wait 200");
            SimulatedRope rope = Assert.Single(Simulation.Ropes.Values);
            Assert.Equal(5f, rope.Length);
            // The rope starts at the pump's base plus the configured height 1.5 for
            // prop_gas_pump_1a.
            AssertNear(new Vector3(0f, 0f, 1.5f), rope.Position);

            SimulatedEntity nozzle = Resource.Nozzle();
            SimulatedEntity adder = Resource.Spawn("vehicle adder 10 0 0");
            Resource.Run("move 10 -2.5 0", "wait 100", "press 51", "wait 100");
            Assert.Equal(adder.Handle, nozzle.AttachedTo);
            // The adder's first cap comes from the new entry, 0,-2.5,0.5, and no longer from the
            // default -1,-1.6,0.4.
            AssertNear(new Vector3(0f, -2.5f, 0.5f), nozzle.AttachOffset);

            // The malformed blista entry is left out, so its caps come from its petroltank bone.
            Resource.Run("press 51", "wait 600");
            SimulatedEntity blista = Resource.Spawn("vehicle blista 20 0 0");
            Resource.Run("bone " + blista.Handle + " petroltank 0 -2 0.3", "move 19.8 -1.95 0", "wait 100", "press 51", "wait 100");
            Assert.Equal(blista.Handle, nozzle.AttachedTo);
            // The offset is the player's spot relative to the blista at 20,0,0 (-0.2, -1.95),
            // raised to 0.15 above the bone height of 0.3.
            AssertNear(new Vector3(-0.2f, -1.95f, 0.45f), nozzle.AttachOffset);
        }

        [Fact]
        public void PickingUpRopesTheNozzleToThePumpAndPutsItInTheHand()
        {
            SimulatedEntity nozzle = Resource.PickUp();

            Assert.Equal(Simulation.LocalPed, nozzle.AttachedTo);
            SimulatedRope rope = Assert.Single(Simulation.Ropes.Values);
            // The pump from PickUp stands at the origin, and the default height for
            // prop_gas_pump_1a is 2.3.
            AssertNear(new Vector3(0f, 0f, 2.3f), rope.Position);
            Assert.Equal(nozzle.Handle, rope.FirstEntity);
            // The rope's second end is an entity placed at the rope's anchor point.
            AssertNear(rope.Position, Simulation.Find(rope.SecondEntity).OwnPosition);
            Assert.True(Resource.Logged("nui {\"Type\":\"playSound\",\"File\":\"pickup\"}"));
        }

        [Fact]
        public void PuttingBackRemovesTheRopeAndTheNozzle()
        {
            Resource.PickUp();
            Resource.Run("press 38", "wait 200");

            Assert.Empty(Simulation.Ropes);
            Assert.Null(Resource.Nozzle());
            // The count of two shows that neither the nozzle nor the rope's anchor entity is left
            // behind.
            Assert.Equal(2, Simulation.Entities.Count);
            Assert.True(Resource.Logged("\"File\":\"place\""));
        }

        [Fact]
        public void MountingPutsTheNozzleOnTheFuelCapUnlessTheTankIsFull()
        {
            SimulatedEntity vehicle;
            SimulatedEntity nozzle = MountOnAdder("100", out vehicle);
            Assert.True(Resource.Logged("text \"~g~Tank Full\""));
            Assert.Equal(Simulation.LocalPed, nozzle.AttachedTo);

            // After the tank drops to 40, a second press at the same spot mounts the nozzle
            // without moving.
            Resource.Run("fuel " + vehicle.Handle + " 40", "press 38", "wait 100");
            Assert.Equal(vehicle.Handle, nozzle.AttachedTo);
            // The adder at 5,0,0 plus this offset gives the cap at 4,-1.6,0.4, where the player
            // stands.
            AssertNear(new Vector3(-1f, -1.6f, 0.4f), nozzle.AttachOffset);
            Assert.True(Resource.Logged("event fuel:refuelFromPump " + Simulation.LocalPed + " " + vehicle.Handle));
        }

        [Fact]
        public void AVehicleWithoutAPetrolTankBoneTakesTheNozzleBesideItsRearWheel()
        {
            SimulatedEntity nozzle = Resource.PickUp();
            SimulatedEntity vehicle = Resource.Spawn("vehicle blista 5 0 0");
            Resource.Run("bone " + vehicle.Handle + " wheel_lr -0.8 -1.3 0.3", "bone " + vehicle.Handle + " wheel_rr 0.8 -1.3 0.3",
                "move 3.95 -1.5 0", "wait 100", "press 38", "wait 100");

            Assert.Equal(vehicle.Handle, nozzle.AttachedTo);
            // This is the player's spot relative to the vehicle (3.95 - 5 = -1.05, -1.5), raised
            // to 0.6 above the left rear wheel bone at 0.3.
            AssertNear(new Vector3(-1.05f, -1.5f, 0.9f), nozzle.AttachOffset);
        }

        [Fact]
        public void DismountingStopsTheRefuelAndPutsTheNozzleBackInTheHand()
        {
            SimulatedEntity vehicle;
            SimulatedEntity nozzle = MountOnAdder("40", out vehicle);
            Resource.Run("press 38", "wait 100");

            Assert.True(Resource.Logged("event fuel:stopRefuelFromPump"));
            Assert.Equal(Simulation.LocalPed, nozzle.AttachedTo);
        }

        [Fact]
        public void HoldingAttackSpraysFromTheNozzle()
        {
            SimulatedEntity nozzle = Resource.PickUp(Resource.WithSettings("CanUseNozzleDetached false", "CanUseNozzleDetached true"));
            Resource.Run("down 24", "wait 100");
            // The leak effect is keyed to the nozzle's handle.
            Assert.Equal(new System.Collections.Generic.KeyValuePair<string, int>("veh_petrol_leak", nozzle.Handle), Assert.Single(Simulation.Particles.Values));

            Resource.Run("up 24", "wait 100");
            Assert.Empty(Simulation.Particles);
        }

        [Fact]
        public void WalkingPastTheRopesMaximumLengthBreaksItAndLetsTheNozzleBeDropped()
        {
            SimulatedEntity nozzle = Resource.PickUp();
            // At 8,0,0 the player is about 8.3 from the anchor at 0,0,2.3, which is past the
            // maximum length of 7.
            Resource.Run("move 8 0 0", "wait 600");
            Assert.Empty(Simulation.Ropes);
            Assert.True(Resource.Logged("event fuel:stopRefuelFromPump"));
            Assert.True(Resource.Logged("subtitle \"Press ~r~E~w~ To Drop The Nozzle\""));
            Assert.False(Resource.Logged("explosion"));

            Resource.Run("press 38", "wait 100");
            // Dropping detaches the nozzle and marks it for deletion.
            Assert.Equal(0, nozzle.AttachedTo);
            Assert.True(nozzle.MarkedForDeletion);

            Resource.PickUp(Resource.WithSettings("ExplodeAfterRopeBreak false", "ExplodeAfterRopeBreak true"));
            Resource.Run("move 8 0 0", "wait 600");
            // The explosion happens at the pump anchor, not at the player.
            Assert.True(Resource.Logged("explosion GasTank at 0.00,0.00,2.30"));
        }

        [Fact]
        public void AnotherPlayersRopeAndSprayShowOnThisClientButNotInTheLocalHand()
        {
            Resource.Load();
            Resource.Run("player 2");
            SimulatedEntity nozzle = Resource.Spawn("prop prop_cs_fuel_nozle 1 1 0");
            // The stop arrives while the first start still waits for the particle asset.
            Resource.Run("as 2 pump:attachCable 0,0,2.3 " + nozzle.NetworkId, "as 2 pump:triggerSpray true " + nozzle.NetworkId, "as 2 pump:triggerSpray false 0", "wait 200");
            // The early stop cancels the start that is still pending, so no effect appears.
            Assert.Empty(Simulation.Particles);

            Resource.Run("as 2 pump:triggerSpray true " + nozzle.NetworkId, "wait 200");

            Assert.Equal(nozzle.Handle, Assert.Single(Simulation.Ropes.Values).FirstEntity);
            Assert.Equal(nozzle.Handle, Assert.Single(Simulation.Particles.Values).Value);
            // Another player's nozzle must not be attached to the local ped.
            Assert.Equal(0, nozzle.AttachedTo);

            Resource.Run("as 2 pump:detachCable", "wait 100");
            Assert.Empty(Simulation.Ropes);
            // Detaching removes only the rope, and the other player's nozzle stays.
            Assert.NotNull(Simulation.Find(nozzle.Handle));
        }

        [Fact]
        public void DeathReturnsTheNozzleAndAVanishedNozzleFreesTheHand()
        {
            Resource.PickUp();
            Resource.Run("kill", "wait 200");
            Assert.Empty(Simulation.Ropes);
            Assert.Null(Resource.Nozzle());

            SimulatedEntity nozzle = Resource.PickUp();
            Resource.Run("delete " + nozzle.Handle, "wait 100");
            Assert.True(Resource.Logged("event fuel:stopRefuelFromPump"));

            // After the vanished nozzle frees the hand, a fresh press picks up again.
            Resource.Run("wait 1000", "press 38", "wait 200");
            Assert.Equal(Simulation.LocalPed, Resource.Nozzle().AttachedTo);
        }
    }
}
