// Stand-in for FiveM (see the README): the shortest program that does FiveM's part. It loads the
// scripts that the resource's fxmanifest.lua names, with the local player's ped already in the
// world, runs frames, and takes typed commands from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CitizenFX.Core;

namespace RefuelingNozzle.Host
{
    public static class Program
    {
        const string Usage = "usage: spawn prop|vehicle MODEL X Y Z [HEADING] | bone VEHICLE NAME X Y Z | fuel VEHICLE LEVEL | move X Y Z"
            + " | press|down|up CONTROL | wait MS | kill | delete HANDLE | detach HANDLE | player SERVERID | as SERVERID EVENT ARG...";

        public static void Main(string[] args)
        {
            Load(args.Length > 0 ? args[0] : ".");
            PrintLog();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    string reply = Execute(line);
                    if (reply.Length > 0)
                    {
                        Console.WriteLine(reply);
                    }
                    PrintLog();
                }
            }
        }

        /// <summary>
        /// Creates every BaseScript of each client_script and server_script .net.dll in the
        /// manifest, then runs the first frame.
        /// </summary>
        public static void Load(string resourceFolder)
        {
            Simulation.Reset(resourceFolder);
            string manifest = File.ReadAllText(Path.Combine(Simulation.ResourceFolder, "fxmanifest.lua"));
            // Only one-line client_script or server_script entries naming a .net.dll are found;
            // the list blocks, globs and other script kinds that FiveM accepts are passed over.
            foreach (Match script in Regex.Matches(manifest, @"(client|server)_script\s+['""]([^'""]+\.net\.dll)['""]"))
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(Simulation.ResourceFolder, script.Groups[2].Value));
                Simulation.LoadScripts(assembly, script.Groups[1].Value == "server");
            }
            Simulation.Frame();
        }

        /// <summary>
        /// Runs one command, then one frame (press: two, wait: as many as the time takes), and
        /// returns its reply: a handle for spawn, the usage line for a bad command.
        /// </summary>
        public static string Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                return Command(words);
            }
            catch (Exception exception) when (exception is FormatException || exception is IndexOutOfRangeException)
            {
                return Usage;
            }
        }

        static string Command(string[] words)
        {
            string reply = "";
            switch (words[0])
            {
                case "spawn":
                    string kind = words[1] == "prop" ? "object" : words[1] == "vehicle" ? "vehicle" : throw new FormatException();
                    SimulatedEntity entity = Simulation.Spawn(kind, words[2], Vector(words, 3), words.Length > 6 ? Number(words[6]) : 0f);
                    reply = "handle " + entity.Handle + ", network id " + entity.NetworkId;
                    break;
                case "bone":
                    Vector3 bone = Vector(words, 3);
                    Entity(words[1]).Bones.Add(new KeyValuePair<string, Vector3>(words[2], bone));
                    break;
                case "fuel":
                    float level = Number(words[2]);
                    Entity(words[1]).Fuel = level;
                    break;
                case "move":
                    Simulation.Find(Simulation.LocalPed).OwnPosition = Vector(words, 1);
                    break;
                case "press":
                    Simulation.Press(int.Parse(words[1], CultureInfo.InvariantCulture));
                    Simulation.Frame();
                    break;
                case "down":
                case "up":
                    Simulation.SetControlLater(int.Parse(words[1], CultureInfo.InvariantCulture), words[0] == "down");
                    break;
                case "wait":
                    Simulation.Wait(int.Parse(words[1], CultureInfo.InvariantCulture));
                    return reply;
                case "kill":
                    Simulation.Find(Simulation.LocalPed).IsDead = true;
                    break;
                case "delete":
                    Simulation.Delete(Entity(words[1]).Handle);
                    break;
                case "detach":
                    Simulation.Detach(Entity(words[1]).Handle);
                    break;
                case "player":
                    Simulation.PlayerServerIds.Add(int.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "as":
                    int serverId = int.Parse(words[1], CultureInfo.InvariantCulture);
                    Simulation.SendToServer(serverId, words[2], words.Skip(3).Select(Argument).ToArray());
                    break;
                default:
                    return Usage;
            }
            Simulation.Frame();
            return reply;
        }

        static SimulatedEntity Entity(string handle)
        {
            SimulatedEntity entity = Simulation.Find(int.Parse(handle, CultureInfo.InvariantCulture));
            return entity ?? throw new FormatException();
        }

        static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        static Vector3 Vector(string[] words, int start)
        {
            return new Vector3(Number(words[start]), Number(words[start + 1]), Number(words[start + 2]));
        }

        /// <summary>
        /// An event argument: X,Y,Z is a vector, then a whole number, a number, true or false, and
        /// anything else a string.
        /// </summary>
        static object Argument(string word)
        {
            string[] parts = word.Split(',');
            int whole;
            float number;
            bool flag;
            if (parts.Length == 3)
            {
                return Vector(parts, 0);
            }
            if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
            {
                return whole;
            }
            if (float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return bool.TryParse(word, out flag) ? (object)flag : word;
        }

        static void PrintLog()
        {
            foreach (string line in Simulation.Log.Distinct().ToList())
            {
                Console.WriteLine(line);
            }
            Simulation.Log.Clear();
        }
    }
}
