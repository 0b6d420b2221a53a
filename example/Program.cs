/*
 * Runs the example from the command line. Parse turns the arguments into LevelOptions, and
 * Level.Build makes the scene. The run then optionally creates or joins a room and loads the
 * plug-in. It steps Simulation.Frame until the requested game time, then prints each battery's
 * life before and after along with the whole scene tree. Main turns the outcome into an exit code:
 * 0 for a level played, 1 when a client finds no room, and 2 with the usage text for any
 * ArgumentException, which Parse and Number throw for bad options.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fan.WarehouseEnergy.Example
{
    /// <summary>
    /// Starts the plug-in as the loader does inside one level that plays as the game would, runs the frame loop
    /// for --seconds of game time, then prints what a player would see.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: example [--seconds S] [--goal N] [--haul N] [--charge-cost C] [--battery LIFE]... [--far-battery LIFE]... [--press-f4] [--role host|client] [--room NAME]";

        public static int Main(string[] args)
        {
            try
            {
                return Run(args) != null ? 0 : 1;
            }
            catch (ArgumentException error)
            {
                Console.Error.WriteLine(error.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }

        public static Level Run(string[] args)
        {
            // Looks for the plug-in DLL next to the running program.
            return Run(args, Path.Combine(AppContext.BaseDirectory, "WarehouseEnergy.dll"));
        }

        /// <summary>Plays one level with the plug-in DLL at pluginPath; null when the room could not be joined.</summary>
        public static Level Run(string[] args, string pluginPath)
        {
            // The level is built before the room is entered and the plug-in loaded, so its objects
            // and ViewIDs already exist by then.
            LevelOptions options = Parse(args);
            Level level = Level.Build(options);

            if (options.Role == "host")
            {
                PhotonNetwork.CreateRoom(options.Room);
                Console.WriteLine("[Level] Created room '" + options.Room + "' as the master client.");
            }
            else if (options.Role == "client")
            {
                // A client joining a room also takes in the host's recorded instantiations and
                // RPCs, which are handed on during the frame loop once game time reaches each
                // one's time.
                if (!PhotonNetwork.JoinRoom(options.Room))
                {
                    Console.WriteLine("[Level] Room '" + options.Room + "' does not exist: start the host run first.");
                    // Returning null skips the plug-in and the frame loop; Main turns it into exit
                    // code 1.
                    return null;
                }
                Console.WriteLine("[Level] Joined room '" + options.Room + "' as a client.");
            }

            level.Manager = Loader.LoadPlugins(pluginPath);

            // The loop ends only once unscaled time reaches Seconds, so it relies on each frame
            // moving game time forward; the director's steps happen inside these frames.
            while (Time.unscaledTime < options.Seconds)
            {
                Simulation.Frame();
            }

            Console.WriteLine("[Level] Game time " + Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture) + "s. Batteries:");
            for (int i = 0; i < level.Batteries.Count; i++)
            {
                ItemBattery battery = level.Batteries[i];
                Console.WriteLine("  " + battery.name + " at " + battery.transform.position.ToString("F2") + ": life " +
                    Format(level.StartingLives[i]) + " -> " + Format(battery.batteryLife));
            }
            Console.WriteLine("[Level] Scene:");
            // FindObjectsOfTypeAll also returns inactive objects, so a closed extraction point
            // still prints as [inactive]; the filter keeps objects that belong to a scene and
            // prints from each root down.
            foreach (GameObject root in Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>()
                .Where(g => g.scene.IsValid() && g.transform.parent == null))
            {
                PrintTree(root.transform, "  ");
            }
            return level;
        }

        private static LevelOptions Parse(string[] args)
        {
            LevelOptions options = new LevelOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i];
                // --press-f4 is the only option without a value; every other one takes the next
                // argument, and a missing one throws.
                if (option == "--press-f4")
                {
                    options.PressF4 = true;
                    continue;
                }
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException("Option " + option + " needs a value.");
                }

                string value = args[++i];
                switch (option)
                {
                    case "--seconds": options.Seconds = Number(value); break;
                    // Goal and haul go through float and are truncated: --goal 1e4 gives 10000,
                    // --haul 2500.9 gives 2500.
                    case "--goal": options.Goal = (int)Number(value); break;
                    case "--haul": options.Haul = (int)Number(value); break;
                    case "--charge-cost": options.ChargeCost = Number(value); break;
                    // --battery and --far-battery may repeat, adding one battery each; other
                    // repeated options keep the last value.
                    case "--battery": options.Batteries.Add(Number(value)); break;
                    case "--far-battery": options.FarBatteries.Add(Number(value)); break;
                    case "--room": options.Room = value; break;
                    case "--role":
                        if (value != "host" && value != "client") { throw new ArgumentException("--role is host or client."); }
                        options.Role = value;
                        break;
                    default: throw new ArgumentException("Unknown option " + option + ".");
                }
            }
            return options;
        }

        private static float Number(string value)
        {
            float number;
            // Invariant culture with NumberStyles.Float: 0.5 and 1e3 parse on any system locale,
            // while 0,5 and 1,000 are rejected.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw new ArgumentException("Not a number: " + value);
            }
            return number;
        }

        private static string Format(float value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>One line an object: name, active state, renderer state, local scale, and what it shows.</summary>
        private static void PrintTree(Transform node, string indent)
        {
            GameObject gameObject = node.gameObject;
            string line = indent + gameObject.name + (gameObject.activeSelf ? " [active]" : " [inactive]") + " scale=" + node.localScale.ToString("F3");
            Renderer renderer = gameObject.GetComponent<Renderer>();
            if (renderer != null)
            {
                line += " renderer=" + (renderer.enabled ? "on" : "off");
                Texture2D texture = renderer.sharedMaterial != null ? renderer.sharedMaterial.GetTexture("_MainTex") : null;
                if (texture != null) { line += " texture=" + texture.name; }
            }
            // A LineRenderer is a Renderer, so the same lookup serves; only a two-point line
            // prints its ends.
            LineRenderer beam = renderer as LineRenderer;
            if (beam != null && beam.positionCount == 2)
            {
                line += " line=" + beam.GetPosition(0).ToString("F2") + "->" + beam.GetPosition(1).ToString("F2");
            }
            ValuableObject valuable = gameObject.GetComponent<ValuableObject>();
            if (valuable != null)
            {
                line += " value=$" + valuable.dollarValueCurrent.ToString("0", CultureInfo.InvariantCulture) + " at " + node.position.ToString("F2");
            }
            Console.WriteLine(line);
            for (int i = 0; i < node.childCount; i++)
            {
                PrintTree(node.GetChild(i), indent + "  ");
            }
        }
    }
}
