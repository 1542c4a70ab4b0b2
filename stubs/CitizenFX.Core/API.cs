// Stand-in for FiveM's CitizenFX.Core (see the README): the natives that the resource calls,
// acting on the simulated world in Simulation. Drawing and NUI messages are recorded as readable
// lines in place of a renderer and a browser.
using System.Globalization;
using System.IO;
using System.Linq;

namespace CitizenFX.Core.Native
{
    public static class API
    {
        static string textToDraw = "";
        static string textDrawnAbove = "";
        static string nextParticleAsset = "";
        static int nextParticle;
        static int nextRope;

        /// <summary>
        /// The game's hash: Jenkins one-at-a-time over the lower-cased name.
        /// </summary>
        public static int GetHashKey(string name)
        {
            uint hash = 0;
            foreach (char character in name.ToLowerInvariant())
            {
                hash += character;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            Simulation.ModelNames[(int)hash] = name;
            return (int)hash;
        }

        public static int GetGameTimer()
        {
            return Simulation.GameTime;
        }

        public static string GetCurrentResourceName()
        {
            return Simulation.ResourceName;
        }

        /// <summary>
        /// Null when the resource or the file is missing.
        /// </summary>
        public static string LoadResourceFile(string resourceName, string fileName)
        {
            string path = Path.Combine(Simulation.ResourceFolder, fileName);
            return resourceName == Simulation.ResourceName && File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public static int PlayerId()
        {
            return 0;
        }

        public static int GetPlayerServerId(int player)
        {
            return player >= 0 && player < Simulation.PlayerServerIds.Count ? Simulation.PlayerServerIds[player] : 0;
        }

        public static int GetPlayerFromServerId(int serverId)
        {
            return Simulation.PlayerServerIds.IndexOf(serverId);
        }

        public static bool IsControlJustReleased(int inputGroup, int control)
        {
            return Simulation.JustReleasedControls.Contains(control) && !Simulation.DisabledControls.Contains(control);
        }

        public static bool IsDisabledControlJustPressed(int inputGroup, int control)
        {
            return Simulation.JustPressedControls.Contains(control);
        }

        public static bool IsDisabledControlJustReleased(int inputGroup, int control)
        {
            return Simulation.JustReleasedControls.Contains(control);
        }

        /// <summary>
        /// For this frame only.
        /// </summary>
        public static void DisableControlAction(int inputGroup, int control, bool disable)
        {
            if (disable)
            {
                Simulation.DisabledControls.Add(control);
            }
        }

        public static bool HasModelLoaded(uint model)
        {
            return Simulation.LoadedModels.Contains((int)model);
        }

        /// <summary>
        /// The model counts as loaded at once and for any hash, so HasModelLoaded is true in the
        /// same frame; in the game a request streams the model in over later frames, and a hash
        /// that names no model never loads.
        /// </summary>
        public static void RequestModel(uint model)
        {
            Simulation.LoadedModels.Add((int)model);
        }

        public static bool HasNamedPtfxAssetLoaded(string assetName)
        {
            return Simulation.LoadedAssets.Contains(assetName);
        }

        /// <summary>
        /// The asset is ready at once here, as with models; the game loads it over later frames.
        /// </summary>
        public static void RequestNamedPtfxAsset(string assetName)
        {
            Simulation.LoadedAssets.Add(assetName);
        }

        /// <summary>
        /// Zero while the model has not loaded, as in the game.
        /// </summary>
        public static int CreateObject(int modelHash, float x, float y, float z, bool isNetwork, bool netMissionEntity, bool dynamic)
        {
            if (!Simulation.LoadedModels.Contains(modelHash))
            {
                return 0;
            }
            SimulatedEntity entity = Simulation.Create("object", modelHash, new Vector3(x, y, z), isNetwork);
            Simulation.Record("object " + entity.Handle + " " + Simulation.NameOf(modelHash) + " created at " + entity.OwnPosition);
            return entity.Handle;
        }

        public static bool DoesEntityExist(int entity)
        {
            return Simulation.Find(entity) != null;
        }

        public static int GetEntityModel(int entity)
        {
            SimulatedEntity state = Simulation.Find(entity);
            return state == null ? 0 : state.ModelHash;
        }

        public static Vector3 GetEntityCoords(int entity, bool alive)
        {
            SimulatedEntity state = Simulation.Find(entity);
            return state == null ? Vector3.Zero : Simulation.PositionOf(state);
        }

        public static Vector3 GetOffsetFromEntityInWorldCoords(int entity, float offsetX, float offsetY, float offsetZ)
        {
            SimulatedEntity state = Simulation.Find(entity);
            Vector3 offset = new Vector3(offsetX, offsetY, offsetZ);
            return state == null ? offset : Simulation.OffsetToWorld(state, offset);
        }

        public static int GetEntityBoneIndexByName(int entity, string boneName)
        {
            SimulatedEntity state = Simulation.Find(entity);
            return state == null ? -1 : state.Bones.FindIndex(bone => bone.Key == boneName);
        }

        /// <summary>
        /// Ped bones stand at the ped's origin, so the bone id serves as its index.
        /// </summary>
        public static int GetPedBoneIndex(int ped, int boneId)
        {
            return boneId;
        }

        /// <summary>
        /// Only the two handles and the offset are kept. The bone, the rotation and the remaining
        /// flags go no further than the log line, so the child sits at the offset from the parent's
        /// origin and keeps its own rotation. The game places it at the bone and turns it by the
        /// given rotation.
        /// </summary>
        public static void AttachEntityToEntity(int entity1, int entity2, int boneIndex, float xPos, float yPos, float zPos, float xRot, float yRot, float zRot,
            bool p9, bool useSoftPinning, bool collision, bool isPed, int vertexIndex, bool fixedRot)
        {
            SimulatedEntity child = Simulation.Find(entity1);
            if (child != null && Simulation.Find(entity2) != null)
            {
                child.AttachedTo = entity2;
                child.AttachOffset = new Vector3(xPos, yPos, zPos);
                Simulation.Record("entity " + entity1 + " attached to entity " + entity2 + " bone " + boneIndex + " at offset " + child.AttachOffset);
            }
        }

        public static void DetachEntity(int entity, bool dynamic, bool collision)
        {
            Simulation.Detach(entity);
        }

        public static bool IsEntityAttached(int entity)
        {
            SimulatedEntity state = Simulation.Find(entity);
            return state != null && Simulation.Find(state.AttachedTo) != null;
        }

        public static void DeleteEntity(ref int entity)
        {
            Simulation.Delete(entity);
            entity = 0;
        }

        /// <summary>
        /// The game removes a marked object later, once nobody is near it.
        /// </summary>
        public static void MarkObjectForDeletion(int entity)
        {
            SimulatedEntity state = Simulation.Find(entity);
            if (state != null)
            {
                // Only the flag is set in this stub, and nothing ever removes a marked object, so
                // it stays in the world until something deletes it.
                state.MarkedForDeletion = true;
                Simulation.Record("entity " + entity + " marked for deletion");
            }
        }

        public static void SetEntityRecordsCollisions(int entity, bool toggle)
        {
            SetFlag(entity, "RecordsCollisions", toggle);
        }

        public static void SetEntityLoadCollisionFlag(int entity, bool toggle)
        {
            SetFlag(entity, "LoadCollision", toggle);
        }

        public static int ObjToNet(int entity)
        {
            SimulatedEntity state = Simulation.Find(entity);
            return state == null ? 0 : state.NetworkId;
        }

        public static int NetToObj(int networkId)
        {
            SimulatedEntity state = Simulation.Entities.Values.FirstOrDefault(entity => networkId != 0 && entity.NetworkId == networkId);
            return state == null ? 0 : state.Handle;
        }

        public static void SetNetworkIdExistsOnAllMachines(int networkId, bool toggle)
        {
            SetFlag(NetToObj(networkId), "ExistsOnAllMachines", toggle);
        }

        public static void NetworkSetNetworkIdDynamic(int networkId, bool toggle)
        {
            SetFlag(NetToObj(networkId), "NetworkIdDynamic", toggle);
        }

        public static void SetNetworkIdCanMigrate(int networkId, bool toggle)
        {
            SetFlag(NetToObj(networkId), "CanMigrate", toggle);
        }

        /// <summary>
        /// This client owns every entity of its simulated world.
        /// </summary>
        public static bool NetworkHasControlOfEntity(int entity)
        {
            return DoesEntityExist(entity);
        }

        public static float GetVehicleFuelLevel(int vehicle)
        {
            SimulatedEntity state = Simulation.Find(vehicle);
            return state == null ? 0f : state.Fuel;
        }

        public static bool HasPedGotWeapon(int ped, uint weaponHash, bool p2)
        {
            SimulatedEntity state = Simulation.Find(ped);
            return state != null && state.Weapons.Contains(weaponHash);
        }

        public static bool RopeAreTexturesLoaded()
        {
            return Simulation.RopeTexturesLoaded;
        }

        /// <summary>
        /// Rope textures count as loaded at once here, while the game loads them over later frames.
        /// </summary>
        public static void RopeLoadTextures()
        {
            Simulation.RopeTexturesLoaded = true;
        }

        /// <summary>
        /// The rope is only a stored position and length. Its type, rotation, length limits and
        /// winding speed are ignored and nothing moves it, unlike the game, which simulates the
        /// rope physically.
        /// </summary>
        public static int AddRope(float x, float y, float z, float rotX, float rotY, float rotZ, float length, int ropeType, float maxLength, float minLength,
            float windingSpeed, bool p11, bool p12, bool rigid, float p14, bool breakWhenShot, ref int unkPtr)
        {
            SimulatedRope rope = new SimulatedRope { Id = ++nextRope, Position = new Vector3(x, y, z), Length = length };
            Simulation.Ropes[rope.Id] = rope;
            Simulation.Record("rope " + rope.Id + " added at " + rope.Position + " length " + length.ToString(CultureInfo.InvariantCulture));
            return rope.Id;
        }

        /// <summary>
        /// The attachment points, the length and the bone names go only into the log line, while
        /// the game pins the rope ends there and uses the length.
        /// </summary>
        public static void AttachEntitiesToRope(int rope, int entity1, int entity2, float entity1X, float entity1Y, float entity1Z, float entity2X, float entity2Y, float entity2Z,
            float length, bool p10, bool p11, string boneName1, string boneName2)
        {
            SimulatedRope attached;
            if (Simulation.Ropes.TryGetValue(rope, out attached))
            {
                attached.FirstEntity = entity1;
                attached.SecondEntity = entity2;
                Simulation.Record("rope " + rope + " from entity " + entity1 + " at " + new Vector3(entity1X, entity1Y, entity1Z) + " to entity " + entity2 + " at " + new Vector3(entity2X, entity2Y, entity2Z));
            }
        }

        public static void DetachRopeFromEntity(int rope, int entity)
        {
            SimulatedRope attached;
            if (Simulation.Ropes.TryGetValue(rope, out attached))
            {
                attached.FirstEntity = attached.FirstEntity == entity ? 0 : attached.FirstEntity;
                attached.SecondEntity = attached.SecondEntity == entity ? 0 : attached.SecondEntity;
                Simulation.Record("rope " + rope + " detached from entity " + entity);
            }
        }

        public static void DeleteRope(ref int rope)
        {
            if (Simulation.Ropes.Remove(rope))
            {
                Simulation.Record("rope " + rope + " deleted");
            }
            rope = 0;
        }

        public static void UseParticleFxAssetNextCall(string name)
        {
            nextParticleAsset = name;
        }

        /// <summary>
        /// Zero unless the asset named by UseParticleFxAssetNextCall has loaded.
        /// </summary>
        public static int StartParticleFxLoopedOnEntity(string effectName, int entity, float xOffset, float yOffset, float zOffset, float xRot, float yRot, float zRot,
            float scale, bool xAxis, bool yAxis, bool zAxis)
        {
            string asset = nextParticleAsset;
            nextParticleAsset = "";
            if (!Simulation.LoadedAssets.Contains(asset) || !DoesEntityExist(entity))
            {
                return 0;
            }
            Simulation.Particles[++nextParticle] = new System.Collections.Generic.KeyValuePair<string, int>(effectName, entity);
            Simulation.Record("particle " + nextParticle + " " + asset + "/" + effectName + " on entity " + entity);
            return nextParticle;
        }

        public static void StopParticleFxLooped(int particleHandle, bool p1)
        {
            if (Simulation.Particles.Remove(particleHandle))
            {
                Simulation.Record("particle " + particleHandle + " stopped");
            }
        }

        /// <summary>
        /// The stand-in's camera stands 3 behind the local ped and 1 above it, looking along its
        /// heading; a point in front of it projects onto the screen from 0 to 1 each way.
        /// </summary>
        public static bool World3dToScreen2d(float worldX, float worldY, float worldZ, ref float screenX, ref float screenY)
        {
            Ped ped = Game.PlayerPed;
            Vector3 point = ped.GetPositionOffset(new Vector3(worldX, worldY, worldZ)) - new Vector3(0f, -3f, 1f);
            float x = 0.5f + point.X / point.Y / 2f, y = 0.5f - point.Z / point.Y / 2f;
            if (point.Y <= 0f || x < 0f || x > 1f || y < 0f || y > 1f)
            {
                return false;
            }
            screenX = x;
            screenY = y;
            textDrawnAbove = new Vector3(worldX, worldY, worldZ).ToString();
            return true;
        }

        /// <summary>
        /// These text settings, and SetTextEntry below, are ignored in this stub, where the game
        /// applies them to the next DrawText.
        /// </summary>
        public static void SetTextScale(float scale, float size)
        {
        }

        public static void SetTextFont(int fontType)
        {
        }

        public static void SetTextProportional(bool p0)
        {
        }

        public static void SetTextColour(int red, int green, int blue, int alpha)
        {
        }

        public static void SetTextEntry(string text)
        {
        }

        public static void SetTextCentre(bool align)
        {
        }

        public static void AddTextComponentString(string text)
        {
            textToDraw = text;
        }

        public static void DrawText(float x, float y)
        {
            Simulation.Record(string.Format(CultureInfo.InvariantCulture, "text \"{0}\" at {1:0.00},{2:0.00} (world {3})", textToDraw, x, y, textDrawnAbove));
        }

        public static bool SendNuiMessage(string jsonString)
        {
            Simulation.Record("nui " + jsonString);
            return true;
        }

        static void SetFlag(int entity, string flag, bool value)
        {
            SimulatedEntity state = Simulation.Find(entity);
            if (state != null)
            {
                state.Flags[flag] = value;
            }
        }
    }
}
