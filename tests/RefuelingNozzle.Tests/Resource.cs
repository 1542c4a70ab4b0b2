using System;
using System.IO;
using System.Linq;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using RefuelingNozzle.Host;
using Xunit;

// The stand-in's world is one for the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RefuelingNozzle.Tests
{
    /// <summary>
    /// Loads the built resource as stubs/Host does and drives it with the host's commands.
    /// </summary>
    static class Resource
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);

        static string FindRoot(string folder)
        {
            return File.Exists(Path.Combine(folder, "fxmanifest.lua")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// A resource folder of its own, whose settings.ini has each "old" line part replaced by
        /// the "new" one that follows it.
        /// </summary>
        public static string WithSettings(params string[] replacements)
        {
            string folder = Path.Combine(Path.GetTempPath(), "RefuelingNozzle" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "dist"));
            File.Copy(Path.Combine(Root, "fxmanifest.lua"), Path.Combine(folder, "fxmanifest.lua"));
            foreach (string script in Directory.GetFiles(Path.Combine(Root, "dist"), "*.dll"))
            {
                File.Copy(script, Path.Combine(folder, "dist", Path.GetFileName(script)));
            }
            string settings = File.ReadAllText(Path.Combine(Root, "settings.ini"));
            for (int index = 0; index < replacements.Length; index += 2)
            {
                settings = settings.Replace(replacements[index], replacements[index + 1]);
            }
            File.WriteAllText(Path.Combine(folder, "settings.ini"), settings);
            return folder;
        }

        public static void Load(string folder = null)
        {
            Program.Load(folder ?? Root);
        }

        public static void Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                Assert.DoesNotContain("usage", Program.Execute(command));
            }
            Assert.DoesNotContain(Simulation.Log, line => line.StartsWith("error"));
        }

        public static SimulatedEntity Spawn(string arguments)
        {
            Run("spawn " + arguments);
            return Simulation.Entities.Values.OrderBy(entity => entity.Handle).Last();
        }

        /// <summary>
        /// Loads the resource, spawns a pump at the origin and picks up its nozzle.
        /// </summary>
        public static SimulatedEntity PickUp(string folder = null)
        {
            Load(folder);
            Spawn("prop prop_gas_pump_1a 0 0 0");
            Run("move 1 0 0", "wait 1000", "press 38", "wait 200");
            return Nozzle();
        }

        public static SimulatedEntity Nozzle()
        {
            int model = API.GetHashKey("prop_cs_fuel_nozle");
            return Simulation.Entities.Values.SingleOrDefault(entity => entity.ModelHash == model);
        }

        public static bool Logged(string text)
        {
            return Simulation.Log.Any(line => line.Contains(text));
        }
    }
}
