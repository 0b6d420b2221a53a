/*
 * Builds one warehouse test level from game components and plays a haul through it on a clock.
 * LevelOptions carries the parsed command line into Level.Build. Build creates the main extraction
 * point with its surplus spawn and terminal, a shop point, a charging station, an asset manager
 * whose three surplus prefabs are also registered under Valuables/, the camera and the batteries,
 * and notes each battery's starting life. Build ends by adding a LevelDirector that shares the
 * options and the main point. The director's Update takes one step per frame once unscaled game
 * time passes each mark, so nothing happens unless frames run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace Fan.WarehouseEnergy.Example
{
    /// <summary>What the command line asks of the level and its play.</summary>
    public sealed class LevelOptions
    {
        /// <summary>
        /// Haul goal of the main extraction point; with the default haul of 36000 the director's
        /// surplus comes out as 36000 - 20000 = 16000.
        /// </summary>
        public int Goal = 20000;
        /// <summary>
        /// Dollar total the director puts on the deck in cubes worth at most 10000 each: 36000
        /// gives four cubes of 10000, 10000, 10000 and 6000.
        /// </summary>
        public int Haul = 36000;
        public float ChargeCost = 0.001f;
        /// <summary>
        /// One near battery per entry, each value its starting batteryLife; the index fixes its
        /// place on the ring and its ViewID, 10 + index.
        /// </summary>
        public readonly List<float> Batteries = new List<float>();
        public readonly List<float> FarBatteries = new List<float>();
        public bool PressF4;
        /// <summary>
        /// Program steps frames until unscaled time reaches this; the director's last step falls at
        /// 5 s, so a smaller value ends the run before the point closes.
        /// </summary>
        public float Seconds = 15f;
        /// <summary>
        /// Null unless Parse was given host or client; null plays without a room.
        /// </summary>
        public string Role;
        public string Room = "warehouse";
    }

    /// <summary>
    /// The game's part: one warehouse level built from the game's own objects. The extraction point with its
    /// deck, ramp, surplus spawn point and terminal screen; a shop point nearer the camera; the charging station;
    /// the asset manager with the three surplus prefabs; the main camera; the battery items.
    /// </summary>
    public sealed class Level
    {
        public const float DeckSize = 3f;
        /// <summary>
        /// Local position of the surplus spawn under the main extraction point, which stands at the
        /// origin, so it is also the world centre of the near-battery ring.
        /// </summary>
        public static readonly Vector3 SurplusSpawnPosition = new Vector3(0f, 1f, 0f);

        public ExtractionPoint Extraction;
        public ExtractionPoint Shop;
        /// <summary>
        /// Near batteries first, then far ones; StartingLives holds their lives at the same
        /// indices.
        /// </summary>
        public readonly List<ItemBattery> Batteries = new List<ItemBattery>();
        public readonly List<float> StartingLives = new List<float>();
        public GameObject Manager;

        public static Level Build(LevelOptions options)
        {
            Level level = new Level();
            int physGrabLayer = LayerMask.NameToLayer("PhysGrabObject");

            // ViewIDs in this level: 1 for the main point, 2 for the shop, 10 + i for near and 30
            // + i for far batteries; the two battery ranges stay apart only while there are at
            // most 20 near batteries.
            level.Extraction = CreateExtractionPoint("Extraction Point", Vector3.zero, DeckSize, options.Goal, 1);
            level.Extraction.surplusSpawnTransform = new GameObject("Surplus Spawn").transform;
            level.Extraction.surplusSpawnTransform.SetParent(level.Extraction.transform, false);
            level.Extraction.surplusSpawnTransform.localPosition = SurplusSpawnPosition;
            // emojiScreen gets the Emoji Text transform inside the terminal, not the terminal
            // root.
            level.Extraction.emojiScreen = CreateTerminal();

            // Smaller shop point 2.6 units toward the camera, with its own goal of 5000; the
            // director never touches it.
            level.Shop = CreateExtractionPoint("Shop Extraction Point", new Vector3(0f, 0f, -2.6f), 1.6f, 5000, 2);
            level.Shop.isShop = true;

            GameObject station = new GameObject("Charging Station");
            station.transform.position = new Vector3(5f, 0f, 5f);
            station.AddComponent<ChargingStation>().batteryChargeCost = options.ChargeCost;

            AssetManager assets = new GameObject("Asset Manager").AddComponent<AssetManager>();
            assets.surplusValuableSmall = CreateSurplusPrefab("Surplus Valuable Small", 0.3f, physGrabLayer);
            assets.surplusValuableMedium = CreateSurplusPrefab("Surplus Valuable Medium", 0.45f, physGrabLayer);
            assets.surplusValuableBig = CreateSurplusPrefab("Surplus Valuable Big", 0.6f, physGrabLayer);

            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.transform.position = new Vector3(0f, 1.7f, -1.6f);
            // The camera stands 1.7 up and 1.6 behind the origin, looking along +z tilted down by
            // atan(0.35), about 19 degrees, toward the deck.
            camera.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -0.35f, 1f), Vector3.up);
            camera.AddComponent<Camera>();

            // Near batteries stand on a ring around the crystal's spawn point, inside its charging sphere.
            for (int i = 0; i < options.Batteries.Count; i++)
            {
                // Even spacing by count: three batteries sit at 0, 120 and 240 degrees, the first
                // at spawn + (0.6, 0.4, 0), that is world (0.6, 1.4, 0).
                float angle = i * 2f * (float)Math.PI / Math.Max(1, options.Batteries.Count);
                Vector3 offset = new Vector3((float)Math.Cos(angle) * 0.6f, 0.4f, (float)Math.Sin(angle) * 0.6f);
                level.Batteries.Add(CreateBattery("Battery " + (i + 1), SurplusSpawnPosition + offset, options.Batteries[i], 10 + i, physGrabLayer));
            }
            for (int i = 0; i < options.FarBatteries.Count; i++)
            {
                level.Batteries.Add(CreateBattery("Far Battery " + (i + 1), SurplusSpawnPosition + new Vector3(6f, 0f, i), options.FarBatteries[i], 30 + i, physGrabLayer));
            }
            // Lives are read back after both loops so StartingLives lines up index for index with
            // Batteries.
            foreach (ItemBattery battery in level.Batteries)
            {
                level.StartingLives.Add(battery.batteryLife);
            }

            LevelDirector director = new GameObject("Level Director").AddComponent<LevelDirector>();
            director.Options = options;
            director.Extraction = level.Extraction;
            return level;
        }

        private static ExtractionPoint CreateExtractionPoint(string name, Vector3 position, float deckSize, int goal, int viewId)
        {
            GameObject root = new GameObject(name);
            root.transform.position = position;
            ExtractionPoint point = root.AddComponent<ExtractionPoint>();
            point.haulGoal = goal;
            point.photonView = root.AddComponent<PhotonView>();
            point.photonView.ViewID = viewId;

            point.platform = new GameObject("Platform").transform;
            point.platform.SetParent(root.transform, false);

            GameObject deck = GameObject.CreatePrimitive(PrimitiveType.Cube);
            deck.name = "Deck";
            deck.transform.SetParent(point.platform, false);
            // The deck is 0.2 thick with its centre 0.1 down, so its top lies flush with the
            // platform's origin.
            deck.transform.localPosition = new Vector3(0f, -0.1f, 0f);
            deck.transform.localScale = new Vector3(deckSize, 0.2f, deckSize);

            GameObject ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ramp.name = "Ramp";
            ramp.transform.SetParent(point.platform, false);
            // For the default deckSize 3 the ramp centre is at x = 2.15; 1.5 long and tilted 30
            // degrees, it reaches 0.75 * cos 30 ≈ 0.65 either way, so its inner end meets the deck
            // edge at 1.5 and its outer end lies near 2.8.
            ramp.transform.localPosition = new Vector3(deckSize * 0.5f + 0.65f, -0.35f, 0f);
            ramp.transform.localRotation = Quaternion.AngleAxis(30f, Vector3.forward);
            ramp.transform.localScale = new Vector3(1.5f, 0.1f, deckSize);
            point.ramp = ramp.transform;
            return point;
        }

        /// <summary>The point's terminal: a Screen holding Display Square (the housing) and dirt 11 (the screen plane).</summary>
        private static Transform CreateTerminal()
        {
            // Placed in world space and not parented to the extraction point, so it stays active
            // when the director deactivates the point.
            GameObject terminal = new GameObject("Extraction Terminal");
            terminal.transform.position = new Vector3(0f, 1.4f, 2.2f);
            Transform screen = new GameObject("Screen").transform;
            screen.SetParent(terminal.transform, false);

            GameObject housing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            housing.name = "Display Square";
            housing.transform.SetParent(screen, false);
            housing.transform.localScale = new Vector3(0.8f, 0.6f, 0.1f);

            GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plane.name = "dirt 11";
            plane.transform.SetParent(screen, false);
            plane.transform.localPosition = new Vector3(0f, 0f, -0.06f);
            // LookRotation(up, back) turns the cube's thin local y toward -z, so a 0.7 wide, 0.5
            // tall face looks at the camera, its front at -0.065, just before the housing's front
            // at -0.05.
            plane.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.back);
            plane.transform.localScale = new Vector3(0.7f, 0.01f, 0.5f);

            Transform emoji = new GameObject("Emoji Text").transform;
            emoji.SetParent(screen, false);
            emoji.localPosition = new Vector3(0f, 0f, -0.07f);
            return emoji;
        }

        /// <summary>A prefab asset as the game ships it, also loadable from Resources under Valuables/.</summary>
        private static GameObject CreateSurplusPrefab(string name, float size, int layer)
        {
            // The root has no renderer; the visible part is the Surplus Sigil child. Its
            // PhotonView gets no ViewID here; each spawned copy is given one.
            GameObject root = new GameObject(name);
            root.layer = layer;
            root.AddComponent<PhotonView>();
            root.AddComponent<Rigidbody>();
            root.AddComponent<PhysGrabObject>();
            PhysGrabObjectImpactDetector detector = root.AddComponent<PhysGrabObjectImpactDetector>();
            detector.valuableObject = root.AddComponent<ValuableObject>();
            detector.valuableObject.physAttributePreset = new PhysAttribute { name = "Phys Surplus" };
            detector.valuableObject.durabilityPreset = new Durability { name = "Durability Surplus" };
            root.AddComponent<SurplusValuable>();

            GameObject sigil = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sigil.name = "Surplus Sigil";
            sigil.layer = layer;
            sigil.transform.SetParent(root.transform, false);
            sigil.transform.localPosition = new Vector3(0f, size * 0.5f, 0f);
            sigil.transform.localScale = Vector3.one * size;

            // Registering as Valuables/ plus the name lets Resources.Load, which
            // PhotonNetwork.InstantiateRoomObject uses, find it by that path.
            Resources.AddPrefab("Valuables/" + name, root);
            return root;
        }

        private static ItemBattery CreateBattery(string name, Vector3 position, float life, int viewId, int layer)
        {
            GameObject item = GameObject.CreatePrimitive(PrimitiveType.Cube);
            item.name = name;
            item.layer = layer;
            item.transform.position = position;
            item.transform.localScale = Vector3.one * 0.25f;
            item.AddComponent<PhotonView>().ViewID = viewId;
            ItemBattery battery = item.AddComponent<ItemBattery>();
            battery.batteryLife = life;
            return battery;
        }
    }

    /// <summary>
    /// Plays the level in game time as the game would: F4 at 0.5 s, the haul on the deck at 1 s, the extraction
    /// counting it at 2 s, State.Complete at 4 s, the point closing at 5 s.
    /// </summary>
    public sealed class LevelDirector : MonoBehaviour
    {
        public LevelOptions Options;
        public ExtractionPoint Extraction;
        private readonly List<GameObject> _haul = new List<GameObject>();
        /// <summary>
        /// Counts steps done, 0 to 5; each Update runs at most one step, so after a long gap the
        /// due steps still run in order, one per frame.
        /// </summary>
        private int _step;

        private void Update()
        {
            float now = Time.unscaledTime;
            if (_step == 0 && now >= 0.5f)
            {
                _step++;
                if (Options.PressF4)
                {
                    Say("the player presses F4.");
                    Simulation.PressKey(KeyCode.F4);
                }
            }
            else if (_step == 1 && now >= 1f)
            {
                _step++;
                for (int remaining = Options.Haul, i = 0; remaining > 0; remaining -= 10000, i++)
                {
                    GameObject valuable = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    valuable.name = "Valuable " + (i + 1);
                    valuable.layer = LayerMask.NameToLayer("PhysGrabObject");
                    // Four to a row, 0.6 apart: x runs -1 to 0.8 and each row steps 0.6 back from
                    // z = 0.6, so cube 5 lands at (-1, 0.2, 0); centres stay on the ±1.5 deck for
                    // up to 16 cubes.
                    valuable.transform.position = new Vector3(-1f + (i % 4) * 0.6f, 0.2f, 0.6f - (i / 4) * 0.6f);
                    valuable.transform.localScale = Vector3.one * 0.4f;
                    valuable.AddComponent<ValuableObject>().dollarValueOverride = Math.Min(10000, remaining);
                    _haul.Add(valuable);
                }
                Say("valuables worth $" + Options.Haul + " are put on the deck.");
            }
            else if (_step == 2 && now >= 2f)
            {
                _step++;
                // The count is written straight into the point: surplus is the haul over the goal,
                // never negative, so 36000 against 20000 gives 16000 and 15000 gives 0.
                Extraction.haulCurrent = Options.Haul;
                Extraction.haulSurplus = Math.Max(0, Options.Haul - Extraction.haulGoal);
                Extraction.currentState = ExtractionPoint.State.Extracting;
                foreach (GameObject valuable in _haul) { Destroy(valuable); }
                Say("the extraction counts the haul: haulCurrent=$" + Extraction.haulCurrent + ", haulSurplus=$" + Extraction.haulSurplus + ".");
            }
            else if (_step == 3 && now >= 4f)
            {
                _step++;
                Extraction.currentState = ExtractionPoint.State.Complete;
                Say("the extraction point enters State.Complete.");
            }
            else if (_step == 4 && now >= 5f)
            {
                _step++;
                // Deactivating the point's GameObject takes its platform, deck, ramp and surplus
                // spawn with it.
                Extraction.gameObject.SetActive(false);
                Say("the extraction point closes.");
            }
        }

        private static void Say(string message)
        {
            Console.WriteLine("[Level] " + Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture) + "s: " + message);
        }
    }
}
