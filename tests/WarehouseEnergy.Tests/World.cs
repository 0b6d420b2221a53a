using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Fan.WarehouseEnergy.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fan.WarehouseEnergy.Tests
{
    /// <summary>
    /// Plays the example's level in this process, with the plug-in started by the example's loader. The engine
    /// stand-in is one world, so the tests run one at a time and each run starts from a reset world.
    /// </summary>
    internal static class World
    {
        public static readonly string BuiltPlugin = Path.Combine(AppContext.BaseDirectory, "WarehouseEnergy.dll");
        public static Level Level;

        /// <summary>Plays in a new game folder, so the plug-in starts with no config file.</summary>
        public static string Play(params string[] args)
        {
            return PlayWith(BuiltPlugin, args);
        }

        public static string PlayWith(string pluginPath, params string[] args)
        {
            Paths.GameRootPath = Directory.CreateTempSubdirectory("warehouse-game").FullName;
            return Replay(pluginPath, args);
        }

        /// <summary>Plays again in the same game folder, as a player starting the game a second time.</summary>
        public static string Replay(string pluginPath, params string[] args)
        {
            Simulation.Reset();
            PhotonNetwork.LeaveRoom();
            Chainloader.PluginInfos.Clear();

            return Capture(() => Level = Program.Run(args, pluginPath));
        }

        /// <summary>Runs more frames of the world as it stands.</summary>
        public static string Frames(int count)
        {
            return Capture(() =>
            {
                for (int i = 0; i < count; i++)
                {
                    Simulation.Frame();
                }
            });
        }

        private static string Capture(Action action)
        {
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>A copy of the built plug-in folder, changed by edit, for the art files' error paths.</summary>
        public static string PluginCopy(Action<string> edit)
        {
            string folder = Directory.CreateTempSubdirectory("warehouse-plugin").FullName;
            string resources = Path.Combine(folder, "Resources");
            Directory.CreateDirectory(resources);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources")))
            {
                File.Copy(file, Path.Combine(resources, Path.GetFileName(file)));
            }
            File.Copy(BuiltPlugin, Path.Combine(folder, "WarehouseEnergy.dll"));
            edit(resources);
            return Path.Combine(folder, "WarehouseEnergy.dll");
        }

        public static string ConfigFile
        {
            get { return Path.Combine(Paths.ConfigPath, "fan.repo.warehouseenergy.cfg"); }
        }

        public static GameObject Find(string name)
        {
            return Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>().FirstOrDefault(g => g.name == name && g.scene.IsValid());
        }

        public static Renderer[] Ticks()
        {
            return Enumerable.Range(1, 4).Select(i => Find("Crystal_Energy_Tick_0" + i).GetComponent<Renderer>()).ToArray();
        }

        public static Renderer MonitorImage()
        {
            GameObject surface = Find("Fan_WarehouseEnergy_Additional_Terminal_PNG_Surface");
            return surface != null ? surface.GetComponent<Renderer>() : null;
        }

        public static string MonitorTexture()
        {
            return MonitorImage().sharedMaterial.GetTexture("_MainTex").name;
        }
    }
}
