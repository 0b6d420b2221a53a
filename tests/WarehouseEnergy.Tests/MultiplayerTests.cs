/*
 * Runs a host session and then client sessions in the same room, and compares what each one sees.
 * The constructor points PUN_ROOM_FOLDER at a fresh temp folder, and xUnit builds a new instance
 * per test. As a result, a room a host leaves behind is read only by the clients in that same
 * test. Gauge captures the tick widths so the host's final state can be compared with a
 * full-length client run.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Fan.WarehouseEnergy.Tests
{
    /// <summary>J8: a host run, then client runs of the same level in the room it left behind.</summary>
    public class MultiplayerTests
    {
        public MultiplayerTests()
        {
            Environment.SetEnvironmentVariable("PUN_ROOM_FOLDER", Directory.CreateTempSubdirectory("warehouse-room").FullName);
        }

        [Fact]
        public void Client_FindsTheHostsCrystalAndFollowsItsEnergyAndBeam()
        {
            // The host spawns the crystal; the client must instead receive it as a room object
            // with ViewID 11 and convert it.
            string host = World.Play("--role", "host", "--room", "j8", "--battery", "95");
            Assert.Contains("Physical energy crystal spawned", host);
            // Captured after the host run ends, as the reference for the full client run.
            double[] hostGauge = Gauge();

            // This client run ends while the host is charging the battery.
            string client = World.Play("--role", "client", "--room", "j8", "--battery", "95", "--seconds", "5.6");

            Assert.Contains("[PUN] Received room object 'Valuables/Surplus Valuable Big' with ViewID 11.", client);
            Assert.Contains("Crystal converted to a non-valuable physics object.", client);
            Assert.DoesNotContain("Physical energy crystal spawned", client);
            LineRenderer beam = World.Find("Crystal_Charging_Beam_Core").GetComponent<LineRenderer>();
            Assert.True(beam.enabled);
            // The beam's far end must sit exactly on the first battery.
            Assert.Equal(World.Level.Batteries[0].transform.position, beam.GetPosition(1));

            // A full-length client run must end with the host's gauge and the beam off.
            World.Play("--role", "client", "--room", "j8", "--battery", "95");

            Assert.Equal(hostGauge, Gauge());
            Assert.False(World.Find("Crystal_Charging_Beam_Core").GetComponent<LineRenderer>().enabled);
        }

        /// <summary>Each tick's width, to the precision of the float the energy travels as.</summary>
        private static double[] Gauge()
        {
            // World.Ticks() order is kept, so the arrays compare tick by tick.
            return World.Ticks().Select(t => Math.Round(t.transform.localScale.x, 5)).ToArray();
        }

        [Fact]
        public void F4_OnAClient_IsRefused()
        {
            // The short host run only has to create room f4.
            World.Play("--role", "host", "--room", "f4", "--seconds", "0.1");

            string client = World.Play("--role", "client", "--room", "f4", "--press-f4", "--seconds", "1");

            Assert.Contains("F4 test spawn is host-only in multiplayer.", client);
            Assert.Null(World.Find("Surplus Valuable Small(Clone)"));
        }
    }
}
