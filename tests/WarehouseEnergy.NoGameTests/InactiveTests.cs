using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Fan.WarehouseEnergy.Example;
using UnityEngine;
using Xunit;

namespace Fan.WarehouseEnergy.NoGameTests
{
    /// <summary>
    /// The plug-in started where the game's assembly is missing, then where it lacks the members the plug-in
    /// needs. The game stand-in is never loaded in this test process, so the assembly named Assembly-CSharp
    /// that the plug-in finds is the one made here.
    /// </summary>
    public class InactiveTests
    {
        [Fact]
        public void WithoutTheGameOrItsMembers_ThePluginStaysInactiveAndSaysWhy()
        {
            Paths.GameRootPath = Directory.CreateTempSubdirectory("warehouse-game").FullName;

            Assert.Contains("[Error  :Quota Surplus Energy] Assembly-CSharp is not loaded. Warehouse Energy will remain inactive.", Start());

            ModuleBuilder game = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Assembly-CSharp"), AssemblyBuilderAccess.Run).DefineDynamicModule("Assembly-CSharp");
            foreach (string typeName in new[] { "ExtractionPoint", "ChargingStation", "ItemBattery" })
            {
                game.DefineType(typeName, TypeAttributes.Public, typeof(MonoBehaviour)).CreateType();
            }

            string log = Start();
            Assert.Contains("One or more expected game members were not found", log);
            Assert.DoesNotContain("initialized", log);
        }

        private static string Start()
        {
            Simulation.Reset();
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                Loader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "WarehouseEnergy.dll"));
                for (int frame = 0; frame < 50; frame++)
                {
                    Simulation.Frame();
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }
}
