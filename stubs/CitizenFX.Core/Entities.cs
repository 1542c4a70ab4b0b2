// Stand-in for FiveM's CitizenFX.Core (see the README): the entity wrappers, World and Game, over
// the simulated world in Simulation.
using System.Linq;

namespace CitizenFX.Core
{
    public abstract class Entity
    {
        protected Entity(int handle)
        {
            Handle = handle;
        }

        public int Handle { get; }

        internal SimulatedEntity State
        {
            get { return Simulation.Find(Handle); }
        }

        public Vector3 Position
        {
            get { return State == null ? Vector3.Zero : Simulation.PositionOf(State); }
            set { if (State != null) State.OwnPosition = value; }
        }

        public Vector3 Rotation
        {
            get { return State == null ? Vector3.Zero : State.Rotation; }
            set { if (State != null) State.Rotation = value; }
        }

        public Model Model
        {
            get { return new Model(State == null ? 0 : State.ModelHash); }
        }

        public bool IsAlive
        {
            get { return State != null && !State.IsDead; }
        }

        /// <summary>
        /// These setters only store a flag that nothing in the simulated world reads, and they have
        /// no getters. In the game they switch the entity's collision, drawing and freezing.
        /// </summary>
        public bool IsCollisionEnabled
        {
            set { SetFlag("CollisionEnabled", value); }
        }

        public bool IsVisible
        {
            set { SetFlag("Visible", value); }
        }

        public bool IsPositionFrozen
        {
            set { SetFlag("PositionFrozen", value); }
        }

        /// <summary>
        /// Entities turn with their heading alone, so forward is +Y and right is +X at heading 0.
        /// </summary>
        public Vector3 ForwardVector
        {
            get { return GetOffsetPosition(new Vector3(0f, 1f, 0f)) - Position; }
        }

        public Vector3 RightVector
        {
            get { return GetOffsetPosition(new Vector3(1f, 0f, 0f)) - Position; }
        }

        public bool Exists()
        {
            return State != null;
        }

        public void Delete()
        {
            Simulation.Delete(Handle);
        }

        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            return State == null ? offset : Simulation.OffsetToWorld(State, offset);
        }

        public Vector3 GetPositionOffset(Vector3 worldCoords)
        {
            return State == null ? worldCoords : Simulation.WorldToOffset(State, worldCoords);
        }

        void SetFlag(string flag, bool value)
        {
            if (State != null) State.Flags[flag] = value;
        }
    }

    public class Prop : Entity
    {
        public Prop(int handle) : base(handle)
        {
        }
    }

    public class Ped : Entity
    {
        public Ped(int handle) : base(handle)
        {
        }

        /// <summary>
        /// The simulated peds never get into a vehicle.
        /// </summary>
        public Vehicle CurrentVehicle
        {
            get { return null; }
        }

        public bool IsOnFoot
        {
            get { return CurrentVehicle == null; }
        }

        public WeaponCollection Weapons
        {
            get { return new WeaponCollection(this); }
        }
    }

    public class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle)
        {
        }

        public EntityBoneCollection Bones
        {
            get { return new EntityBoneCollection(this); }
        }
    }

    public struct Model
    {
        public Model(int hash)
        {
            Hash = hash;
        }

        public int Hash { get; }
    }

    public class EntityBoneCollection
    {
        readonly Entity owner;

        internal EntityBoneCollection(Entity owner)
        {
            this.owner = owner;
        }

        public EntityBone this[int boneIndex]
        {
            get { return new EntityBone(owner, boneIndex); }
        }
    }

    public class EntityBone
    {
        readonly Entity owner;
        readonly int index;

        internal EntityBone(Entity owner, int index)
        {
            this.owner = owner;
            this.index = index;
        }

        /// <summary>
        /// A bone that the entity lacks stands at the entity's origin.
        /// </summary>
        public Vector3 Position
        {
            get
            {
                SimulatedEntity state = owner.State;
                bool known = state != null && index >= 0 && index < state.Bones.Count;
                return owner.GetOffsetPosition(known ? state.Bones[index].Value : Vector3.Zero);
            }
        }
    }

    public class WeaponCollection
    {
        readonly Ped owner;

        internal WeaponCollection(Ped owner)
        {
            this.owner = owner;
        }

        public void Select(WeaponHash weapon)
        {
            SimulatedEntity state = owner.State;
            if (state != null && state.Weapons.Contains((uint)weapon))
            {
                state.CurrentWeapon = (uint)weapon;
            }
        }
    }

    /// <summary>
    /// Values are the game's hashes of the weapon names.
    /// </summary>
    public enum WeaponHash : uint
    {
        Unarmed = 2725352035,
        PetrolCan = 883325847
    }

    public enum ExplosionType
    {
        GasTank
    }

    public static class World
    {
        public static Prop[] GetAllProps()
        {
            return Simulation.Entities.Values.Where(entity => entity.Kind == "object").Select(entity => new Prop(entity.Handle)).ToArray();
        }

        public static Vehicle[] GetAllVehicles()
        {
            return Simulation.Entities.Values.Where(entity => entity.Kind == "vehicle").Select(entity => new Vehicle(entity.Handle)).ToArray();
        }

        /// <summary>
        /// This only writes a log line: no blast, damage or fire follows, unlike the game.
        /// </summary>
        public static void AddExplosion(Vector3 position, ExplosionType type, float damageScale, float cameraShake)
        {
            Simulation.Record("explosion " + type + " at " + position);
        }
    }

    public static class Game
    {
        public static Ped PlayerPed
        {
            get { return new Ped(Simulation.LocalPed); }
        }
    }
}
