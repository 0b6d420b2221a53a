/*
 * Each test runs the example level through World.Play with command-line style options such as
 * --haul, --battery, --goal and --seconds, then checks the returned log text, objects looked up by
 * name through World.Find and the states of their components. Several tests call World.Play more
 * than once, and each later assertion reads the state left by the most recent call. Across the
 * haul tests, the logged surplus is always the haul minus $20000: 60000 gives $40000, 26000 gives
 * $6000 and 18000 is below the goal.
 */
using System.Linq;
using Fan.WarehouseEnergy.Example;
using UnityEngine;
using Xunit;

namespace Fan.WarehouseEnergy.Tests
{
    /// <summary>J2 to J7, each through the example's level, then the branches they rest on.</summary>
    public class LevelTests
    {
        [Fact]
        public void F4_SpawnsTheSmallSurplusPrefabWorthAHundredThousandAheadOfTheCamera()
        {
            string log = World.Play("--press-f4", "--seconds", "0.6");

            Assert.Contains("F4 test spawn: created Surplus Valuable Small with a $100,000 value.", log);
            GameObject spawned = World.Find("Surplus Valuable Small(Clone)");
            Transform camera = Camera.main.transform;
            // The spawn point is 1.6 units along the camera's forward direction and 0.25 below it,
            // and the check allows a distance of 1e-4 for float rounding.
            Vector3 expected = camera.position + camera.forward * 1.6f + Vector3.down * 0.25f;
            Assert.True((spawned.transform.position - expected).magnitude < 1e-4f);
            Assert.Equal(100000f, spawned.GetComponent<ValuableObject>().dollarValueCurrent);
        }

        [Fact]
        public void Tracker_GoesToTheNonShopPointWithAGoal()
        {
            string log = World.Play("--seconds", "0.5");

            Assert.Contains("registered an invisible crystal tracker at ExtractionPoint 'Extraction Point', platform 'Platform', deckSource='PlatformRendererLocalBounds', deckObject='Deck'", log);
            // Only the non-shop point counts; the shop point must never get a tracker.
            Assert.Contains("from 1 active non-shop point(s)", log);
            Assert.DoesNotContain("'Shop Extraction Point'", log);

            log = World.Play("--goal", "0", "--seconds", "0.5");

            // With a goal of 0 the point is left waiting for a quota, and no tracker is
            // registered.
            Assert.Contains("awaitingQuota=1", log);
            Assert.DoesNotContain("registered an invisible crystal tracker", log);

            // With no deck renderer left, the deck is found from the platform's colliders.
            World.Play("--seconds", "0");
            World.Find("Deck").GetComponent<Renderer>().enabled = false;
            Assert.Contains("deckSource='PlatformColliderLocalBounds', deckObject='Deck'", World.Frames(1));
        }

        [Fact]
        public void HaulBelowTheGoal_DropsTheTrackerWhenThePointClosesAndSpawnsNothing()
        {
            string log = World.Play("--haul", "18000", "--battery", "40");

            Assert.Contains("registered an invisible crystal tracker", log);
            Assert.DoesNotContain("Warehouse surplus reward", log);
            Assert.DoesNotContain("Physical energy crystal spawned", log);
            Assert.Null(World.Find("Fan_WarehouseEnergy_Additional_Terminal_Assembly"));
            // The battery keeps its starting 40, which shows that nothing was charged.
            Assert.Equal(40f, World.Level.Batteries[0].batteryLife);
        }

        [Fact]
        public void Reward_StoresOneCellPerFullSevenThousandOnceTheValuesHeldStill()
        {
            string log = World.Play("--seconds", "3.2");
            Assert.DoesNotContain("Warehouse surplus reward", log);

            log = World.Play("--seconds", "6");

            // The default surplus of $16000 divided by 7000 is 2.28, so 2 full cells of the 4 are
            // filled and the first two Ticks light.
            Assert.Contains("Warehouse surplus reward: $16000 -> 2 crystal cell(s), 2/4 filled.", log);
            Assert.Equal(new[] { true, true, false, false }, World.Ticks().Select(t => t.enabled).ToArray());
        }

        [Fact]
        public void Reward_IsNothingBelowSevenThousandAndAtMostFourCells()
        {
            // A surplus of $6000 is below one cell's 7000, so no cell fills; in the second run
            // $40000 would give 5 full cells, but the count stops at 4.
            string log = World.Play("--haul", "26000", "--seconds", "6");
            Assert.DoesNotContain("Warehouse surplus reward", log);
            Assert.All(World.Ticks(), t => Assert.False(t.enabled));

            log = World.Play("--haul", "60000", "--seconds", "6");
            Assert.Contains("Warehouse surplus reward: $40000 -> 4 crystal cell(s), 4/4 filled.", log);
            Assert.All(World.Ticks(), t => Assert.True(t.enabled));
        }

        [Fact]
        public void Monitor_ShowsOnePhasePerSevenThousandOfLiveOverpayment()
        {
            World.Play("--seconds", "15");
            // The default $16000 surplus gives 2 whole sevens, hence phase N2.
            Assert.Equal("FanWarehouseEnergy_TerminalPhase_N2", World.MonitorTexture());
            Assert.True(World.MonitorImage().enabled);
            // The shipped phases are 22x17 pixels, and the image keeps that width to height on the screen.
            Vector3 imageSize = World.MonitorImage().bounds.size;
            // The last argument compares the ratios to 2 decimal places.
            Assert.Equal(22f / 17f, imageSize.x / imageSize.y, 2);

            // Before the extraction counts anything, the valuables standing on the deck already count.
            string log = World.Play("--haul", "50000", "--seconds", "1.5");
            // A $30000 surplus from the $50000 on the deck gives 4 whole sevens, hence N4.
            Assert.Contains("platformValuables=$50000; haulCurrent=$0; haulSurplus=$0; PNG=N4.", log);

            World.Play("--haul", "26000", "--seconds", "3");
            // A $6000 surplus gives 0 phases, so the image is hidden.
            Assert.False(World.MonitorImage().enabled);
        }

