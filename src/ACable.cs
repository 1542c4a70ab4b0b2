/*
 * Keeps one physics rope between an invisible, frozen anchor prop at a fixed world position and a
 * target prop. Create spawns the anchor once, builds the rope if there is none, and attaches it
 * when State is Detached; with no target it removes the rope and anchor. Update is meant to run
 * repeatedly and raises OnCableDetach, after an optional explosion, once the target is farther
 * from Position than MaxLengthBeforeBreak.
 */
using System;
using CitizenFX.Core;
using static CitizenFX.Core.Native.API;

namespace RefuelingNozzle
{
    class ACable
    {
        public Action OnCableDetach;
        /// <summary>
        /// Stops Create from attaching again on each call; DetachTarget and DeleteRopes set it back
        /// to Detached.
        /// </summary>
        public RopeState State = RopeState.Detached;
        public Vector3 Position = new Vector3();
        public int RopeID = 0;
        public int RopeType = 1;
        public float MinLength = 0.5f;
        public float MaxLength = 1000f;
        public float InitLength = 3.5f;
        public Prop Target = null;
        public bool IsTargetCurrentPlayer = false;
        public uint model = (uint)GetHashKey("bkr_prop_weed_plantpot_stack_01c");
        public Prop DummyProp = null;
        public float ConstantReachHeight = 225f;
        public float MaxLengthBeforeBreak = 1000f;
        public bool ExplodeOnBreak = false;

        public ACable(Vector3 position, float length, float maxLength, bool explodeOnBreak)
        {
            Position = position;
            InitLength = length;
            MaxLengthBeforeBreak = maxLength;
            ExplodeOnBreak = explodeOnBreak;
        }
        
        public void PrepareRopes()
        {
            if (!RopeAreTexturesLoaded())
            {
                RopeLoadTextures();
            }
            // Any existing rope is removed first so that a cable owns at most one rope before
            // RopeID takes the new handle.
            DeleteRope(ref RopeID);
            int ropeID = 0;
            RopeID = AddRope(Position.X, Position.Y, Position.Z, 0f, 0f, 0f, InitLength, RopeType, MaxLength, MinLength, 1f, false, false, false, 5f, false, ref ropeID);
        }

        public void DeleteRopes()
        {
            DeleteRope(ref RopeID);
            RopeID = 0;
            State = RopeState.Detached;
            if(DummyProp != null)
            {
                // Cleared so that a later Create spawns a new anchor.
                DummyProp.Delete();
                DummyProp = null;
            }
        }

        public void DetachTarget()
        {
            if (Target != null)
            {
                State = RopeState.Detached;
                DetachRopeFromEntity(RopeID, Target.Handle);
                Target = null;
            }
        }

        public async void Create()
        {
            if(DummyProp == null)
            {
                // Waits one tick at a time until the model loads; because Create is async void,
                // its caller carries on and the attach runs later.
                while (!HasModelLoaded(model))
                {
                    RequestModel(model);
                    await BaseScript.Delay(1);
                }
                int prop = CreateObject((int)model, Position.X, Position.Y, Position.Z, false, false, true);
                if(prop > 0)
                {
                    SetEntityRecordsCollisions(prop, false);
                    SetEntityLoadCollisionFlag(prop, false);
                    DummyProp = new Prop(prop);
                    DummyProp.Rotation = new Vector3(180f, 0, 0);
                    DummyProp.IsCollisionEnabled = false;
                    DummyProp.IsVisible = false;
                    DummyProp.Position = Position;
                    DummyProp.IsPositionFrozen = true;
                }
            }
            if (Target != null)
            {
                if(RopeID <= 0)
                {
                    PrepareRopes();
                }
                if(State == RopeState.Detached)
                {
                    // The rope end sits slightly behind and below the target's origin, given in
                    // the target's own axes and converted to world coordinates.
                    Vector3 coords = GetOffsetFromEntityInWorldCoords(Target.Handle, 0f, -0.02f, -0.175f);
                    AttachEntitiesToRope(RopeID, Target.Handle, DummyProp.Handle, coords.X, coords.Y, coords.Z, Position.X, Position.Y, Position.Z, MaxLength, false, false, "", "");
                    State = RopeState.Attached;
                }
            }
            else if(RopeID > 0)
            {
                DeleteRopes();
            }
        }

        public void Update()
        {
            if (State != RopeState.Detached && Target != null)
            {
                // Straight-line distance from the anchor: with MaxLengthBeforeBreak 10 and the
                // target 12 units away, the break branch runs.
                if ((Target.Position - Position).Length() > MaxLengthBeforeBreak)
                {
                    //Rope broke
                    if (ExplodeOnBreak && Target.Exists())
                    {
                        World.AddExplosion(Position, ExplosionType.GasTank, 1, 1);
                    }
                    // Update changes neither State nor Target, so this fires on every call until a
                    // handler detaches or deletes the cable.
                    if(OnCableDetach != null) OnCableDetach();
                }
            }
        }
    }
}
