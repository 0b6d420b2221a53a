/*
 * Starts the plug-in through World, then checks its log, the config file it writes and the scene
 * objects it leaves behind. The cases cover a normal load and unload, an edited config value read
 * on the next start, phase PNG fallbacks, and an OBJ with no faces. Broken resources are set up in
 * a plug-in copy before the run, so each case works from its own files.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Fan.WarehouseEnergy.Tests
{
    /// <summary>J1: the plug-in as the loader starts it, its config file, its art files, its unload.</summary>
    public class LoadTests
    {
        [Fact]
        public void Load_WritesConfigLoadsArtAndUnloadDestroysWhatItMade()
        {
            string log = World.Play("--seconds", "6");

            Assert.Contains("Quota Surplus Energy 0.4.13 initialized.", log);
            Assert.Contains("Crystal model loaded: 24 mesh vertices, 4x4 texture, target height=2.55m.", log);
            Assert.Contains("Terminal PNG resources ready: 5/5 decoded from disk; 0 fallback phase(s).", log);
            // Any error line in the log fails the load, even when every expected line is present.
            Assert.DoesNotContain("[Error", log);
            string config = File.ReadAllText(World.ConfigFile);
            // Each line is checked only as a substring, so neither its order nor the section it
            // falls under is checked.
            foreach (string line in new[] { "[CrystalV2]", "Height = 2.55", "GlowRange = 7", "[ChargingSphere]", "Radius = 1.35", "CenterHeight = 0.55", "[General]", "DebugLogging = False" })
            {
                Assert.Contains(line, config);
            }

            Assert.NotNull(World.Find("Gold_Power_Crystal_Model"));
            // Object.Destroy is deferred in Unity, so one simulated frame must pass before the
            // unload checks can see the objects gone.
            Object.Destroy(World.Level.Manager);
            Simulation.Frame();
            Assert.Null(World.Find("Surplus Valuable Big(Clone)"));
            Assert.Null(World.Find("Fan_WarehouseEnergy_Additional_Terminal_Assembly"));
            // Every resource the plug-in made carries the FanWarehouseEnergy_ prefix, so this one
            // check covers textures and meshes alike.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll(typeof(Object)), o => o.name.StartsWith("FanWarehouseEnergy_"));
        }

        [Fact]
        public void EditedConfigValue_IsReadBackOnTheNextStartAndClampedWhereUsed()
        {
            // A short run just writes the default config file so there is one to edit.
            World.Play("--seconds", "0.1");
            File.WriteAllText(World.ConfigFile, File.ReadAllText(World.ConfigFile).Replace("Height = 2.55", "Height = 5"));

            string log = World.Replay(World.BuiltPlugin, "--seconds", "6");

            // The log reports the configured 5 as it was read, while the clamp applies only where
            // the height is used.
            Assert.Contains("target height=5.00m", log);
            // The mesh is built 3.5 m high, the clamp's top, and then stretched to the 0.6 m big prefab.
            Assert.Equal(0.6f / 3.5f, World.Find("Gold_Power_Crystal_Model").transform.localScale.y, 3);
        }

        [Fact]
        public void MissingOrUndecodablePhasePng_IsFilledFromTheNearestLoadedPhase()
        {
            // One PNG is deleted and one is made undecodable, so both failure paths run in the
            // same start.
            string plugin = World.PluginCopy(resources =>
            {
                File.Delete(Path.Combine(resources, "terminal_energy_n2.png"));
                File.WriteAllText(Path.Combine(resources, "terminal_energy_n4.png"), "not a picture");
            });

            string log = World.PlayWith(plugin, "--seconds", "1.5");

            Assert.Contains("Terminal energy display phase is missing:", log);
            Assert.Contains("Unity could not decode terminal energy display phase: terminal_energy_n4.png.", log);
            // Both missing phases here are filled from the phase one below them, leaving 3 of 5
            // decoded from disk.
            Assert.Contains("Terminal phase N2 is unavailable; using a temporary copy of N1", log);
            Assert.Contains("Terminal phase N4 is unavailable; using a temporary copy of N3", log);
            Assert.Contains("Terminal PNG resources ready: 3/5 decoded from disk; 2 fallback phase(s).", log);
            // The fallback texture's name records both the missing phase and its source.
            Assert.Equal("FanWarehouseEnergy_TerminalPhase_N2_FallbackFromN1", World.MonitorTexture());
        }

        [Fact]
        public void ObjWithoutFaces_LeavesTheCrystalWithoutAModel()
        {
            // Three vertices with no face lines give no triangles.
            string plugin = World.PluginCopy(resources => File.WriteAllText(Path.Combine(resources, "power_crystal.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\n"));

            string log = World.PlayWith(plugin, "--seconds", "6");

            Assert.Contains("OBJ contains no usable triangle mesh.", log);
            Assert.Contains("The bundled OBJ crystal could not be loaded. No crystal model was created", log);
            Assert.Null(World.Find("Gold_Power_Crystal_Model"));
            // The missing model does not stop the gauge: four non-null ticks are still found.
            Assert.Equal(4, World.Ticks().Count(t => t != null));
        }
    }
}