        [Fact]
        public void Crystal_SpawnsAfterTheSettleDelayAsANonValuableWithModelLightsBeamAndGauge()
        {
            string log = World.Play("--seconds", "5.44");
            Assert.Contains("confirmed collection-point closure", log);
            // At 5.44 seconds the closure is confirmed but the settle delay has not yet passed; by
            // 5.5 the crystal exists.
            Assert.DoesNotContain("Physical energy crystal spawned", log);

            log = World.Play("--seconds", "5.5");

            Assert.Contains("Physical energy crystal spawned from the vanilla Surplus Valuable Big valuable prefab at (0.000, 1.000, 0.000); surplus=$16000; tier=BIG", log);
            GameObject crystal = World.Find("Surplus Valuable Big(Clone)");
            Assert.Null(crystal.GetComponent<ValuableObject>());
            Assert.Null(crystal.GetComponent<SurplusValuable>());
            NotValuableObject notValuable = crystal.GetComponent<NotValuableObject>();
            Assert.False(notValuable.hasHealth);
            Assert.Equal("Phys Surplus", notValuable.physAttributePreset.name);
            PhysGrabObjectImpactDetector detector = crystal.GetComponent<PhysGrabObjectImpactDetector>();
            Assert.False(detector.isValuable);
            Assert.Null(detector.valuableObject);
            Assert.Equal(0f, detector.fragility);
            Assert.False(World.Find("Surplus Sigil").GetComponent<Renderer>().enabled);

            Assert.True(World.Find("Gold_Power_Crystal_Model").transform.IsChildOf(crystal.transform));
            Assert.NotNull(World.Find("Crystal_Golden_Light").GetComponent<Light>());
            Assert.NotNull(World.Find("Crystal_Golden_Fill_Light").GetComponent<Light>());
            Assert.NotNull(World.Find("Crystal_Charging_Beam_Glow").GetComponent<LineRenderer>());
            Assert.NotNull(World.Find("Crystal_Charging_Beam_Core").GetComponent<LineRenderer>());
            // With no batteries present the two stored cells stay lit after the crystal spawns.
            Assert.Equal(new[] { true, true, false, false }, World.Ticks().Select(t => t.enabled).ToArray());
        }

        [Fact]
        public void CrystalTier_IsSmallUpToFiveThousandMediumUpToTenThousandThenBig()
        {
            // The surpluses are $5000, $10000 and $10001, which puts the bounds at 5000 for SMALL
            // and 10000 for MEDIUM, inclusive.
            Assert.Contains("tier=SMALL", World.Play("--haul", "25000", "--seconds", "6"));
            Assert.Contains("tier=MEDIUM", World.Play("--haul", "30000", "--seconds", "6"));
            Assert.Contains("tier=BIG", World.Play("--haul", "30001", "--seconds", "6"));
        }

        [Fact]
        public void Charging_SpendsTheCrystalOnNearBatteriesAndPointsTheBeamAtThem()
        {
            string log = World.Play("--battery", "40", "--battery", "90", "--far-battery", "10");

            Assert.Contains("[CrystalCharge] item='Battery", log);
            ItemBattery[] batteries = World.Level.Batteries.ToArray();
            // 2 cells are 0.046667 of energy; at a cost of 0.001 a unit they buy 46.667 units of battery life.
            Assert.Equal(46.667f, batteries[0].batteryLife + batteries[1].batteryLife - 130f, 2);
            // The far battery keeps its 10, so it is out of the crystal's reach.
            Assert.Equal(10f, batteries[2].batteryLife);
            // All Ticks off means both cells were spent.
            Assert.All(World.Ticks(), t => Assert.False(t.enabled));
            Vector3 target = World.Find("Crystal_Charging_Beam_Core").GetComponent<LineRenderer>().GetPosition(1);
            // The beam core's second point must sit exactly on one of the two near batteries.
            Assert.Contains(batteries.Take(2), b => b.transform.position.Equals(target));
        }

        [Fact]
        public void Charging_LeavesFullAndFarBatteriesAlone()
        {
            string log = World.Play("--battery", "100", "--far-battery", "10");

            Assert.Contains("Warehouse crystal scan: 0 undercharged ItemBattery object(s)", log);
            Assert.Equal(new[] { 100f, 10f }, World.Level.Batteries.Select(b => b.batteryLife).ToArray());
            // With no battery to charge, the crystal keeps both cells.
            Assert.Equal(new[] { true, true, false, false }, World.Ticks().Select(t => t.enabled).ToArray());
        }

        [Fact]
        public void Charging_WaitsAndWarnsWhileTheStationCostIsZero()
        {
            string log = World.Play("--charge-cost", "0", "--battery", "40");

            Assert.Contains("is present but batteryChargeCost is still 0. Charging will stay disabled", log);
            Assert.Equal(40f, World.Level.Batteries[0].batteryLife);
            // While the cost is 0, the second cell stays stored instead of being spent.
            Assert.True(World.Ticks()[1].enabled);
        }
    }
}
