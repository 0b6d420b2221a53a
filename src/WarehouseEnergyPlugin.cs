/*
 * Builds a gold energy crystal at the extraction point chosen for the current level and spends its
 * stored energy charging nearby battery items. Awake resolves the game's types and members by
 * reflection and loads the artwork; Update then drives everything from Time.unscaledTime timers.
 * Each tracked point gets a PadState: once the quota is met, the point reaches Complete and the
 * collection point closes, the host spawns a stock surplus valuable as a room object. That object
 * loses its valuable behaviour and gets the crystal presentation, with surplus turned into up to
 * four $7,000 cells. Other peers find the crystal by a marker in its instantiation data and follow
 * its energy and charging beam through a WarehouseEnergyNetwork relay, while a cloned monitor
 * beside the point's emoji screen shows one of five PNG phases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Fan.WarehouseEnergy
{
    /// <summary>
    /// BepInEx registers the plugin from these three constants, and the GUID also names the config
    /// file that BindConfiguration writes to.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class WarehouseEnergyPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "fan.repo.warehouseenergy";
        public const string PluginName = "Quota Surplus Energy";
        public const string PluginVersion = "0.4.13";

        /// <summary>
        /// Pads are keyed by the ExtractionPoint's instance ID when ScanExtractionPoints creates
        /// them, or by the crystal root's instance ID when ProcessNetworkCrystalSpawns creates one
        /// on a client. Entries are removed only through _removeIds after the Update loop, or all
        /// at once in OnDestroy.
        /// </summary>
        private readonly Dictionary<int, PadState> _pads = new Dictionary<int, PadState>();
        /// <summary>
        /// Reused each frame to collect keys for removal, because a Dictionary cannot be changed
        /// while foreach is enumerating it.
        /// </summary>
        private readonly List<int> _removeIds = new List<int>();
        /// <summary>
        /// PhotonView IDs of crystals that have already been configured on this peer, so a repeat
        /// network scan does not configure the same object twice.
        /// </summary>
        private readonly HashSet<int> _processedCrystalViewIds = new HashSet<int>();

        /// <summary>
        /// One reward cell per full $7,000 of surplus, using integer division: $13,999 gives one
        /// cell and $14,000 gives two.
        /// </summary>
        private const int MoneyPerReward = 7000;
        /// <summary>
        /// Crystal capacity in cells. It also sizes the phase arrays to five slots, N0 for no cells
        /// up to N4 for four.
        /// </summary>
        private const int CrystalMaxSegments = 4;
        /// <summary>
        /// Energy per cell, in the same units as the stock batteryChargeCost, so dividing by that
        /// cost gives battery points. Four cells times 0.0233 equals the cap below.
        /// </summary>
        private const double EnergyFractionPerCrystalCell = 0.023333333333333334; // 2.3333%
        private const double MaxCrystalEnergyFraction = 0.09333333333333334;      // 9.3333%
        /// <summary>
        /// Energy at or below this is treated as zero, so float residue cannot keep charging or the
        /// gauge alive.
        /// </summary>
        private const double CrystalEnergyEpsilon = 1e-9;
        /// <summary>
        /// Battery points requested per second from each item. At 60 fps one frame asks for 20/60,
        /// about 0.333 points.
        /// </summary>
        private const float OriginalChargeRate = 20f;
        /// <summary>
        /// Seconds of unscaled time between extraction-point scans, run from Update.
        /// </summary>
        private const float ExtractionScanInterval = 0.25f;
        private const float ItemScanInterval = 0.5f;
        private const float TerminalSurplusScanInterval = 0.35f;
        /// <summary>
        /// The goal/haul/surplus signature must stay unchanged for this long before MonitorQuota
        /// grants cells, so amounts that are still changing are not rewarded early.
        /// </summary>
        private const float RewardStabilityDelay = 1.25f;
        /// <summary>
        /// After closure is first seen, Update waits this long before the host spawns the crystal.
        /// </summary>
        private const float ClosureSettleDelay = 0.45f;
        private const float NetworkCrystalScanInterval = 0.25f;
        /// <summary>
        /// Stored in slot 3 of the crystal's Photon instantiation data; clients match it exactly to
        /// tell crystal spawns from ordinary valuables.
        /// </summary>
        private const string CrystalInstantiationMarker = "FWE_CRYSTAL_PHYSICAL_V1";

        /// <summary>
        /// Game types and members resolved once in Awake. A null entry turns off only the feature
        /// that needs it, except the set checked at the end of Awake, which is required.
        /// </summary>
        private Type _extractionPointType;
        private Type _chargingStationType;
        private Type _itemBatteryType;
        private FieldInfo _haulSurplusField;
        private FieldInfo _haulGoalField;
        private FieldInfo _haulCurrentField;
        private FieldInfo _currentStateField;
        /// <summary>
        /// Boxed value of the state enum's Complete member, compared with Equals against the boxed
        /// value of currentState.
        /// </summary>
        private object _completeStateValue;
        private FieldInfo _isShopField;
        private FieldInfo _platformField;
        private FieldInfo _rampField;
        private FieldInfo _surplusSpawnTransformField;
        private FieldInfo _emojiScreenField;
        private FieldInfo _batteryLifeField;
        private MethodInfo _receiveChargeMethod;
        private MethodInfo _masterOrSingleplayerMethod;
        private MethodInfo _layerMaskMethod;
        private Type _assetManagerType;
        private Type _valuableObjectType;
        private FieldInfo _assetManagerInstanceField;
        private PropertyInfo _assetManagerInstanceProperty;
        private FieldInfo _surplusValuableSmallField;
        private FieldInfo _surplusValuableMediumField;
        private FieldInfo _surplusValuableBigField;
        private Type _physGrabObjectType;
        private Type _notValuableObjectType;
        private Type _surplusValuableType;
        private Type _physGrabObjectImpactDetectorType;
        private FieldInfo _notValuableHasHealthField;
        private FieldInfo _impactDetectorFragilityField;
        private FieldInfo _impactDetectorIsValuableField;
        private FieldInfo _impactDetectorValuableObjectField;
        private FieldInfo _spawnTorqueField;
        private FieldInfo _dollarValueOriginalField;
        private FieldInfo _dollarValueCurrentField;
        private FieldInfo _dollarValueOverrideField;
        private FieldInfo _dollarValueSetField;

        /// <summary>
        /// Stock energy cost per battery point, read from a live ChargingStation. It stays 0 until
        /// a station reports a positive value, and charging waits until then.
        /// </summary>
        private double _batteryChargeCost;
        /// <summary>
        /// NaN means nothing has been logged yet, so the first positive cost is always reported.
        /// </summary>
        private double _lastLoggedChargeCost = double.NaN;
        /// <summary>
        /// -1 selects every layer for OverlapSphere until the game's phys-grab mask returns a
        /// nonzero value.
        /// </summary>
        private int _stockItemLayerMask = -1;
        private float _lastLoggedChargeRadius = -1f;

        /// <summary>
        /// Next allowed time for each rate-limited action, compared with Time.unscaledTime. The 0
        /// start values let every action run on the first frame.
        /// </summary>
        private float _nextChargeCostWarning;
        private float _nextExtractionScan;
        private float _nextStockSettingsScan;
        private float _nextNoExtractionWarning;
        private float _nextCrystalCreationAttempt;
        private float _nextNetworkCrystalScan;
        /// <summary>
        /// Set only at the end of a successful Awake. While false, Update does nothing.
        /// </summary>
        private bool _typesReady;

        /// <summary>
        /// Bound in BindConfiguration. Values are clamped where they are read, not where they are
        /// bound.
        /// </summary>
        private ConfigEntry<float> _crystalHeight;
        private ConfigEntry<float> _glowRange;
        private ConfigEntry<float> _chargeRadius;
        private ConfigEntry<float> _chargeCenterHeight;
        private ConfigEntry<bool> _debugLogging;

        /// <summary>
        /// Shared assets made in CreateMaterials and destroyed in OnDestroy. Renderers receive them
        /// through sharedMaterial, so every crystal uses the same instances.
        /// </summary>
        private Material _crystalMaterial;
        private Material _segmentOffMaterial;
        private Material _segmentOnMaterial;
        private Material _chargingBeamGlowMaterial;
        private Material _chargingBeamCoreMaterial;
        private Texture2D _crystalTexture;
        private Mesh _crystalMesh;
        private string _resourceDirectory;
        /// <summary>
        /// Indexed by lit cell count 0..4. LoadTerminalPhaseTextures fills any missing slot with a
        /// copy, so either all usable slots are set or none are.
        /// </summary>
        private readonly Texture2D[] _terminalPhaseTextures = new Texture2D[CrystalMaxSegments + 1];
        private readonly Material[] _terminalPhaseMaterials = new Material[CrystalMaxSegments + 1];

        /// <summary>
        /// Configuration is bound first because CreateMaterials reads the crystal height. Any early
        /// return below leaves _typesReady false, which keeps Update idle for the rest of the
        /// session.
        /// </summary>
        private void Awake()
        {
            BindConfiguration();
            CreateMaterials();

            try
            {
                // Finds the game's scripting assembly by exact simple name among the assemblies
                // already loaded.
                Assembly gameAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "Assembly-CSharp", StringComparison.Ordinal));

                if (gameAssembly == null)
                {
                    Logger.LogError("Assembly-CSharp is not loaded. Warehouse Energy will remain inactive.");
                    return;
                }

                // GetType with throwOnError false returns null for a missing type, and the check
                // below reports it.
                _extractionPointType = gameAssembly.GetType("ExtractionPoint", false);
                _chargingStationType = gameAssembly.GetType("ChargingStation", false);
                _itemBatteryType = gameAssembly.GetType("ItemBattery", false);
                _assetManagerType = gameAssembly.GetType("AssetManager", false);
                _valuableObjectType = gameAssembly.GetType("ValuableObject", false);

                // These three types are required. Without them no pad, reward or charging can
                // work.
                if (_extractionPointType == null || _chargingStationType == null || _itemBatteryType == null)
                {
                    Logger.LogError("Could not locate one or more original game types: ExtractionPoint, ChargingStation, ItemBattery.");
                    return;
                }

                // Each member lookup includes non-public instance members, because the game's
                // fields may be private.
                _haulSurplusField = _extractionPointType.GetField(
                    "haulSurplus",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _haulGoalField = _extractionPointType.GetField(
                    "haulGoal",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _haulCurrentField = _extractionPointType.GetField(
                    "haulCurrent",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _currentStateField = _extractionPointType.GetField(
                    "currentState",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // Enum.Parse is case-sensitive here. If parsing fails, _completeStateValue stays
                // null, and the required-member check below then stops initialization.
                if (_currentStateField != null && _currentStateField.FieldType.IsEnum)
                {
                    try { _completeStateValue = Enum.Parse(_currentStateField.FieldType, "Complete", false); }
                    catch (Exception stateError) { Logger.LogWarning("Could not resolve ExtractionPoint.State.Complete: " + stateError.Message); }
                }

                _isShopField = _extractionPointType.GetField(
                    "isShop",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _platformField = _extractionPointType.GetField(
                    "platform",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _rampField = _extractionPointType.GetField(
                    "ramp",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _surplusSpawnTransformField = _extractionPointType.GetField(
                    "surplusSpawnTransform",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _emojiScreenField = _extractionPointType.GetField(
                    "emojiScreen",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // emojiScreen is optional. Without it, BuildTerminalEnergyMonitor can only fall
                // back to searching the point's children by name.
                if (_emojiScreenField == null)
                {
                    Logger.LogWarning("ExtractionPoint.emojiScreen was not found. The energy monitor will remain disabled; no guessed world coordinates will be used.");
                }
                else
                {
                    Logger.LogInfo("Resolved ExtractionPoint.emojiScreen as " + _emojiScreenField.FieldType.FullName + ". The extra monitor will anchor to the original emoji display.");
                }


                // PhysGrabObject and its spawnTorque field are needed only to spawn the physical
                // crystal; their absence is reported below without stopping initialization.
                _physGrabObjectType = gameAssembly.GetType("PhysGrabObject", false);
                if (_physGrabObjectType != null)
                {
                    _spawnTorqueField = _physGrabObjectType.GetField(
                        "spawnTorque",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                // These types are used by PrepareCrystalAsNonValuable to strip valuable behaviour
                // from the spawned crystal. Each may be null, and the matching step is then
                // skipped.
                _notValuableObjectType = gameAssembly.GetType("NotValuableObject", false);
                _surplusValuableType = gameAssembly.GetType("SurplusValuable", false);
                _physGrabObjectImpactDetectorType = gameAssembly.GetType("PhysGrabObjectImpactDetector", false);

                if (_notValuableObjectType != null)
                {
                    _notValuableHasHealthField = _notValuableObjectType.GetField(
                        "hasHealth",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                if (_physGrabObjectImpactDetectorType != null)
                {
                    _impactDetectorFragilityField = _physGrabObjectImpactDetectorType.GetField(
                        "fragility",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _impactDetectorIsValuableField = _physGrabObjectImpactDetectorType.GetField(
                        "isValuable",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _impactDetectorValuableObjectField = _physGrabObjectImpactDetectorType.GetField(
                        "valuableObject",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                // batteryLife is read before and after each charge to measure how much the game
                // actually accepted.
                _batteryLifeField = _itemBatteryType.GetField(
                    "batteryLife",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // Looks up only the instance overload taking exactly one float, which is what
                // ChargeItems passes.
                _receiveChargeMethod = _itemBatteryType.GetMethod(
                    "ReceiveCharge",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(float) },
                    null);

                // Searches every type for a parameterless static method of this name that returns
                // bool; IsMasterClientOrSingleplayer and IsAuthority call it first.
                _masterOrSingleplayerMethod = FindStaticMethod(gameAssembly, "IsMasterClientOrSingleplayer", typeof(bool));

                // A null return type accepts any return type. RefreshOriginalItemLayerMask later
                // reads the result's value property.
                _layerMaskMethod = FindStaticMethod(gameAssembly, "LayerMaskGetPhysGrabObject", null);

                // The singleton may be a field or a property. Both are resolved, and
                // GetAssetManagerInstance tries the field first.
                if (_assetManagerType != null)
                {
                    _assetManagerInstanceField = _assetManagerType.GetField(
                        "instance",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    _assetManagerInstanceProperty = _assetManagerType.GetProperty(
                        "instance",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    _surplusValuableSmallField = _assetManagerType.GetField(
                        "surplusValuableSmall",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    _surplusValuableMediumField = _assetManagerType.GetField(
                        "surplusValuableMedium",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    _surplusValuableBigField = _assetManagerType.GetField(
                        "surplusValuableBig",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                // These four fields let the F4 spawn set a value, let PrepareCrystalAsNonValuable
                // zero the crystal's value, and let SumValuablesOnWarehousePlatform read
                // valuables.
                if (_valuableObjectType != null)
                {
                    _dollarValueOverrideField = _valuableObjectType.GetField(
                        "dollarValueOverride",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    _dollarValueSetField = _valuableObjectType.GetField(
                        "dollarValueSet",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    _dollarValueOriginalField = _valuableObjectType.GetField(
                        "dollarValueOriginal",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    _dollarValueCurrentField = _valuableObjectType.GetField(
                        "dollarValueCurrent",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                // The minimum set for tracking, rewards and charging. If any member is missing,
                // initialization stops before _typesReady is set.
                if (_haulSurplusField == null || _haulGoalField == null || _haulCurrentField == null ||
                    _platformField == null || _currentStateField == null || _completeStateValue == null || _batteryLifeField == null || _receiveChargeMethod == null)
                {
                    Logger.LogError("One or more expected game members were not found (including ExtractionPoint.platform/currentState/State.Complete). Check that the game DLL matches this mod version.");
                    return;
                }

                _typesReady = true;
                // Reads the stock charge cost at once, with logging, so charging can start as soon
                // as a crystal exists.
                RefreshStockChargingSettings(true);
                Logger.LogInfo(PluginName + " " + PluginVersion + " initialized. F4 spawns a $100,000 test valuable (host/singleplayer only). Crystal waits for ExtractionPoint.State.Complete and for the collection point/platform to deactivate before appearing. Terminal monitor uses the real Display Square + dirt 11 screen mesh.");
                if (_receiveChargeMethod != null)
                {
                    Logger.LogInfo("Resolved ItemBattery.ReceiveCharge signature: " + _receiveChargeMethod.ReturnType.Name + " ReceiveCharge(" +
                        string.Join(", ", _receiveChargeMethod.GetParameters().Select(p => p.ParameterType.Name).ToArray()) + ").");
                }

                // Optional features are only reported here; the same checks are repeated when the
                // feature is used.
                if (_assetManagerType == null || _surplusValuableSmallField == null || _valuableObjectType == null || _dollarValueOverrideField == null)
                {
                    Logger.LogWarning("F4 test valuable is unavailable: one or more AssetManager/ValuableObject members were not found.");
                }

                if (_assetManagerType == null || _surplusValuableSmallField == null || _surplusValuableMediumField == null ||
                    _surplusValuableBigField == null || _physGrabObjectType == null || _spawnTorqueField == null)
                {
                    Logger.LogWarning("Physical crystal spawning is unavailable: one or more vanilla surplus prefab/PhysGrabObject members were not found.");
                }
            }
            catch (Exception ex)
            {
                // Any exception during resolution leaves _typesReady false, so the plugin stays
                // idle.
                Logger.LogError("Initialization failed: " + ex);
            }
        }

        /// <summary>
        /// BepInEx Config.Bind returns the value already saved in the config file when one exists;
        /// the defaults below apply only to entries not yet saved.
        /// </summary>
        private void BindConfiguration()
        {
            _crystalHeight = Config.Bind("CrystalV2", "Height", 2.55f,
                "Target height of the crystal model, in metres (about three times the prototype size).");

            _glowRange = Config.Bind("CrystalV2", "GlowRange", 7f,
                "Range of the crystal's warm golden light, in metres.");

            _chargeRadius = Config.Bind("ChargingSphere", "Radius", 1.35f,
                "Spherical charging radius around the crystal, in metres.");

            _chargeCenterHeight = Config.Bind("ChargingSphere", "CenterHeight", 0.55f,
                "Spherical charging centre height above the crystal base, in metres.");

            _debugLogging = Config.Bind("General", "DebugLogging", false,
                "Write extra diagnostic information to the BepInEx log.");
        }

        /// <summary>
        /// Loads the terminal PNGs, picks shaders, then builds the segment, beam and crystal
        /// materials and the OBJ mesh. Each failure is logged, and only the assets that depend on
        /// it are lost.
        /// </summary>
        private void CreateMaterials()
        {
            // The terminal artwork is loaded in its own try block, so a failure there does not
            // stop the crystal materials from being built.
            try
            {
                _resourceDirectory = Path.Combine(Path.GetDirectoryName(Info.Location), "Resources");
                LoadTerminalPhaseTextures();
            }
            catch (Exception terminalResourceError)
            {
                Logger.LogError("Could not initialize the terminal monitor PNG resources independently: " + terminalResourceError.GetBaseException());
            }

            // The first shader found wins, from lit to unlit, so materials build on both built-in
            // and URP setups.
            Shader standardShader = Shader.Find("Standard");
            if (standardShader == null)
            {
                standardShader = Shader.Find("Universal Render Pipeline/Lit");
            }
            if (standardShader == null)
            {
                standardShader = Shader.Find("Unlit/Texture");
            }
            if (standardShader == null)
            {
                standardShader = Shader.Find("Unlit/Color");
            }

            // With no shader at all, the method returns before any segment, beam or crystal
            // material exists. BuildCrystal then logs the missing model, and the beam is skipped.
            if (standardShader == null)
            {
                Logger.LogError("Could not find a usable Unity shader. The crystal may not render.");
                return;
            }

            // Colour for unlit gauge ticks. RefreshCrystal swaps between this and the on material
            // according to each tick's fill.
            _segmentOffMaterial = new Material(standardShader);
            _segmentOffMaterial.name = "FanWarehouseEnergy_SegmentOff";
            _segmentOffMaterial.color = new Color(0.12f, 0.095f, 0.035f, 1f);

            _segmentOnMaterial = new Material(standardShader);
            _segmentOnMaterial.name = "FanWarehouseEnergy_SegmentOn";
            Color segmentColor = new Color(1f, 0.72f, 0.12f, 1f);
            _segmentOnMaterial.color = segmentColor;
            // Emission is both enabled as a keyword and given a colour, because Standard-style
            // shaders ignore _EmissionColor while the keyword is off.
            _segmentOnMaterial.EnableKeyword("_EMISSION");
            if (_segmentOnMaterial.HasProperty("_EmissionColor"))
            {
                _segmentOnMaterial.SetColor("_EmissionColor", segmentColor * 1.8f);
            }

            // Shaders for the additive beam, tried from additive particles down to a plain unlit
            // colour.
            Shader beamShader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (beamShader == null)
            {
                beamShader = Shader.Find("Particles/Standard Unlit");
            }
            if (beamShader == null)
            {
                beamShader = Shader.Find("Sprites/Default");
            }
            if (beamShader == null)
            {
                beamShader = Shader.Find("Unlit/Color");
            }

            // If no beam shader exists, both beam materials stay null, and CreateChargingBeam then
            // skips the beam; charging itself does not depend on it.
            if (beamShader != null)
            {
                _chargingBeamGlowMaterial = CreateBeamMaterial(
                    beamShader,
                    "FanWarehouseEnergy_ChargingBeam_Glow",
                    new Color(1f, 0.38f, 0.045f, 0.34f));

                _chargingBeamCoreMaterial = CreateBeamMaterial(
                    beamShader,
                    "FanWarehouseEnergy_ChargingBeam_Core",
                    new Color(1f, 0.88f, 0.32f, 0.95f));
            }

            try
            {
                string modelPath = Path.Combine(_resourceDirectory, "power_crystal.obj");
                string texturePath = Path.Combine(_resourceDirectory, "crystal_gold.png");
                // Both files are required. If either is missing, the mesh, texture and crystal
                // material stay null, and no model is built later.
                if (!File.Exists(modelPath) || !File.Exists(texturePath))
                {
                    Logger.LogError("Crystal resources are missing. Expected 'Resources/power_crystal.obj' and 'Resources/crystal_gold.png' beside the plugin DLL. " +
                        "OBJ exists=" + File.Exists(modelPath) + ", texture exists=" + File.Exists(texturePath) + ".");
                    return;
                }

                // The 2x2 size is a placeholder: LoadImage resizes the texture to the PNG's real
                // size, and the true argument requests mipmaps for trilinear filtering.
                _crystalTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(_crystalTexture, File.ReadAllBytes(texturePath)))
                {
                    throw new InvalidDataException("Unity could not decode crystal_gold.png.");
                }
                _crystalTexture.name = "FanWarehouseEnergy_GoldCrystalTexture";
                _crystalTexture.filterMode = FilterMode.Trilinear;
                _crystalTexture.anisoLevel = 8;
                _crystalTexture.wrapMode = TextureWrapMode.Repeat;

                // The crystal height setting is clamped to 0.5–3.5 m before the mesh is scaled.
                // BuildCrystal later stretches the mesh again to the prefab's bounds.
                _crystalMesh = LoadObjMesh(modelPath, Mathf.Clamp(_crystalHeight.Value, 0.5f, 3.5f));

                _crystalMaterial = new Material(standardShader);
                _crystalMaterial.name = "FanWarehouseEnergy_GoldCrystal";
                _crystalMaterial.color = Color.white;
                // Both _MainTex and _BaseMap are set, so whichever property the chosen shader
                // samples receives the texture.
                if (_crystalMaterial.HasProperty("_MainTex"))
                {
                    _crystalMaterial.SetTexture("_MainTex", _crystalTexture);
                }
                if (_crystalMaterial.HasProperty("_BaseMap"))
                {
                    _crystalMaterial.SetTexture("_BaseMap", _crystalTexture);
                }
                // Back-face culling is turned off so the inner faces of the crystal mesh also
                // render.
                if (_crystalMaterial.HasProperty("_Cull"))
                {
                    _crystalMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                }

                _crystalMaterial.EnableKeyword("_EMISSION");
                // A warm orange emission at 28% strength. The texture is also used as the emission
                // map when the shader has one.
                Color emission = new Color(1f, 0.62f, 0.1f, 1f) * 0.28f;
                if (_crystalMaterial.HasProperty("_EmissionColor"))
                {
                    _crystalMaterial.SetColor("_EmissionColor", emission);
                }
                if (_crystalMaterial.HasProperty("_EmissionMap"))
                {
                    _crystalMaterial.SetTexture("_EmissionMap", _crystalTexture);
                }

                Logger.LogInfo("Crystal model loaded: " + _crystalMesh.vertexCount + " mesh vertices, " +
                    _crystalTexture.width + "x" + _crystalTexture.height + " texture, target height=" +
                    _crystalHeight.Value.ToString("0.00", CultureInfo.InvariantCulture) + "m.");
            }
            catch (Exception ex)
            {
                // On any failure, every asset already created is destroyed and set to null, so
                // BuildCrystal sees no model rather than a partial one.
                Logger.LogError("Could not load the crystal model or texture: " + ex.GetBaseException());
                if (_crystalMesh != null) { Destroy(_crystalMesh); }
                _crystalMesh = null;
                if (_crystalTexture != null) { Destroy(_crystalTexture); }
                _crystalTexture = null;
                if (_crystalMaterial != null) { Destroy(_crystalMaterial); }
                _crystalMaterial = null;
            }
        }

        /// <summary>
        /// Writes the tint to every colour property the shader exposes, because the fallback
        /// shaders name it differently. The emission is given full alpha and 1.6x strength.
        /// </summary>
        private static Material CreateBeamMaterial(Shader shader, string materialName, Color tint)
        {
            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            material.name = materialName;
            material.color = tint;
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", tint);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", tint);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(tint.r, tint.g, tint.b, 1f) * 1.6f);
            }
            // Queue 3000 is Unity's Transparent queue, so the beam draws after opaque geometry.
            material.renderQueue = 3000;
            return material;
        }

        /// <summary>
        /// Each of the five files is decoded on its own, so one bad file does not block the others.
        /// Missing slots are then filled from the nearest loaded phase, and finally one material is
        /// built per slot.
        /// </summary>
        private void LoadTerminalPhaseTextures()
        {
            // Required artwork: terminal_energy_n0.png through
            // terminal_energy_n4.png. N1..N4 correspond one-for-one to the four
            // completed $7,000 reward cells (for example, $16,000 => N2).
            string[] fileNames = new string[] {
                "terminal_energy_n0.png",
                "terminal_energy_n1.png",
                "terminal_energy_n2.png",
                "terminal_energy_n3.png",
                "terminal_energy_n4.png"
            };

            // An unlit shader is preferred, so the artwork shows at its own colours whatever the
            // lighting.
            Shader displayShader = Shader.Find("Unlit/Texture");
            if (displayShader == null) { displayShader = Shader.Find("Universal Render Pipeline/Unlit"); }
            if (displayShader == null) { displayShader = Shader.Find("Standard"); }
            if (displayShader == null)
            {
                Logger.LogWarning("No supported shader was found for the terminal energy display. The crystal itself will continue to work.");
                return;
            }

            int loadedTextures = 0;
            for (int phase = 0; phase < fileNames.Length; phase++)
            {
                string path = Path.Combine(_resourceDirectory, fileNames[phase]);
                Texture2D texture = null;
                try
                {
                    // A missing file leaves its slot null for the fallback pass below.
                    if (!File.Exists(path))
                    {
                        Logger.LogError("Terminal energy display phase is missing: " + path);
                        continue;
                    }

                    // Decoding failure destroys the placeholder at once, so it does not leak.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                    {
                        Destroy(texture);
                        texture = null;
                        Logger.LogError("Unity could not decode terminal energy display phase: " + fileNames[phase] + ". Other phases will still be loaded.");
                        continue;
                    }

                    texture.name = "FanWarehouseEnergy_TerminalPhase_N" + phase.ToString(CultureInfo.InvariantCulture);
                    texture.filterMode = FilterMode.Bilinear;
                    texture.anisoLevel = 8;
                    // Clamp wrapping keeps edge pixels from bleeding across the opposite border of
                    // the screen image.
                    texture.wrapMode = TextureWrapMode.Clamp;
                    _terminalPhaseTextures[phase] = texture;
                    loadedTextures++;
                    Logger.LogInfo("[TerminalPNG] Loaded N" + phase.ToString(CultureInfo.InvariantCulture) + " " +
                        texture.width + "x" + texture.height + " from " + fileNames[phase] + ".");
                }
                catch (Exception textureEx)
                {
                    if (texture != null) { Destroy(texture); }
                    Logger.LogError("Could not load terminal phase " + fileNames[phase] + ": " + textureEx.GetBaseException().Message + ". Other phases will still be loaded.");
                }
            }

            // With nothing decoded, no materials are created. BuildTerminalEnergyMonitor then
            // finds null slots, warns once and never builds the monitor.
            if (loadedTextures == 0)
            {
                Logger.LogError("No terminal PNG phase could be decoded. The terminal monitor cannot display images.");
                return;
            }

            // Each empty slot copies the closest loaded phase by index; on a tie the lower index
            // wins, because only a strictly smaller distance replaces the choice. Example: with
            // only N0 and N3 loaded, N1 copies N0, while N2 and N4 copy N3.
            int fallbackCount = 0;
            for (int phase = 0; phase < _terminalPhaseTextures.Length; phase++)
            {
                if (_terminalPhaseTextures[phase] != null) { continue; }

                int source = -1;
                int bestDistance = int.MaxValue;
                for (int i = 0; i < _terminalPhaseTextures.Length; i++)
                {
                    if (_terminalPhaseTextures[i] == null) { continue; }
                    int distance = Mathf.Abs(i - phase);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        source = i;
                    }
                }

                if (source >= 0)
                {
                    Texture2D src = _terminalPhaseTextures[source];
                    // A real pixel copy rather than a shared reference gives each slot its own
                    // texture, so the loop in OnDestroy destroys every texture exactly once.
                    Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
                    copy.SetPixels32(src.GetPixels32());
                    // Uploads the pixels and regenerates mipmaps, and keeps the texture readable.
                    copy.Apply(true, false);
                    copy.name = "FanWarehouseEnergy_TerminalPhase_N" + phase.ToString(CultureInfo.InvariantCulture) + "_FallbackFromN" + source.ToString(CultureInfo.InvariantCulture);
                    copy.filterMode = FilterMode.Bilinear;
                    copy.anisoLevel = 8;
                    copy.wrapMode = TextureWrapMode.Clamp;
                    _terminalPhaseTextures[phase] = copy;
                    fallbackCount++;
                    Logger.LogWarning("Terminal phase N" + phase.ToString(CultureInfo.InvariantCulture) + " is unavailable; using a temporary copy of N" + source.ToString(CultureInfo.InvariantCulture) + " so the monitor remains visible.");
                }
            }

            // Every slot that has a texture gets its own material. BuildTerminalEnergyMonitor
            // copies slot N0's material for each monitor.
            for (int phase = 0; phase < _terminalPhaseTextures.Length; phase++)
            {
                Texture2D texture = _terminalPhaseTextures[phase];
                if (texture == null) { continue; }

                Material material = new Material(displayShader);
                material.name = "FanWarehouseEnergy_TerminalPhaseMaterial_N" + phase.ToString(CultureInfo.InvariantCulture);
                material.color = Color.white;
                if (material.HasProperty("_MainTex")) { material.SetTexture("_MainTex", texture); }
                if (material.HasProperty("_BaseMap")) { material.SetTexture("_BaseMap", texture); }
                if (material.HasProperty("_Cull")) { material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); }
                _terminalPhaseMaterials[phase] = material;
            }

            Logger.LogInfo("Terminal PNG resources ready: " + loadedTextures.ToString(CultureInfo.InvariantCulture) + "/" + _terminalPhaseTextures.Length.ToString(CultureInfo.InvariantCulture) + " decoded from disk; " + fallbackCount.ToString(CultureInfo.InvariantCulture) + " fallback phase(s). All phase slots are available to the monitor.");
        }

        // Minimal Wavefront OBJ reader for the converted Blender mesh. It supports
        // triangles/quads, positions, UVs and normals, scales it to the requested
        // height, and keeps its base at the machine's local zero point.
        private static Mesh LoadObjMesh(string path, float targetHeight)
        {
            // The first three lists are the OBJ's index pools. The last four are the output,
            // unrolled per face corner, so no vertex is shared between corners and the vertex
            // count equals the total number of corners.
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> modelUvs = new List<Vector2>();
            List<Vector3> modelNormals = new List<Vector3>();
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Drops to false if any corner lacks a usable normal. The whole mesh's normals are
            // then recalculated instead of mixing in zero vectors.
            bool hasNormals = true;

            string[] lines = File.ReadAllLines(path);
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                // A null separator array splits on any whitespace, so tabs and repeated spaces are
                // both handled.
                string[] tokens = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                {
                    continue;
                }

                // A v line needs x, y and z. Any optional w value is ignored.
                if (tokens[0] == "v" && tokens.Length >= 4)
                {
                    positions.Add(new Vector3(ParseObjFloat(tokens[1]), ParseObjFloat(tokens[2]), ParseObjFloat(tokens[3])));
                }
                else if (tokens[0] == "vt" && tokens.Length >= 3)
                {
                    // Only u and v are kept. A third texture coordinate is ignored.
                    modelUvs.Add(new Vector2(ParseObjFloat(tokens[1]), ParseObjFloat(tokens[2])));
                }
                else if (tokens[0] == "vn" && tokens.Length >= 4)
                {
                    modelNormals.Add(new Vector3(ParseObjFloat(tokens[1]), ParseObjFloat(tokens[2]), ParseObjFloat(tokens[3])).normalized);
                }
                else if (tokens[0] == "f" && tokens.Length >= 4)
                {
                    // A corner can be written as v, v/vt, v//vn or v/vt/vn. In v//vn the empty
                    // middle part resolves to -1, so that corner gets a zero UV.
                    List<int> face = new List<int>();
                    for (int i = 1; i < tokens.Length; i++)
                    {
                        string[] parts = tokens[i].Split('/');
                        int positionIndex = ResolveObjIndex(parts.Length > 0 ? parts[0] : string.Empty, positions.Count);
                        // A bad position index throws and aborts the whole load. CreateMaterials
                        // catches it and leaves the crystal without a model.
                        if (positionIndex < 0 || positionIndex >= positions.Count)
                        {
                            throw new InvalidDataException("OBJ face references an invalid vertex on line " + (lineIndex + 1) + ".");
                        }

                        int uvIndex = parts.Length > 1 ? ResolveObjIndex(parts[1], modelUvs.Count) : -1;
                        int normalIndex = parts.Length > 2 ? ResolveObjIndex(parts[2], modelNormals.Count) : -1;

                        face.Add(vertices.Count);
                        vertices.Add(positions[positionIndex]);
                        uvs.Add(uvIndex >= 0 && uvIndex < modelUvs.Count ? modelUvs[uvIndex] : Vector2.zero);
                        if (normalIndex >= 0 && normalIndex < modelNormals.Count)
                        {
                            normals.Add(modelNormals[normalIndex]);
                        }
                        else
                        {
                            normals.Add(Vector3.zero);
                            hasNormals = false;
                        }
                    }

                    // Fan triangulation: a face with n corners gives n−2 triangles that share
                    // corner 0. A quad ABCD becomes ABC and ACD, which is correct for convex
                    // faces.
                    for (int i = 1; i < face.Count - 1; i++)
                    {
                        triangles.Add(face[0]);
                        triangles.Add(face[i]);
                        triangles.Add(face[i + 1]);
                    }
                }
            }

            if (positions.Count == 0 || vertices.Count == 0 || triangles.Count == 0)
            {
                throw new InvalidDataException("OBJ contains no usable triangle mesh.");
            }

            // The bounds cover every position in the pool, including positions no face uses.
            Vector3 minimum = positions[0];
            Vector3 maximum = positions[0];
            for (int i = 1; i < positions.Count; i++)
            {
                minimum = Vector3.Min(minimum, positions[i]);
                maximum = Vector3.Max(maximum, positions[i]);
            }

            // A floor of 0.1 mm avoids division by zero for a flat model. Example: a source 0.85 m
            // tall with a 2.55 m target gives a scale of 3.
            float sourceHeight = Mathf.Max(0.0001f, maximum.y - minimum.y);
            float scale = targetHeight / sourceHeight;
            float centerX = (minimum.x + maximum.x) * 0.5f;
            float centerZ = (minimum.z + maximum.z) * 0.5f;

            // Centres the model on X and Z and moves its lowest point to Y = 0, so the local
            // origin sits at the middle of the base.
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 value = vertices[i];
                vertices[i] = new Vector3((value.x - centerX) * scale, (value.y - minimum.y) * scale, (value.z - centerZ) * scale);
            }

            Mesh result = new Mesh();
            result.name = "FanWarehouseEnergy_GoldPowerCrystalMesh";
            result.SetVertices(vertices);
            result.SetUVs(0, uvs);
            // The true argument makes Unity compute bounds from the triangles; they are
            // recalculated again below after the normals are set.
            result.SetTriangles(triangles, 0, true);
            // Normals from the file are used only when every corner had one. Otherwise Unity
            // computes smooth normals from the triangles.
            if (hasNormals && normals.Count == vertices.Count)
            {
                result.SetNormals(normals);
            }
            else
            {
                result.RecalculateNormals();
            }
            result.RecalculateBounds();
            return result;
        }

        private static float ParseObjFloat(string value)
        {
            // The invariant culture makes "1.5" parse on comma-decimal system locales. Malformed
            // text throws, and the caller's handler catches it.
            return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// OBJ indices start at 1; negative values count back from the end of the pool read so far.
        /// Example with 10 entries: "3" gives 2 and "-1" gives 9, while empty, 0 or non-numeric
        /// text gives -1.
        /// </summary>
        private static int ResolveObjIndex(string value, int count)
        {
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }

            int index;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index == 0)
            {
                return -1;
            }

            return index > 0 ? index - 1 : count + index;
        }

        /// <summary>
        /// Per-frame driver. It runs F4, network discovery, settings refresh and the point scan on
        /// their own timers, then advances each pad's monitor, quota, crystal spawn and charging,
        /// and finally removes dropped pads after the loop.
        /// </summary>
        private void Update()
        {
            if (!_typesReady)
            {
                return;
            }

            // F4 is the test spawn; SpawnTestValuable itself refuses to run on a non-host.
            if (Input.GetKeyDown(KeyCode.F4))
            {
                SpawnTestValuable();
            }

            // Only non-master clients in a room look for crystals spawned by the host, every 0.25
            // s.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && Time.unscaledTime >= _nextNetworkCrystalScan)
            {
                _nextNetworkCrystalScan = Time.unscaledTime + NetworkCrystalScanInterval;
                ProcessNetworkCrystalSpawns();
            }

            // The stock charge cost and layer mask are re-read every 5 s, because the station may
            // initialize after the level starts.
            if (Time.unscaledTime >= _nextStockSettingsScan)
            {
                _nextStockSettingsScan = Time.unscaledTime + 5f;
                RefreshStockChargingSettings(false);
            }

            // May add at most one new pad per scan.
            if (Time.unscaledTime >= _nextExtractionScan)
            {
                _nextExtractionScan = Time.unscaledTime + ExtractionScanInterval;
                ScanExtractionPoints();
            }

            _removeIds.Clear();
            foreach (KeyValuePair<int, PadState> pair in _pads)
            {
                PadState pad = pair.Value;
                if (pad == null)
                {
                    _removeIds.Add(pair.Key);
                    continue;
                }

                // The lights pulse every frame on every peer, even while no energy is changing.
                if (pad.CrystalRoot != null)
                {
                    UpdateCrystalLighting(pad);
                }

                // Until the monitor exists, building is retried once per second, because the
                // screen objects may appear after the pad is created.
                if (pad.TerminalDisplayRoot == null && Time.unscaledTime >= pad.NextTerminalDisplayAttempt)
                {
                    pad.NextTerminalDisplayAttempt = Time.unscaledTime + 1f;
                    if (pad.TerminalScreenText == null)
                    {
                        pad.TerminalScreenText = FindTerminalScreenTextForPad(pad);
                    }
                    BuildTerminalEnergyMonitor(pad);
                }

                // While the monitor exists, its phase follows the live surplus every 0.35 s.
                if (pad.TerminalDisplayRoot != null && Time.unscaledTime >= pad.NextTerminalSurplusScan)
                {
                    pad.NextTerminalSurplusScan = Time.unscaledTime + TerminalSurplusScanInterval;
                    UpdateTerminalMonitorFromLiveSurplus(pad);
                }

                // A point counts as active only if it still exists, is active in the hierarchy
                // and, when it is a Behaviour, is enabled.
                bool extractionActive =
                    pad.ExtractionPoint != null &&
                    pad.ExtractionPoint.gameObject.activeInHierarchy;

                Behaviour extractionBehaviour = pad.ExtractionPoint as Behaviour;
                if (extractionBehaviour != null && !extractionBehaviour.enabled)
                {
                    extractionActive = false;
                }

                bool platformActive =
                    pad.Platform != null &&
                    pad.Platform.gameObject.activeInHierarchy;

                // A pad whose quota was never reached is dropped once both the point and the
                // platform are inactive. A reached quota keeps the pad, so the crystal can still
                // appear after closure, unless the point was destroyed (the level unloaded) before
                // a crystal exists.
                if ((!pad.QuotaReached || (pad.ExtractionPoint == null && pad.CrystalRoot == null)) && !extractionActive && !platformActive)
                {
                    _removeIds.Add(pair.Key);
                    continue;
                }

                // While the point is active, the surplus spawn position is cached, so the crystal
                // can still appear there after the point deactivates. The quota flag is only ever
                // set to true here; no code in this file sets it back.
                if (extractionActive)
                {
                    if (pad.SurplusSpawnTransform == null)
                    {
                        pad.SurplusSpawnTransform = GetTransformField(_surplusSpawnTransformField, pad.ExtractionPoint);
                    }
                    Transform spawnTransform = pad.SurplusSpawnTransform;
                    if (spawnTransform != null)
                    {
                        pad.SurplusSpawnPosition = spawnTransform.position;
                        pad.HasSurplusSpawnPosition = true;
                    }

                    int goal = ReadInt(_haulGoalField, pad.ExtractionPoint, 0);
                    int current = ReadInt(_haulCurrentField, pad.ExtractionPoint, 0);
                    if (goal > 0 && current >= goal) { pad.QuotaReached = true; }
                }

                // The world pose is rebuilt from the platform-local pose each frame, so a moving
                // platform carries it. When a crystal exists as well, its root is placed at that
                // pose.
                if (platformActive)
                {
                    pad.CachedWorldPosition = pad.Platform.TransformPoint(pad.PlatformLocalPosition);
                    pad.CachedWorldRotation = pad.Platform.rotation * pad.PlatformLocalRotation;

                    if (pad.CrystalRoot != null)
                    {
                        pad.CrystalRoot.transform.SetPositionAndRotation(pad.CachedWorldPosition, pad.CachedWorldRotation);
                    }
                }

                // The warehouse finishes extracting the quota when its
                // ExtractionPoint enters the game's Complete state. The crystal
                // itself remains hidden until this point/platform has been
                // cleaned away.
                if (extractionActive && !pad.CompletionStateSeen && IsExtractionCompleteState(pad.ExtractionPoint))
                {
                    pad.CompletionStateSeen = true;
                    Logger.LogInfo("Warehouse Energy observed ExtractionPoint.State.Complete for '" +
                        pad.ExtractionPoint.name + "'. Waiting for the point/platform to deactivate before showing the crystal.");
                }

                // Only the host, or the pad's owner without a game authority method, evaluates
                // quota rewards.
                if (IsAuthority(pad))
                {
                    // A deactivated extraction point currently stops its own main
                    // loop, so do not process a potentially stale captured amount
                    // after the game finishes and hides the collection point.
                    if (extractionActive) { MonitorQuota(pad); }
                }

                // Spawning needs all of: quota reached, Complete seen, the point or platform
                // closed, and no earlier attempt. Example: closure first seen at t=100.00; frames
                // before 100.45 only wait, and the first authority frame at or after 100.45
                // spawns.
                if (pad.CrystalRoot == null)
                {
                    bool collectionPointClosed = !extractionActive || !platformActive;
                    if (pad.QuotaReached && pad.CompletionStateSeen && collectionPointClosed && !pad.CrystalSpawnAttempted)
                    {
                        if (pad.ClosureObservedAt < 0f)
                        {
                            pad.ClosureObservedAt = Time.unscaledTime;
                            Logger.LogInfo("Warehouse Energy confirmed collection-point closure for the completed quota. Crystal will appear after the short settle delay.");
                        }
                        else if (Time.unscaledTime - pad.ClosureObservedAt >= ClosureSettleDelay && IsAuthority(pad))
                        {
                            SpawnCrystalVisual(pad);
                        }
                    }
                    else if (!collectionPointClosed)
                    {
                        // If the point and platform both become active again, the closure timer
                        // resets and the settle delay starts over at the next closure.
                        pad.ClosureObservedAt = -1f;
                    }
                }
                else
                {
                    // Only the authority spends energy. In a room it also pushes the current
                    // energy through the relay once per second, so late or lossy peers catch up.
                    if (IsAuthority(pad))
                    {
                        ChargeItems(pad);

                        if (PhotonNetwork.InRoom && pad.NetworkRelay != null && Time.unscaledTime >= pad.NextNetworkEnergySync)
                        {
                            pad.NextNetworkEnergySync = Time.unscaledTime + 1.0f;
                            pad.NetworkRelay.BroadcastEnergy((float)pad.EnergyFraction);
                        }
                    }

                    // Every peer draws the beam from its own target and timer. On clients these
                    // come from ApplyReplicatedChargingTarget.
                    UpdateChargingBeam(pad);
                }
            }

            // Removal happens after enumeration. The crystal root, the monitor and the monitor's
            // own material are destroyed with the pad; the shared materials are kept.
            for (int i = 0; i < _removeIds.Count; i++)
            {
                PadState pad;
                if (_pads.TryGetValue(_removeIds[i], out pad) && pad != null)
                {
                    if (pad.CrystalRoot != null)
                    {
                        Destroy(pad.CrystalRoot);
                    }

                    if (pad.TerminalDisplayRoot != null)
                    {
                        Destroy(pad.TerminalDisplayRoot);
                    }

                    if (pad.TerminalDisplayMaterial != null)
                    {
                        Destroy(pad.TerminalDisplayMaterial);
                    }
                }

                _pads.Remove(_removeIds[i]);
            }
        }

        /// <summary>
        /// Host-only debug spawn of the small surplus prefab, given a 100,000 override through
        /// reflection. It is logged and abandoned at the first missing member, missing camera or
        /// failed spawn.
        /// </summary>
        private void SpawnTestValuable()
        {
            if (!IsMasterClientOrSingleplayer())
            {
                Logger.LogWarning("F4 test spawn is host-only in multiplayer.");
                return;
            }

            if (_assetManagerType == null || _surplusValuableSmallField == null ||
                _valuableObjectType == null || _dollarValueOverrideField == null)
            {
                Logger.LogWarning("Cannot spawn the F4 test valuable: required game members are unavailable.");
                return;
            }

            try
            {
                object assetManager = GetAssetManagerInstance();
                if (assetManager == null)
                {
                    Logger.LogWarning("F4 test spawn skipped: AssetManager.instance is not ready.");
                    return;
                }

                GameObject prefab = _surplusValuableSmallField.GetValue(assetManager) as GameObject;
                if (prefab == null)
                {
                    Logger.LogWarning("F4 test spawn skipped: AssetManager.surplusValuableSmall is null.");
                    return;
                }

                Camera camera = Camera.main;
                if (camera == null)
                {
                    Logger.LogWarning("F4 test spawn skipped: no MainCamera was found. Enter an active level first.");
                    return;
                }

                // 1.6 m in front of the camera and 0.25 m below it.
                Vector3 position = camera.transform.position
                    + camera.transform.forward * 1.6f
                    + Vector3.down * 0.25f;

                GameObject spawned;
                // In a room the object is created as a PUN room object from the resource path
                // "Valuables/" plus the prefab name, so it belongs to the room rather than to the
                // local player.
                if (PhotonNetwork.InRoom)
                {
                    spawned = PhotonNetwork.InstantiateRoomObject(
                        "Valuables/" + prefab.name,
                        position,
                        Quaternion.identity);
                }
                else
                {
                    spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                }

                if (spawned == null)
                {
                    Logger.LogError("F4 test spawn failed: the game returned a null object.");
                    return;
                }

                // A spawn without a ValuableObject is destroyed at once, so no half-configured
                // test object remains.
                Component valuable = spawned.GetComponent(_valuableObjectType);
                if (valuable == null)
                {
                    Logger.LogError("F4 spawned the surplus prefab, but it has no ValuableObject component. Destroying it.");
                    Destroy(spawned);
                    return;
                }

                // Convert.ChangeType matches the field's numeric type, whether int or float,
                // before the value is written.
                _dollarValueOverrideField.SetValue(valuable, Convert.ChangeType(100000, _dollarValueOverrideField.FieldType));

                // The set flag is cleared after the override is written, in that order.
                if (_dollarValueSetField != null)
                {
                    _dollarValueSetField.SetValue(valuable, false);
                }

                Logger.LogInfo("F4 test spawn: created " + prefab.name +
                    " with a $100,000 value. Pick it up and deliver it normally.");
            }
            catch (Exception ex)
            {
                Logger.LogError("F4 test spawn failed: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Uses the game's own static check when it exists and returns a bool. If that method is
        /// missing, throws or returns anything else, it falls back to Photon: master client in a
        /// room, true offline.
        /// </summary>
        private bool IsMasterClientOrSingleplayer()
        {
            if (_masterOrSingleplayerMethod != null)
            {
                try
                {
                    object result = _masterOrSingleplayerMethod.Invoke(null, null);
                    if (result is bool)
                    {
                        return (bool)result;
                    }
                }
                catch
                {
                }
            }

            if (PhotonNetwork.InRoom)
            {
                return PhotonNetwork.IsMasterClient;
            }

            return true;
        }

        /// <summary>
        /// Picks one extraction point per scan and creates a pad for it if it has none.
        /// FindObjectsOfTypeAll also returns inactive objects and assets, so each candidate is
        /// filtered below.
        /// </summary>
        private void ScanExtractionPoints()
        {
            UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(_extractionPointType);
            if (found == null || found.Length == 0)
            {
                WarnNoExtractionPoint("ExtractionPoint scan returned no objects.");
                return;
            }

            Camera referenceCamera = Camera.main;
            if (referenceCamera == null)
            {
                // Without a camera there is no reference point, so selection waits rather than
                // picking an arbitrary point.
                WarnNoExtractionPoint("Waiting for the active player camera before selecting the warehouse.");
                return;
            }

            int activeCandidates = 0;
            int withPlatform = 0;
            int awaitingQuota = 0;
            Component best = null;
            Transform bestPlatform = null;
            Transform bestRamp = null;
            float bestDistance = float.MaxValue;
            Vector3 cameraPosition = referenceCamera.transform.position;

            // A candidate must be active in the hierarchy, in a valid scene (this excludes prefab
            // assets), enabled, not a shop, have a platform Transform and have a positive
            // haulGoal. The counters only feed the diagnostic warning.
            for (int i = 0; i < found.Length; i++)
            {
                Component candidate = found[i] as Component;
                if (candidate == null) { continue; }

                GameObject candidateObject = candidate.gameObject;
                if (candidateObject == null || !candidateObject.activeInHierarchy) { continue; }
                if (!candidateObject.scene.IsValid()) { continue; }

                Behaviour candidateBehaviour = candidate as Behaviour;
                if (candidateBehaviour != null && !candidateBehaviour.enabled) { continue; }

                object isShopValue = _isShopField != null ? _isShopField.GetValue(candidate) : null;
                if (isShopValue is bool && (bool)isShopValue) { continue; }

                activeCandidates++;
                Transform platformCandidate = GetTransformField(_platformField, candidate);
                if (platformCandidate == null) { continue; }

                withPlatform++;
                if (ReadInt(_haulGoalField, candidate, 0) <= 0)
                {
                    awaitingQuota++;
                    continue;
                }

                Transform rampCandidate = GetTransformField(_rampField, candidate);

                Vector3 delta = platformCandidate.position - cameraPosition;
                // A squared distance with the vertical part weighted by 0.2, so height matters
                // less. Example: 3 m across and 5 m below gives 9 + 5 = 14, which beats 4 m across
                // on the same level at 16.
                float distance = delta.x * delta.x + delta.z * delta.z + delta.y * delta.y * 0.2f;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                    bestPlatform = platformCandidate;
                    bestRamp = rampCandidate;
                }
            }

            if (best == null || bestPlatform == null)
            {
                WarnNoExtractionPoint("Waiting for an active non-shop ExtractionPoint with an assigned haulGoal and a platform Transform. Active points=" + activeCandidates +
                    ", platforms=" + withPlatform + ", awaitingQuota=" + awaitingQuota + ". No crystal was created yet.");
                return;
            }

            // The pad is keyed by the point's instance ID, so a point is registered once however
            // often it stays nearest.
            int instanceId = best.GetInstanceID();
            if (!_pads.ContainsKey(instanceId) && Time.unscaledTime >= _nextCrystalCreationAttempt)
            {
                try
                {
                    PadState createdPad = CreatePad(best, bestPlatform, bestRamp);
                    if (createdPad != null)
                    {
                        _pads.Add(instanceId, createdPad);
                        // Success clears the back-off. A null result or an exception delays the
                        // next attempt by 5 s.
                        _nextCrystalCreationAttempt = 0f;
                        Logger.LogInfo("Warehouse Energy selected the platform for the crystal belonging to ExtractionPoint '" + best.name +
                            "' from " + activeCandidates + " active non-shop point(s); " + withPlatform + " had a platform Transform. Horizontal camera distance=" +
                            Mathf.Sqrt(bestDistance).ToString("0.00") + " m.");
                    }
                    else
                    {
                        _nextCrystalCreationAttempt = Time.unscaledTime + 5f;
                    }
                }
                catch (Exception ex)
                {
                    _nextCrystalCreationAttempt = Time.unscaledTime + 5f;
                    Logger.LogError("Could not create a warehouse crystal for ExtractionPoint '" + best.name + "': " + ex.GetBaseException());
                }
            }
        }

        /// <summary>
        /// A single 10 s window is shared by every message, so a different message inside the
        /// window is dropped too.
        /// </summary>
        private void WarnNoExtractionPoint(string message)
        {
            if (Time.unscaledTime < _nextNoExtractionWarning)
            {
                return;
            }

            _nextNoExtractionWarning = Time.unscaledTime + 10f;
            Logger.LogWarning("Warehouse Energy: " + message);
        }

        /// <summary>
        /// Returns null for a missing field, a null instance, a value that is not a Transform, or
        /// any reflection error.
        /// </summary>
        private static Transform GetTransformField(FieldInfo field, object instance)
        {
            if (field == null || instance == null)
            {
                return null;
            }

            try
            {
                return field.GetValue(instance) as Transform;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when no deck surface can be found, so no position is ever guessed;
        /// ScanExtractionPoints then retries after 5 s. A new pad has no visible crystal: CrystalRoot
        /// stays null until the physical crystal is configured.
        /// </summary>
        private PadState CreatePad(Component extractionPoint, Transform platform, Transform ramp)
        {
            if (platform == null)
            {
                Logger.LogWarning("ExtractionPoint '" + extractionPoint.name + "' has no platform Transform. Skipping crystal rather than guessing a height.");
                return null;
            }

            Renderer deckRenderer;
            Collider deckCollider;
            Bounds deckBounds;
            string deckSource;
            Transform deckTransform;

            // Without a deck surface, no position is invented; diagnostics are logged and null is
            // returned.
            if (!TryGetPlatformDeck(
                platform,
                out deckRenderer,
                out deckCollider,
                out deckBounds,
                out deckSource,
                out deckTransform))
            {
                // Lists each renderer and collider with its world size, so a failed deck match can
                // be examined in the log.
                Renderer[] platformRenderers = platform.GetComponentsInChildren<Renderer>(true);
                Collider[] platformColliders = platform.GetComponentsInChildren<Collider>(true);

                string rendererSummary = string.Join(", ", platformRenderers
                    .Where(r => r != null)
                    .Select(r => r.name + ":" + r.bounds.size.ToString("F2"))
                    .ToArray());

                string colliderSummary = string.Join(", ", platformColliders
                    .Where(c => c != null)
                    .Select(c => c.name + ":" + c.bounds.size.ToString("F2"))
                    .ToArray());

                Logger.LogWarning("Could not identify a horizontal deck mesh/collider under ExtractionPoint.platform '" +
                    platform.name + "'. No guessed crystal position was used. Platform renderers=[" +
                    rendererSummary + "]; colliders=[" + colliderSummary + "].");
                return null;
            }

            // The ramp position, taken in platform space relative to the deck centre and
            // flattened, gives the outward direction; below 0.2 m of horizontal offset the default
            // facing is used.
            Vector3 outward = Vector3.zero;
            if (ramp != null)
            {
                Vector3 localRamp = platform.InverseTransformPoint(ramp.position) - deckBounds.center;
                outward = Vector3.ProjectOnPlane(localRamp, Vector3.up);
            }

            Vector3 facing;
            if (outward.sqrMagnitude > 0.04f)
            {
                // The dominant axis picks a cardinal direction pointing away from the ramp.
                // Example: a ramp at local (+2, 0.1, +0.5) gives a facing of (−1, 0, 0).
                if (Mathf.Abs(outward.x) > Mathf.Abs(outward.z))
                {
                    facing = new Vector3(outward.x > 0 ? -1f : 1f, 0f, 0f);
                }
                else
                {
                    facing = new Vector3(0f, 0f, outward.z > 0 ? -1f : 1f);
                }
            }
            else
            {
                facing = Vector3.back;
            }

            // The crystal base sits at the deck centre, 5 cm below the top of the deck's box.
            Vector3 localPosition = deckBounds.center;
            localPosition.y = deckBounds.max.y - 0.05f;

            Quaternion localRotation = Quaternion.LookRotation(facing, Vector3.up);
            Vector3 worldPosition = platform.TransformPoint(localPosition);
            Quaternion worldRotation = platform.rotation * localRotation;

            // SurplusAmount starts at max(0, current − goal), for example 16,000 − 9,000 = 7,000.
            // Without a surplus spawn Transform, the deck's world position is used as the spawn
            // point.
            PadState pad = new PadState
            {
                ExtractionPoint = extractionPoint,
                TerminalScreenText = GetTerminalScreenText(extractionPoint),
                Platform = platform,
                SurplusSpawnTransform = GetTransformField(_surplusSpawnTransformField, extractionPoint),
                HasSurplusSpawnPosition = GetTransformField(_surplusSpawnTransformField, extractionPoint) != null,
                SurplusSpawnPosition = GetTransformField(_surplusSpawnTransformField, extractionPoint) != null
                    ? GetTransformField(_surplusSpawnTransformField, extractionPoint).position
                    : worldPosition,
                SurplusAmount = Math.Max(0, ReadInt(_haulCurrentField, extractionPoint, 0) - ReadInt(_haulGoalField, extractionPoint, 0)),
                PlatformLocalPosition = localPosition,
                PlatformLocalRotation = localRotation,
                CachedWorldPosition = worldPosition,
                CachedWorldRotation = worldRotation,
                Scene = extractionPoint.gameObject.scene,
                EnergyFraction = 0,
                LastVisualSegments = -1,
                NextItemScan = 0f,
                HasRewardedThisExtraction = false,
                PendingRewardSignature = string.Empty,
                PendingRewardSince = -1f,
                QuotaReached = ReadInt(_haulGoalField, extractionPoint, 0) > 0 && ReadInt(_haulCurrentField, extractionPoint, 0) >= ReadInt(_haulGoalField, extractionPoint, 0),
                CompletionStateSeen = false,
                ClosureObservedAt = -1f
            };

            // Multiplayer endpoint only. The physical crystal is instantiated by
            // the host as its own networked valuable, so no separate container or
            // frozen-delivery fallback is needed.
            BindNetworkRelay(pad);
            // BindNetworkRelay has already filled these from the point's PhotonView; this
            // assignment repeats that step.
            if (pad.PhotonView != null)
            {
                pad.SourcePhotonViewId = pad.PhotonView.ViewID;
            }

            // With no crystal yet, this only clamps the energy and updates lighting; there are no
            // ticks to change and nothing is broadcast.
            RefreshCrystal(pad, false);

            // Dumps the anchor's parent chain, which BuildTerminalEnergyMonitor depends on, to the
            // log.
            if (pad.TerminalScreenText != null)
            {
                LogTerminalAnchorHierarchy(pad.TerminalScreenText);
            }

            // The real monitor is cloned from the game's own Display Square and its
            // dirt 11 screen. No empty replacement plane, fallback bounds or fixed
            // monitor position are ever used.
            BuildTerminalEnergyMonitor(pad);

            Logger.LogInfo("Warehouse Energy registered an invisible crystal tracker at ExtractionPoint '" +
                extractionPoint.name + "', platform '" + platform.name + "', deckSource='" + deckSource +
                "', deckObject='" + (deckTransform != null ? deckTransform.name : "none") + "'. Crystal will remain hidden until State.Complete has been observed and the collection point/platform is inactive. SavedWorldPosition=" +
                worldPosition.ToString("F3") + ", floorOffset=-0.05m, height=" +
                _crystalHeight.Value.ToString("0.00") + "m.");

            return pad;
        }

        /// <summary>
        /// Returns false when the state field or the Complete value is unknown, or when the read
        /// fails, so a missing member can never trigger a crystal.
        /// </summary>
        private bool IsExtractionCompleteState(Component extractionPoint)
        {
            if (extractionPoint == null || _currentStateField == null || _completeStateValue == null) { return false; }
            try
            {
                object current = _currentStateField.GetValue(extractionPoint);
                return current != null && current.Equals(_completeStateValue);
            }
            catch (Exception error)
            {
                LogDebug("Could not read ExtractionPoint.currentState: " + error.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Tiers are strict thresholds: $5,000 gets the small prefab, $5,001–$10,000 the medium,
        /// and $10,001 and above the big. A tier whose field is unresolved returns null.
        /// </summary>
        private GameObject GetSurplusPrefab(object assetManager, int surplusAmount)
        {
            if (assetManager == null)
            {
                return null;
            }

            FieldInfo field = surplusAmount > 10000 ? _surplusValuableBigField : surplusAmount > 5000 ? _surplusValuableMediumField : _surplusValuableSmallField;
            if (field == null)
            {
                return null;
            }

            return field.GetValue(assetManager) as GameObject;
        }

        /// <summary>
        /// Field first, then property, so the method works whichever form the game uses for its
        /// singleton.
        /// </summary>
        private object GetAssetManagerInstance()
        {
            object instance = _assetManagerInstanceField != null ? _assetManagerInstanceField.GetValue(null) : null;
            if (instance == null && _assetManagerInstanceProperty != null)
            {
                instance = _assetManagerInstanceProperty.GetValue(null, null);
            }
            return instance;
        }

        /// <summary>
        /// Repeats the Update conditions, so a call outside the normal path cannot spawn early,
        /// twice, or on a non-authority peer.
        /// </summary>
        private void SpawnCrystalVisual(PadState pad)
        {
            if (pad == null || pad.CrystalSpawnAttempted || pad.CrystalRoot != null || !pad.QuotaReached || !pad.CompletionStateSeen || !IsAuthority(pad))
            {
                return;
            }

            if (_assetManagerType == null || _valuableObjectType == null ||
                _physGrabObjectType == null || _spawnTorqueField == null)
            {
                Logger.LogError("Cannot create physical crystal: AssetManager, ValuableObject, PhysGrabObject, or spawnTorque was not resolved.");
                return;
            }

            try
            {
                // The early returns before the attempt flag is set allow a retry on the next
                // frame, for example while AssetManager is not ready yet.
                object assetManager = GetAssetManagerInstance();
                if (assetManager == null)
                {
                    Logger.LogWarning("Physical crystal spawn is waiting for AssetManager.instance.");
                    return;
                }

                int amount = Math.Max(0, pad.SurplusAmount);
                GameObject prefab = GetSurplusPrefab(assetManager, amount);
                if (prefab == null)
                {
                    Logger.LogError("The vanilla surplus valuable prefab for surplus $" + amount + " is null.");
                    return;
                }

                // The surplus spawn point cached while the point was active is preferred over the
                // deck pose.
                Vector3 spawnPosition = pad.HasSurplusSpawnPosition ? pad.SurplusSpawnPosition : pad.CachedWorldPosition;
                Vector3 spawnTorque = UnityEngine.Random.insideUnitSphere * 0.1f;
                // Set before instantiation, so a null result, a missing component or an exception
                // after this line never leads to a second spawn.
                pad.CrystalSpawnAttempted = true;

                GameObject spawned;
                if (PhotonNetwork.InRoom)
                {
                    // Layout read by ProcessNetworkCrystalSpawns: [3] marker, [4] energy, [5]
                    // surplus, [6] source view ID; [0..2] carry the prefab scale. Clients require
                    // at least seven entries.
                    object[] instantiationData = new object[]
                    {
                        prefab.transform.localScale.x,
                        prefab.transform.localScale.y,
                        prefab.transform.localScale.z,
                        CrystalInstantiationMarker,
                        (float)pad.EnergyFraction,
                        amount,
                        pad.SourcePhotonViewId
                    };

                    spawned = PhotonNetwork.InstantiateRoomObject(
                        "Valuables/" + prefab.name,
                        spawnPosition,
                        Quaternion.identity,
                        0,
                        instantiationData);
                }
                else
                {
                    spawned = Instantiate(prefab, spawnPosition, Quaternion.identity);
                }

                if (spawned == null)
                {
                    Logger.LogError("The game returned a null object while creating the physical crystal.");
                    return;
                }

                Component physGrab = spawned.GetComponent(_physGrabObjectType);
                if (physGrab == null)
                {
                    Logger.LogError("The selected vanilla surplus prefab has no PhysGrabObject component. The physical crystal cannot be configured safely.");
                    // Offline the object is destroyed. In a room the networked object is left in
                    // place and only logged.
                    if (!PhotonNetwork.InRoom) { Destroy(spawned); }
                    return;
                }

                // This preserves the original PhysGrabObject, Rigidbody, PhotonView
                // and collider arrangement of the vanilla prefab.
                _spawnTorqueField.SetValue(physGrab, spawnTorque);

                // Configures with an initial broadcast. Recording the view ID keeps
                // ProcessNetworkCrystalSpawns on this peer from configuring the object a second
                // time.
                PhotonView view = spawned.GetComponent<PhotonView>();
                ConfigurePhysicalCrystal(spawned, pad, (float)pad.EnergyFraction, amount, view, true);
                if (view != null) { _processedCrystalViewIds.Add(view.ViewID); }

                Logger.LogInfo("Physical energy crystal spawned from the vanilla " + prefab.name +
                    " valuable prefab at " + spawnPosition.ToString("F3") + "; surplus=$" + amount.ToString(CultureInfo.InvariantCulture) +
                    "; tier=" + (amount > 10000 ? "BIG" : amount > 5000 ? "MEDIUM" : "SMALL") +
                    "; spawnTorque=" + spawnTorque.ToString("F3") +
                    ". Original PhysGrabObject, Rigidbody, PhotonView and prefab colliders were retained.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Physical crystal spawn failed: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// FindObjectsOfType returns only active objects. A view is handled once, after it carries
        /// the marker. An exception stops the current pass, and the unrecorded views are tried
        /// again on the next pass.
        /// </summary>
        private void ProcessNetworkCrystalSpawns()
        {
            try
            {
                PhotonView[] views = UnityEngine.Object.FindObjectsOfType<PhotonView>();
                for (int i = 0; views != null && i < views.Length; i++)
                {
                    PhotonView view = views[i];
                    if (view == null || view.ViewID == 0 || _processedCrystalViewIds.Contains(view.ViewID)) { continue; }

                    object[] data = view.InstantiationData;
                    // Requires at least seven data entries and an exact ordinal marker match in
                    // slot 3.
                    if (data == null || data.Length < 7 || !(data[3] is string) || !string.Equals((string)data[3], CrystalInstantiationMarker, StringComparison.Ordinal)) { continue; }

                    GameObject root = view.gameObject;
                    if (root == null || !root.activeInHierarchy || !root.scene.IsValid()) { continue; }

                    float energy = Convert.ToSingle(data[4], CultureInfo.InvariantCulture);
                    int surplus = Convert.ToInt32(data[5], CultureInfo.InvariantCulture);
                    int sourceViewId = Convert.ToInt32(data[6], CultureInfo.InvariantCulture);

                    // A pad for the same source point that has no crystal yet is reused, so the
                    // client keeps its monitor and tracking.
                    PadState related = null;
                    foreach (PadState candidate in _pads.Values)
                    {
                        if (candidate != null && candidate.SourcePhotonViewId == sourceViewId && candidate.CrystalRoot == null) { related = candidate; break; }
                    }

                    // Otherwise a pad is built from the data, with every spawn flag preset so
                    // Update never tries to spawn for it. The point may be null when its view
                    // cannot be found.
                    if (related == null)
                    {
                        Component extraction = FindExtractionPointByPhotonView(sourceViewId);
                        related = new PadState
                        {
                            ExtractionPoint = extraction,
                            TerminalScreenText = GetTerminalScreenText(extraction),
                            Platform = GetTransformField(_platformField, extraction),
                            Scene = extraction != null ? extraction.gameObject.scene : root.scene,
                            CachedWorldPosition = root.transform.position,
                            CachedWorldRotation = root.transform.rotation,
                            EnergyFraction = Math.Max(0.0, Math.Min(MaxCrystalEnergyFraction, energy)),
                            SurplusAmount = surplus,
                            SourcePhotonViewId = sourceViewId,
                            CrystalSpawnAttempted = true,
                            QuotaReached = true,
                            CompletionStateSeen = true,
                            ClosureObservedAt = Time.unscaledTime,
                            LastVisualSegments = -1,
                            NextItemScan = 0f
                        };
                        int rootInstanceId = root.GetInstanceID();
                        // Keyed by the crystal root's instance ID, so it cannot collide with a
                        // point's key.
                        if (!_pads.ContainsKey(rootInstanceId)) { _pads.Add(rootInstanceId, related); }
                    }

                    // Clients configure without broadcasting; the host remains the source of
                    // energy values.
                    ConfigurePhysicalCrystal(root, related, energy, surplus, view, false);
                    _processedCrystalViewIds.Add(view.ViewID);
                }
            }
            catch (Exception ex)
            {
                LogDebug("Network crystal discovery failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Runs once per pad. It records the crystal in the pad, strips valuable behaviour, hides
        /// and measures the prefab's own renderers, builds the presentation, then moves the pad's
        /// relay onto the crystal's PhotonView.
        /// </summary>
        private void ConfigurePhysicalCrystal(GameObject root, PadState pad, float energy, int surplus, PhotonView view, bool broadcastInitialState)
        {
            if (root == null || pad == null || pad.PhysicalCrystalConfigured) { return; }

            pad.PhysicalCrystalConfigured = true;
            pad.CrystalSpawnAttempted = true;
            pad.CrystalRoot = root;
            pad.Scene = root.scene;
            pad.EnergyFraction = Math.Max(0.0, Math.Min(MaxCrystalEnergyFraction, energy));
            pad.SurplusAmount = Math.Max(0, surplus);
            pad.CachedWorldPosition = root.transform.position;
            pad.CachedWorldRotation = root.transform.rotation;

            PrepareCrystalAsNonValuable(root);

            // The prefab's renderers are collected before BuildCrystal adds the model, ticks and
            // beams, so only the original parts are measured and hidden.
            Renderer[] originalRenderers = root.GetComponentsInChildren<Renderer>(true);
            Bounds prefabBounds;
            bool foundBounds = TryGetPrefabVisualBounds(root.transform, originalRenderers, out prefabBounds);

            // The mod's energy visualization is rendered separately, so the
            // original vanilla surplus-sigil renderers must not remain displayed.
            if (originalRenderers != null)
            {
                for (int i = 0; i < originalRenderers.Length; i++)
                {
                    if (originalRenderers[i] != null) { originalRenderers[i].enabled = false; }
                }
            }

            // Without measurable bounds, a 0.8 m wide box at the configured height, centred on the
            // root, is used.
            pad.PhysicalPrefabBounds = foundBounds ? prefabBounds : new Bounds(Vector3.zero, new Vector3(0.8f, _crystalHeight.Value, 0.8f));
            pad.DisplayHeight = Mathf.Max(0.25f, pad.PhysicalPrefabBounds.size.y);

            BuildCrystal(pad);
            RefreshCrystal(pad, false);

            // Replaces the view and relay that BindNetworkRelay placed on the extraction point.
            // Later energy and beam broadcasts go through the crystal's own relay.
            pad.PhotonView = view;
            if (view != null)
            {
                WarehouseEnergyNetwork relay = root.GetComponent<WarehouseEnergyNetwork>();
                if (relay == null) { relay = root.AddComponent<WarehouseEnergyNetwork>(); }
                relay.Bind(this, pad, view);
                pad.NetworkRelay = relay;

                // The first energy sync is due 0.2 s later; Update's authority branch sends it.
                if (broadcastInitialState && PhotonNetwork.InRoom)
                {
                    pad.NextNetworkEnergySync = Time.unscaledTime + 0.20f;
                }
            }

            LogDebug("Configured physical crystal on vanilla surplus physics prefab. RendererBounds=" +
                pad.PhysicalPrefabBounds.size.ToString("F3") + "; localCenter=" +
                pad.PhysicalPrefabBounds.center.ToString("F3") +
                "; valuable behaviour removed and physics presets retained.");
        }

        private void PrepareCrystalAsNonValuable(GameObject root)
        {
            if (root == null) { return; }

            // Valuable behaviour is removed before NotValuableObject initializes so no
            // surplus HUD/value accounting can re-register the spawned object.
            Component[] valuables = _valuableObjectType != null ? root.GetComponentsInChildren(_valuableObjectType, true) : new Component[0];
            // The first valuable found is the only source of the presets copied below.
            Component firstValuable = null;
            for (int i = 0; i < valuables.Length; i++)
            {
                if (valuables[i] != null) { firstValuable = valuables[i]; break; }
            }

            if (_notValuableObjectType != null)
            {
                // An existing NotValuableObject is reused rather than added twice.
                Component notValuable = root.GetComponent(_notValuableObjectType);
                if (notValuable == null) { notValuable = root.AddComponent(_notValuableObjectType); }

                if (notValuable != null)
                {
                    if (firstValuable != null)
                    {
                        // Fields are copied by name, and only where the types are compatible; see
                        // CopyComponentField.
                        CopyComponentField(firstValuable, notValuable, "physAttributePreset");
                        CopyComponentField(firstValuable, notValuable, "durabilityPreset");
                        CopyComponentField(firstValuable, notValuable, "particleColors");
                        CopyComponentField(firstValuable, notValuable, "audioPreset");
                        CopyComponentField(firstValuable, notValuable, "audioPresetPitch");
                    }

                    if (_notValuableHasHealthField != null)
                    {
                        try { _notValuableHasHealthField.SetValue(notValuable, false); }
                        catch (Exception ex) { LogDebug("Could not disable NotValuableObject health: " + ex.GetBaseException().Message); }
                    }
                }
            }

            // Each valuable's dollar fields are zeroed and marked set, the component is disabled,
            // then destroyed. Unity performs the destroy at the end of the frame, so the disable
            // takes effect first.
            for (int i = 0; i < valuables.Length; i++)
            {
                Component valuable = valuables[i];
                if (valuable == null) { continue; }
                SetNumericField(_dollarValueOverrideField, valuable, 0);
                SetNumericField(_dollarValueOriginalField, valuable, 0);
                SetNumericField(_dollarValueCurrentField, valuable, 0);
                if (_dollarValueSetField != null)
                {
                    try { _dollarValueSetField.SetValue(valuable, true); } catch { }
                }
                Behaviour behaviour = valuable as Behaviour;
                if (behaviour != null) { behaviour.enabled = false; }
                Destroy(valuable);
            }

            // Every SurplusValuable component on the crystal or its children is removed.
            if (_surplusValuableType != null)
            {
                Component[] surplusValuables = root.GetComponentsInChildren(_surplusValuableType, true);
                for (int i = 0; surplusValuables != null && i < surplusValuables.Length; i++)
                {
                    if (surplusValuables[i] != null) { Destroy(surplusValuables[i]); }
                }
            }

            // Each impact detector stops treating the object as valuable, drops its valuable
            // reference and gets zero fragility. A failure is logged in debug mode, and the rest
            // of the detectors are still processed.
            if (_physGrabObjectImpactDetectorType != null)
            {
                Component[] detectors = root.GetComponentsInChildren(_physGrabObjectImpactDetectorType, true);
                for (int i = 0; detectors != null && i < detectors.Length; i++)
                {
                    Component detector = detectors[i];
                    if (detector == null) { continue; }
                    try
                    {
                        if (_impactDetectorIsValuableField != null) { _impactDetectorIsValuableField.SetValue(detector, false); }
                        if (_impactDetectorValuableObjectField != null) { _impactDetectorValuableObjectField.SetValue(detector, null); }
                        if (_impactDetectorFragilityField != null) { _impactDetectorFragilityField.SetValue(detector, 0f); }
                    }
                    catch (Exception ex)
                    {
                        LogDebug("Could not fully protect crystal impact detector: " + ex.GetBaseException().Message);
                    }
                }
            }

            Logger.LogInfo("Crystal converted to a non-valuable physics object. NonValuable health disabled, copied vanilla physics presets, impact fragility=0; PhysGrabObject, Rigidbody, PhotonView and colliders retained.");
        }

        /// <summary>
        /// The field is looked up on each object's runtime type and copied only when the source
        /// type can be assigned to the target. Any mismatch or error is skipped silently.
        /// </summary>
        private static void CopyComponentField(Component source, Component target, string fieldName)
        {
            if (source == null || target == null || string.IsNullOrEmpty(fieldName)) { return; }
            try
            {
                FieldInfo sourceField = source.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                FieldInfo targetField = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (sourceField == null || targetField == null || !targetField.FieldType.IsAssignableFrom(sourceField.FieldType)) { return; }
                targetField.SetValue(target, sourceField.GetValue(source));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts the int to the field's own numeric type before writing. Any failure is ignored.
        /// </summary>
        private static void SetNumericField(FieldInfo field, object target, int value)
        {
            if (field == null || target == null) { return; }
            try { field.SetValue(target, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture)); }
            catch { }
        }

        /// <summary>
        /// Measures only MeshRenderer and SkinnedMeshRenderer objects whose names, in lower case,
        /// do not contain text, label, value, dollar, canvas or icon. All eight corners of each
        /// renderer's local bounds are taken into root space.
        /// </summary>
        private static bool TryGetPrefabVisualBounds(Transform root, Renderer[] renderers, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (root == null || renderers == null) { return false; }

            bool hasBounds = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) { continue; }
                string rendererName = renderer.gameObject.name.ToLowerInvariant();
                if (rendererName.Contains("text") || rendererName.Contains("label") || rendererName.Contains("value") ||
                    rendererName.Contains("dollar") || rendererName.Contains("canvas") || rendererName.Contains("icon"))
                {
                    continue;
                }

                Bounds local = renderer.localBounds;
                Vector3 min = local.min;
                Vector3 max = local.max;
                for (int c = 0; c < 8; c++)
                {
                    // The bits of c choose min or max per axis: bit 0 for x, bit 1 for y, bit 2
                    // for z. c = 5 (binary 101) gives (max.x, min.y, max.z).
                    Vector3 point = new Vector3(((c & 1) == 0 ? min.x : max.x), ((c & 2) == 0 ? min.y : max.y), ((c & 4) == 0 ? min.z : max.z));
                    Vector3 rootPoint = root.InverseTransformPoint(renderer.transform.TransformPoint(point));
                    if (!hasBounds)
                    {
                        bounds = new Bounds(rootPoint, Vector3.zero);
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(rootPoint);
                    }
                }
            }

            // Fails when nothing was measured or the box's diagonal is 1 cm or less.
            return hasBounds && bounds.size.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Looks under the platform for the largest flat surface. Renderers are tried first, and
        /// colliders only when no renderer qualifies. Bounds are returned in platform-local space,
        /// which is why CreatePad and SumValuablesOnWarehousePlatform both use them.
        /// </summary>
        private bool TryGetPlatformDeck(
            Transform platform,
            out Renderer bestRenderer,
            out Collider bestCollider,
            out Bounds bestBounds,
            out string sourceName,
            out Transform surfaceTransform)
        {
            bestRenderer = null;
            bestCollider = null;
            bestBounds = default(Bounds);
            sourceName = "none";
            surfaceTransform = null;

            if (platform == null) { return false; }

            // Prefer the actual walking surface geometry. Do not infer this from
            // parent changes; instead evaluate renderers/colliders under the
            // platform Transform and choose the largest near-horizontal surface.
            float bestArea = 0f;

            Renderer[] renderers = platform.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; renderers != null && i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) { continue; }

                // A genuinely horizontal deck has its local Y axis aligned with
                // the platform's local Y axis. Using local-vs-world Y here makes
                // stepped/ramp-adjacent platforms impossible to identify.
                float alignment = Vector3.Dot(
                    renderer.transform.up.normalized,
                    platform.up.normalized);

                // A dot product of 0.92 allows a tilt of about 23 degrees from the platform's up
                // axis.
                if (alignment < 0.92f)
                {
                    continue;
                }

                Bounds bounds = TransformRendererBoundsToPlatformLocal(renderer, platform);

                // Thicker than 0.85 m is treated as a block rather than a deck.
                if (bounds.size.y > 0.85f)
                {
                    continue;
                }

                // Both footprint sides must be at least 1.25 m. Example: 3 × 2.5 (area 7.5) beats
                // 2 × 2 (area 4).
                if (bounds.size.x < 1.25f ||
                    bounds.size.z < 1.25f)
                {
                    continue;
                }

                float area = bounds.size.x * bounds.size.z;
                if (area > bestArea)
                {
                    bestArea = area;
                    bestRenderer = renderer;
                    bestCollider = null;
                    bestBounds = bounds;
                    sourceName = "PlatformRendererLocalBounds";
                    surfaceTransform = renderer.transform;
                }
            }

            if (bestRenderer != null)
            {
                return true;
            }

            // The collider fallback has no tilt check, only the thickness, size and area rules.
            Collider[] colliders = platform.GetComponentsInChildren<Collider>(true);
            for (int i = 0; colliders != null && i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) { continue; }

                Bounds bounds = TransformWorldBoundsToPlatformLocal(collider.bounds, platform);
                if (bounds.size.y > 0.85f) { continue; }
                if (bounds.size.x < 1.25f || bounds.size.z < 1.25f) { continue; }

                float area = bounds.size.x * bounds.size.z;
                if (area > bestArea)
                {
                    bestArea = area;
                    bestCollider = collider;
                    bestBounds = bounds;
                    sourceName = "PlatformColliderLocalBounds";
                    surfaceTransform = collider.transform;
                }
            }

            return bestRenderer != null || bestCollider != null;
        }

        /// <summary>
        /// Takes the eight corners of the renderer's local box through its transform into platform
        /// space and wraps them, so a mesh rotated relative to the platform yields a larger box.
        /// </summary>
        private static Bounds TransformRendererBoundsToPlatformLocal(Renderer renderer, Transform platform)
        {
            Bounds localBounds = renderer.localBounds;
            Vector3 min = localBounds.min;
            Vector3 max = localBounds.max;

            Vector3 firstPoint = platform.InverseTransformPoint(
                renderer.transform.TransformPoint(new Vector3(min.x, min.y, min.z)));

            Bounds result = new Bounds(firstPoint, Vector3.zero);

            for (int x = 0; x <= 1; x++)
            {
                for (int y = 0; y <= 1; y++)
                {
                    for (int z = 0; z <= 1; z++)
                    {
                        Vector3 localPoint = new Vector3(
                            x == 0 ? min.x : max.x,
                            y == 0 ? min.y : max.y,
                            z == 0 ? min.z : max.z);

                        result.Encapsulate(platform.InverseTransformPoint(
                            renderer.transform.TransformPoint(localPoint)));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The input is already a world-axis box, so a platform rotated 45 degrees inflates the
        /// resulting local box.
        /// </summary>
        private static Bounds TransformWorldBoundsToPlatformLocal(Bounds source, Transform platform)
        {
            Vector3 min = source.min;
            Vector3 max = source.max;

            Vector3 firstPoint = platform.InverseTransformPoint(
                new Vector3(min.x, min.y, min.z));

            Bounds result = new Bounds(firstPoint, Vector3.zero);

            for (int x = 0; x <= 1; x++)
            {
                for (int y = 0; y <= 1; y++)
                {
                    for (int z = 0; z <= 1; z++)
                    {
                        Vector3 worldPoint = new Vector3(
                            x == 0 ? min.x : max.x,
                            y == 0 ? min.y : max.y,
                            z == 0 ? min.z : max.z);

                        result.Encapsulate(platform.InverseTransformPoint(worldPoint));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the presentation under CrystalRoot. Any previous presentation is destroyed first,
        /// so calling this twice does not stack copies. Everything is sized from
        /// PhysicalPrefabBounds; if any axis is under 5 cm, it falls back to 0.8 m by the clamped
        /// height.
        /// </summary>
        private void BuildCrystal(PadState pad)
        {
            if (pad == null || pad.CrystalRoot == null)
            {
                return;
            }

            // The previous presentation is destroyed first, so rebuilding never stacks copies.
            if (pad.PresentationRoot != null)
            {
                Destroy(pad.PresentationRoot);
            }

            GameObject presentationRoot = new GameObject("Fan_WarehouseEnergy_Crystal_Presentation");
            // worldPositionStays is false, so local coordinates below are in the crystal root's
            // space, the same space as PhysicalPrefabBounds.
            presentationRoot.transform.SetParent(pad.CrystalRoot.transform, false);
            pad.PresentationRoot = presentationRoot;

            Bounds localBounds = pad.PhysicalPrefabBounds;
            Vector3 size = localBounds.size;
            if (size.x < 0.05f || size.y < 0.05f || size.z < 0.05f)
            {
                size = new Vector3(0.8f, Mathf.Clamp(_crystalHeight.Value, 0.5f, 3.5f), 0.8f);
                localBounds = new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size);
            }
            float displayHeight = Mathf.Max(0.25f, size.y);

            if (_crystalMesh != null && _crystalMaterial != null)
            {
                GameObject model = new GameObject("Gold_Power_Crystal_Model");
                model.transform.SetParent(presentationRoot.transform, false);
                Vector3 meshSize = _crystalMesh.bounds.size;
                // The model's base is placed at the bottom centre of the bounds, and each axis is
                // scaled separately to fill the box. Example: a 0.6 × 2.55 × 0.6 mesh in 0.4 × 0.5
                // × 0.4 bounds gets a scale of about (0.667, 0.196, 0.667).
                model.transform.localPosition = new Vector3(localBounds.center.x, localBounds.min.y, localBounds.center.z);
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = new Vector3(
                    size.x / Mathf.Max(0.0001f, meshSize.x),
                    size.y / Mathf.Max(0.0001f, meshSize.y),
                    size.z / Mathf.Max(0.0001f, meshSize.z));

                model.AddComponent<MeshFilter>().sharedMesh = _crystalMesh;
                MeshRenderer renderer = model.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _crystalMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
            else
            {
                Logger.LogError("The bundled OBJ crystal could not be loaded. No crystal model was created; check the Resources folder in the installed mod.");
            }

            // Real indoor lighting is present, but a tiny physical object can be
            // lit almost entirely by its darker surroundings. A small range-limited
            // point light makes the loaded gold crystal readable. The light is
            // anchored inside the crystal, not attached to the charging range or
            // its distance.
            GameObject light = new GameObject("Crystal_Golden_Light");
            light.transform.SetParent(presentationRoot.transform, false);
            // The main light sits at 53% of the display height and the fill light at 27%. Their
            // ranges are clamped to 2–12 m and 1.5–7 m.
            light.transform.localPosition = new Vector3(localBounds.center.x, localBounds.min.y + displayHeight * 0.53f, localBounds.center.z);
            Light pointLight = light.AddComponent<Light>();
            pointLight.type = LightType.Point;
            pointLight.color = new Color(1f, 0.72f, 0.30f, 1f);
            pointLight.range = Mathf.Clamp(_glowRange.Value, 2f, 12f);
            pointLight.intensity = 1.25f;
            pointLight.shadows = LightShadows.None;
            pad.CrystalLight = pointLight;

            GameObject fillLight = new GameObject("Crystal_Golden_Fill_Light");
            fillLight.transform.SetParent(presentationRoot.transform, false);
            fillLight.transform.localPosition = new Vector3(localBounds.center.x, localBounds.min.y + displayHeight * 0.27f, localBounds.center.z);
            Light fill = fillLight.AddComponent<Light>();
            fill.type = LightType.Point;
            fill.color = new Color(1f, 0.48f, 0.12f, 1f);
            fill.range = Mathf.Clamp(_glowRange.Value * 0.58f, 1.5f, 7f);
            fill.intensity = 0.42f;
            fill.shadows = LightShadows.None;
            pad.CrystalFillLight = fill;

            // The beam starts at the main light, inside the crystal.
            pad.ChargingBeamOrigin = light.transform;
            CreateChargingBeam(pad, presentationRoot.transform);

            // Energy gauge: four gold ticks (one per $7,000 cell) placed above
            // the crystal. The ticks are sized to the game's physical prefab
            // bounds.
            int totalSegments = CrystalMaxSegments;
            // The tick row sits above the bounds' top, by at least 8 cm or 8% of the height.
            float segmentCenterY = localBounds.max.y + Mathf.Max(0.08f, displayHeight * 0.08f);

            // Row width is at least 0.42 m, or 1.12 times the crystal's width. Example: a width of
            // 0.5 gives a row of 0.56, a gap of 0.0112 and ticks of (0.56 − 0.0336) / 4 ≈ 0.1316
            // each.
            float seriesWidth = Mathf.Max(0.42f, size.x * 1.12f);
            float segmentGap = Mathf.Max(0.008f, seriesWidth * 0.02f);
            float segmentWidth = (seriesWidth - segmentGap * (totalSegments - 1)) / totalSegments;
            float segmentHeight = Mathf.Max(0.018f, size.y * 0.018f);

            pad.SegmentRenderers = new Renderer[totalSegments];
            pad.SegmentBaseScales = new Vector3[totalSegments];
            pad.SegmentBasePositions = new Vector3[totalSegments];



            for (int i = 0; i < totalSegments; i++)
            {
                GameObject segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
                segment.name = "Crystal_Energy_Tick_" + (i + 1).ToString("00");
                segment.transform.SetParent(presentationRoot.transform, false);

                // Ticks run left to right from the row's left edge, one width plus one gap apart.
                float x = localBounds.center.x - seriesWidth * 0.5f + segmentWidth * 0.5f + i * (segmentWidth + segmentGap);
                segment.transform.localPosition = new Vector3(
                    x,
                    segmentCenterY,
                    localBounds.center.z);
                segment.transform.localScale = new Vector3(segmentWidth, segmentHeight, Mathf.Max(0.025f, size.z * 0.09f));

                // CreatePrimitive adds a BoxCollider, which is disabled so the ticks take no part
                // in physics.
                DisableCollider(segment);
                Renderer renderer = segment.GetComponent<Renderer>();
                if (renderer != null)
                {
                    if (_segmentOffMaterial != null)
                    {
                        renderer.sharedMaterial = _segmentOffMaterial;
                    }

                    // The base scale and position are stored so RefreshCrystal can shrink each
                    // tick from these values rather than from its current size.
                    pad.SegmentRenderers[i] = renderer;
                    pad.SegmentBaseScales[i] = segment.transform.localScale;
                    pad.SegmentBasePositions[i] = segment.transform.localPosition;
                }
            }

            // Does nothing if the monitor already exists. The −1 forces the next RefreshCrystal to
            // treat its segment count as changed.
            BuildTerminalEnergyMonitor(pad);
            pad.LastVisualSegments = -1;
        }

        private void CreateChargingBeam(PadState pad, Transform parent)
        {
            if (pad == null || parent == null || _chargingBeamGlowMaterial == null || _chargingBeamCoreMaterial == null)
            {
                LogDebug("Charging beam materials are unavailable; crystal charging remains functional without the beam.");
                return;
            }

            // A wide translucent glow line and a narrow bright core line, drawn over the same two
            // points.
            pad.ChargingBeamGlow = CreateChargingBeamLine(parent, "Crystal_Charging_Beam_Glow", _chargingBeamGlowMaterial, 0.078f, 0.052f);
            pad.ChargingBeamCore = CreateChargingBeamLine(parent, "Crystal_Charging_Beam_Core", _chargingBeamCoreMaterial, 0.026f, 0.014f);
        }

        /// <summary>
        /// Uses world space so UpdateChargingBeam can set world endpoints directly. The line starts
        /// disabled until there is a target.
        /// </summary>
        private static LineRenderer CreateChargingBeamLine(Transform parent, string objectName, Material material, float startWidth, float endWidth)
        {
            GameObject beamObject = new GameObject(objectName);
            beamObject.transform.SetParent(parent, false);
            LineRenderer line = beamObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = startWidth;
            line.endWidth = endWidth;
            line.sharedMaterial = material;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        /// <summary>
        /// The beam shows only while its origin and target exist, the target is active and the
        /// timer has not passed. ChargeItems extends the timer by 0.24 s on each frame that
        /// charges, and ApplyReplicatedChargingTarget by 0.85 s.
        /// </summary>
        private void UpdateChargingBeam(PadState pad)
        {
            if (pad == null || pad.ChargingBeamGlow == null || pad.ChargingBeamCore == null)
            {
                return;
            }

            Transform target = pad.ChargingBeamTarget;
            bool active =
                pad.ChargingBeamOrigin != null &&
                target != null &&
                target.gameObject != null &&
                target.gameObject.activeInHierarchy &&
                Time.unscaledTime <= pad.ChargingBeamUntil;

            pad.ChargingBeamGlow.enabled = active;
            pad.ChargingBeamCore.enabled = active;
            if (!active)
            {
                // When the timer expires or the target is lost, the target is cleared, and the
                // authority tells other peers once, by sending 0, that the beam ended.
                if (Time.unscaledTime > pad.ChargingBeamUntil || target == null || !target.gameObject.activeInHierarchy)
                {
                    pad.ChargingBeamTarget = null;
                    if (IsAuthority(pad) && pad.LastBeamNetworkTargetId != 0 && pad.NetworkRelay != null)
                    {
                        pad.NetworkRelay.BroadcastChargingTarget(0);
                        pad.LastBeamNetworkTargetId = 0;
                    }
                }
                return;
            }

            Vector3 from = pad.ChargingBeamOrigin.position;
            Vector3 to = target.position;
            Vector3 direction = to - from;
            // Endpoints less than 1 cm apart would draw a degenerate line, so both lines are
            // hidden instead.
            if (direction.sqrMagnitude < 0.0001f)
            {
                pad.ChargingBeamGlow.enabled = false;
                pad.ChargingBeamCore.enabled = false;
                return;
            }

            // A gentle width pulse adds visual feedback without changing the
            // charging physics.
            float pulse = 0.82f + 0.18f * Mathf.Sin(Time.unscaledTime * 26f);
            // Base widths are multiplied by a pulse between 0.64 and 1.00, about 4.1 cycles per
            // second.
            pad.ChargingBeamGlow.startWidth = 0.078f * pulse;
            pad.ChargingBeamGlow.endWidth = 0.052f * pulse;
            pad.ChargingBeamCore.startWidth = 0.026f * pulse;
            pad.ChargingBeamCore.endWidth = 0.014f * pulse;

            pad.ChargingBeamGlow.SetPosition(0, from);
            pad.ChargingBeamGlow.SetPosition(1, to);
            pad.ChargingBeamCore.SetPosition(0, from);
            pad.ChargingBeamCore.SetPosition(1, to);
        }

        /// <summary>
        /// Disables only the collider on the object itself, not on its children.
        /// </summary>
        private static void DisableCollider(GameObject go)
        {
            Collider collider = go.GetComponent<Collider>();
            if (collider != null) { collider.enabled = false; }
        }

        /// <summary>
        /// Replaces the shared material of the object's own renderer; null input or a missing
        /// renderer does nothing.
        /// </summary>
        private static void SetMaterial(GameObject go, Material material)
        {
            if (go == null || material == null) { return; }
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null) { renderer.sharedMaterial = material; }
        }

        /// <summary>
        /// The emojiScreen field may hold a Component, a GameObject or a Transform. A GameObject is
        /// returned as its Transform, so callers always get a Component.
        /// </summary>
        private Component GetTerminalScreenText(Component extractionPoint)
        {
            if (extractionPoint == null || _emojiScreenField == null) { return null; }
            try
            {
                object value = _emojiScreenField.GetValue(extractionPoint);
                Component component = value as Component;
                if (component != null) { return component; }
                GameObject gameObject = value as GameObject;
                if (gameObject != null) { return gameObject.transform; }
                return value as Transform;
            }
            catch (Exception ex)
            {
                LogDebug("Could not read ExtractionPoint.emojiScreen: " + ex.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Falls back to a case-insensitive search of the point's children for an object named
        /// emojiScreen, preferring its Renderer over its Transform.
        /// </summary>
        private Component FindTerminalScreenTextForPad(PadState pad)
        {
            if (pad == null || pad.ExtractionPoint == null)
            {
                return null;
            }

            Component direct = GetTerminalScreenText(pad.ExtractionPoint);
            if (direct != null) { return direct; }

            Transform[] children = pad.ExtractionPoint.GetComponentsInChildren<Transform>(true);
            for (int i = 0; children != null && i < children.Length; i++)
            {
                Transform child = children[i];
                if (child == null) { continue; }
                if (string.Equals(child.name, "emojiScreen", StringComparison.OrdinalIgnoreCase))
                {
                    Renderer renderer = child.GetComponent<Renderer>();
                    if (renderer != null) { return renderer; }
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Clones the game's own screen housing and surface next to the emoji screen and fits the
        /// phase artwork to it. Each missing prerequisite warns once and returns; Update retries
        /// every second until the build succeeds.
        /// </summary>
        private void BuildTerminalEnergyMonitor(PadState pad)
        {
            if (pad == null || pad.TerminalDisplayRoot != null)
            {
                return;
            }

            if (pad.TerminalScreenText == null)
            {
                pad.TerminalScreenText = FindTerminalScreenTextForPad(pad);
            }

            if (pad.TerminalScreenText == null || pad.TerminalScreenText.transform == null)
            {
                WarnTerminalDisplayOnce(pad, "Energy monitor is waiting: ExtractionPoint.emojiScreen has not been assigned yet.");
                return;
            }

            // All five phase slots must be filled, fallback copies included.
            for (int i = 0; i < _terminalPhaseMaterials.Length; i++)
            {
                if (_terminalPhaseMaterials[i] == null || _terminalPhaseTextures[i] == null)
                {
                    WarnTerminalDisplayOnce(pad, "Energy monitor is waiting: terminal PNG phase resources N0-N4 were not all loaded.");
                    return;
                }
            }

            // The search starts at the anchor itself and walks up to the first object named
            // Screen, ignoring case.
            Transform screenContainer = FindAncestorNamed(pad.TerminalScreenText.transform, "Screen");
            if (screenContainer == null)
            {
                WarnTerminalDisplayOnce(pad, "Energy monitor placement skipped: no Screen ancestor above emojiScreen. No guessed placement was used.");
                return;
            }

            // Both parts must be direct children of Screen, found by case-insensitive name.
            Transform originalDisplaySquare = FindDirectChildNamed(screenContainer, "Display Square");
            Transform originalDirt11 = FindDirectChildNamed(screenContainer, "dirt 11");
            if (originalDisplaySquare == null || originalDirt11 == null)
            {
                WarnTerminalDisplayOnce(pad, "Energy monitor placement skipped: Screen/Display Square or Screen/dirt 11 was not found. No guessed placement was used.");
                return;
            }

            Renderer housingRenderer = originalDisplaySquare.GetComponent<Renderer>();
            MeshFilter housingMesh = originalDisplaySquare.GetComponent<MeshFilter>();
            Renderer surfaceRenderer = originalDirt11.GetComponent<Renderer>();
            MeshFilter surfaceMesh = originalDirt11.GetComponent<MeshFilter>();
            if (housingRenderer == null || housingMesh == null || housingMesh.sharedMesh == null ||
                surfaceRenderer == null || surfaceMesh == null || surfaceMesh.sharedMesh == null)
            {
                WarnTerminalDisplayOnce(pad, "Energy monitor placement skipped: Display Square/dirt 11 did not expose the expected MeshFilter and Renderer components.");
                return;
            }

            Bounds housingBounds = housingMesh.sharedMesh.bounds;
            Bounds surfaceBounds = surfaceMesh.sharedMesh.bounds;
            // Mesh-space sizes below 0.1 on the checked axes are rejected, because the fit below
            // divides by them.
            if (housingBounds.size.x < 0.1f || housingBounds.size.y < 0.1f || surfaceBounds.size.x < 0.1f || surfaceBounds.size.z < 0.1f)
            {
                WarnTerminalDisplayOnce(pad, "Energy monitor placement skipped: Display Square or dirt 11 mesh bounds were invalid. housing=" + housingBounds.size.ToString("F3") + ", plane=" + surfaceBounds.size.ToString("F3") + ".");
                return;
            }

            // Texture dimensions are optional: the actual fit uses the original
            // dirt 11 plane.
            float imageAspect = 1.2949183f;
            // When phase N0 has a size, its width divided by its height replaces the built-in
            // default ratio.
            Texture2D firstPhase = _terminalPhaseTextures != null && _terminalPhaseTextures.Length > 0 ? _terminalPhaseTextures[0] : null;
            if (firstPhase != null && firstPhase.width > 0 && firstPhase.height > 0)
            {
                imageAspect = firstPhase.width / (float)firstPhase.height;
            }
            // The original housing's half extent is measured along the display's right axis. The
            // clone is 44% of its size and sits beside it with an 8 cm gap. Example: a half extent
            // of 0.5 m gives 0.22 m and an offset of 0.8 m.
            Vector3 terminalRight = originalDisplaySquare.right.normalized;
            float originalHousingHalfDepth = Mathf.Abs(Vector3.Dot(
                originalDisplaySquare.TransformVector(new Vector3(housingBounds.extents.x, 0f, 0f)),
                terminalRight));
            float monitorHousingHalfDepth = originalHousingHalfDepth * 0.44f;
            float monitorScreenOutSpacing = originalHousingHalfDepth + monitorHousingHalfDepth + 0.08f;
            Vector3 monitorRightOffset = terminalRight * monitorScreenOutSpacing;

            GameObject assembly = null;
            GameObject housing = null;
            GameObject imagePlane = null;
            Material distinctDisplayMaterial = null;

            try
            {
                // The complete energy monitor reproduces the game's own Display
                // Square/dirt 11 composition and is parented under the Screen
                // container.
                assembly = new GameObject("Fan_WarehouseEnergy_Additional_Terminal_Assembly");
                // Parented under Screen with world placement kept, so the assembly follows the
                // screen when it moves.
                assembly.transform.SetParent(screenContainer, true);
                assembly.transform.position = originalDisplaySquare.position + monitorRightOffset;
                assembly.transform.rotation = originalDisplaySquare.rotation;
                assembly.transform.localScale = Vector3.one;

                housing = UnityEngine.Object.Instantiate(originalDisplaySquare.gameObject, assembly.transform, false);
                housing.name = "Fan_WarehouseEnergy_Additional_Terminal_Housing";
                // The housing sits at the assembly origin with the original
                // rotation and a smaller scale; the dependent screen is fitted
                // afterward.
                housing.transform.localPosition = Vector3.zero;
                housing.transform.localRotation = Quaternion.identity;
                // 0.44 matches the factor used for the offset above.
                housing.transform.localScale = originalDisplaySquare.localScale * 0.44f;

                // The surface is cloned under the housing clone, with local position, rotation and
                // scale ratios copied from dirt 11 relative to Display Square, so it keeps its
                // original placement on the housing.
                imagePlane = UnityEngine.Object.Instantiate(originalDirt11.gameObject, housing.transform, false);
                imagePlane.name = "Fan_WarehouseEnergy_Additional_Terminal_PNG_Surface";
                imagePlane.transform.localPosition = originalDisplaySquare.InverseTransformPoint(originalDirt11.position);
                imagePlane.transform.localRotation = Quaternion.Inverse(originalDisplaySquare.rotation) * originalDirt11.rotation;
                imagePlane.transform.localScale = new Vector3(
                    originalDirt11.localScale.x / Mathf.Max(0.0001f, originalDisplaySquare.localScale.x),
                    originalDirt11.localScale.y / Mathf.Max(0.0001f, originalDisplaySquare.localScale.y),
                    originalDirt11.localScale.z / Mathf.Max(0.0001f, originalDisplaySquare.localScale.z));

                // Fit the PNG image in its own non-uniform plane. Preserve the
                // image aspect by scaling only the plane's local X/Z axes.
                Vector3 worldPlaneX = imagePlane.transform.TransformVector(Vector3.right);
                Vector3 worldPlaneZ = imagePlane.transform.TransformVector(Vector3.forward);
                // A collapsed axis would make the fitting below divide by zero.
                if (worldPlaneX.sqrMagnitude < 0.000001f || worldPlaneZ.sqrMagnitude < 0.000001f)
                {
                    throw new InvalidOperationException("The copied dirt 11 plane has a zero-length world axis.");
                }

                Vector3 fitX = worldPlaneX.normalized;
                Vector3 fitZ = worldPlaneZ.normalized;
                Vector3 monitorHorizontal = originalDisplaySquare.right.normalized;

                // Choose the plane basis whose projection onto the display's own
                // horizontal axis is stronger.
                float xDotHorizontal = Mathf.Abs(Vector3.Dot(fitX, monitorHorizontal));
                float zDotHorizontal = Mathf.Abs(Vector3.Dot(fitZ, monitorHorizontal));
                bool fitXAxisIsHorizontal = xDotHorizontal >= zDotHorizontal;

                // Mesh size times axis length gives the surface's world size along each local
                // axis.
                float xWorldSize = surfaceBounds.size.x * worldPlaneX.magnitude;
                float zWorldSize = surfaceBounds.size.z * worldPlaneZ.magnitude;
                float horizontalWorldSize = fitXAxisIsHorizontal ? xWorldSize : zWorldSize;
                float verticalWorldSize = fitXAxisIsHorizontal ? zWorldSize : xWorldSize;
                if (horizontalWorldSize < 0.01f || verticalWorldSize < 0.01f)
                {
                    throw new InvalidOperationException("The copied dirt 11 plane has no usable world-space screen area.");
                }

                // The image is fitted inside the plane: width = min(H, V × aspect), height = width
                // / aspect. Example: H 1.0, V 0.6, aspect 1.295 gives 0.777 × 0.6, factors 0.777
                // and 1.0.
                float fittedWidth = Mathf.Min(horizontalWorldSize, verticalWorldSize * imageAspect);
                float fittedHeight = fittedWidth / imageAspect;
                float horizontalFit = fittedWidth / horizontalWorldSize;
                float verticalFit = fittedHeight / verticalWorldSize;

                // Scaling about the pivot would move the image, so the world centre is recorded
                // before scaling and restored afterwards.
                Vector3 oldCenter = imagePlane.transform.TransformPoint(surfaceBounds.center);
                Vector3 imageScale = imagePlane.transform.localScale;
                if (fitXAxisIsHorizontal)
                {
                    imageScale.x *= horizontalFit;
                    imageScale.z *= verticalFit;
                }
                else
                {
                    imageScale.z *= horizontalFit;
                    imageScale.x *= verticalFit;
                }
                imagePlane.transform.localScale = imageScale;

                Vector3 newCenter = imagePlane.transform.TransformPoint(surfaceBounds.center);
                imagePlane.transform.position += oldCenter - newCenter;

                Renderer imageRenderer = imagePlane.GetComponent<Renderer>();
                if (imageRenderer == null)
                {
                    throw new InvalidOperationException("The copied dirt 11 screen plane has no Renderer.");
                }

                // A per-monitor copy of the N0 material, so later texture swaps affect only this
                // monitor. The tint, slightly above 1 in red and green, warms the image.
                distinctDisplayMaterial = new Material(_terminalPhaseMaterials[0]);
                distinctDisplayMaterial.name = "FanWarehouseEnergy_AdditionalMonitor_Display_Instance";
                distinctDisplayMaterial.color = new Color(1.08f, 1.035f, 0.96f, 1f);
                if (distinctDisplayMaterial.HasProperty("_MainTex")) { distinctDisplayMaterial.SetTexture("_MainTex", _terminalPhaseTextures[0]); }
                if (distinctDisplayMaterial.HasProperty("_BaseMap")) { distinctDisplayMaterial.SetTexture("_BaseMap", _terminalPhaseTextures[0]); }
                if (distinctDisplayMaterial.HasProperty("_Cull")) { distinctDisplayMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); }
                imageRenderer.sharedMaterial = distinctDisplayMaterial;
                imageRenderer.enabled = true;
                Logger.LogInfo("[TerminalMonitor] Display renderer configured with original screen mesh='" +
                    (surfaceMesh.sharedMesh != null ? surfaceMesh.sharedMesh.name : "<null>") +
                    "', meshReadable=" + (surfaceMesh.sharedMesh != null && surfaceMesh.sharedMesh.isReadable).ToString() +
                    ", shader='" + distinctDisplayMaterial.shader.name +
                    "', texture='" + _terminalPhaseTextures[0].width + "x" + _terminalPhaseTextures[0].height +
                    "', initialRendererEnabled=" + imageRenderer.enabled.ToString() + ".");
                imageRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                imageRenderer.receiveShadows = false;

                GameObject warmGlow = new GameObject("Fan_WarehouseEnergy_Monitor_Warm_Glow");
                warmGlow.transform.SetParent(assembly.transform, true);
                // The glow light sits 0.1 m out from the surface along the surface's up axis.
                warmGlow.transform.position = imagePlane.transform.position + imagePlane.transform.up * 0.1f;
                Light glow = warmGlow.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.58f, 0.24f, 1f);
                glow.range = 2.15f;
                glow.intensity = 0.48f;
                glow.shadows = LightShadows.None;
                pad.TerminalMonitorLight = glow;

                // Cloned colliders are disabled and cloned rigidbodies made kinematic, so the copy
                // takes no part in physics.
                Collider[] copiedColliders = assembly.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < copiedColliders.Length; i++)
                {
                    if (copiedColliders[i] != null) { copiedColliders[i].enabled = false; }
                }
                Rigidbody[] copiedRigidbodies = assembly.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < copiedRigidbodies.Length; i++)
                {
                    if (copiedRigidbodies[i] != null) { copiedRigidbodies[i].isKinematic = true; }
                }

                // These references mark the monitor as built, so Update stops rebuilding it and
                // starts phase updates. The warning flag is reset for any later failure.
                pad.TerminalDisplayRoot = assembly;
                pad.TerminalDisplayRenderer = imageRenderer;
                pad.TerminalDisplayMaterial = distinctDisplayMaterial;
                pad.TerminalDisplayWarningLogged = false;

                // Shows the correct phase at once, rather than waiting for the next 0.35 s
                // refresh.
                UpdateTerminalMonitorFromLiveSurplus(pad);

                Bounds copiedHousingWorldBounds = housing.GetComponent<Renderer>().bounds;
                Bounds copiedScreenWorldBounds = imageRenderer.bounds;
                Logger.LogInfo("[TerminalMonitor] CREATED. Source='" + GetTransformPath(originalDisplaySquare) +
                    "', sourceSurface='" + GetTransformPath(originalDirt11) +
                    "', screenRight=" + terminalRight.ToString("F3") +
                    ", sourceHousingWorldSize=" + housingRenderer.bounds.size.ToString("F3") +
                    ", sourceSurfaceWorldSize=" + surfaceRenderer.bounds.size.ToString("F3") +
                    ", copiedHousingWorldSize=" + copiedHousingWorldBounds.size.ToString("F3") +
                    ", copiedScreenWorldSize=" + copiedScreenWorldBounds.size.ToString("F3") +
                    ", fitAxis=" + (fitXAxisIsHorizontal ? "localX-horizontal" : "localZ-horizontal") +
                    ", axisDots=" + xDotHorizontal.ToString("F3", CultureInfo.InvariantCulture) + "/" + zDotHorizontal.ToString("F3", CultureInfo.InvariantCulture) +
                    ", screenPlaneWorldSize=" + horizontalWorldSize.ToString("F3", CultureInfo.InvariantCulture) + "x" + verticalWorldSize.ToString("F3", CultureInfo.InvariantCulture) +
                    ", fittedImageWorldSize=" + fittedWidth.ToString("F3", CultureInfo.InvariantCulture) + "x" + fittedHeight.ToString("F3", CultureInfo.InvariantCulture) +
                    ", fitFactors=" + horizontalFit.ToString("F4", CultureInfo.InvariantCulture) + "/" + verticalFit.ToString("F4", CultureInfo.InvariantCulture) +
                    ", imageAspect=" + imageAspect.ToString("F3", CultureInfo.InvariantCulture) +
                    ", gap=0.080m, assemblyWorldPosition=" + assembly.transform.position.ToString("F3") +
                    ", surfaceWorldPosition=" + imagePlane.transform.position.ToString("F3") +
                    ", phase=N" + pad.LastTerminalPhase.ToString(CultureInfo.InvariantCulture) +
                    ". Original emoji screen and original monitor were not modified.");
            }
            catch (Exception ex)
            {
                // A partial build is destroyed and the references cleared, so the next retry
                // starts clean.
                if (assembly != null) { Destroy(assembly); }
                if (distinctDisplayMaterial != null) { Destroy(distinctDisplayMaterial); }
                pad.TerminalDisplayRoot = null;
                pad.TerminalDisplayRenderer = null;
                pad.TerminalDisplayMaterial = null;
                WarnTerminalDisplayOnce(pad, "Energy monitor creation failed while cloning the real Display Square + dirt 11 assembly: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// One warning per pad until a successful build resets the flag. Repeated one-second
        /// retries therefore do not flood the log.
        /// </summary>
        private void WarnTerminalDisplayOnce(PadState pad, string message)
        {
            if (pad == null || pad.TerminalDisplayWarningLogged)
            {
                return;
            }

            Logger.LogWarning(message);
            pad.TerminalDisplayWarningLogged = true;
        }

        /// <summary>
        /// Walks from the start Transform itself up to the root and returns the first
        /// case-insensitive name match.
        /// </summary>
        private static Transform FindAncestorNamed(Transform start, string expectedName)
        {
            for (Transform current = start; current != null; current = current.parent)
            {
                if (string.Equals(current.name, expectedName, StringComparison.OrdinalIgnoreCase))
                {
                    return current;
                }
            }

            return null;
        }

        /// <summary>
        /// Only immediate children are checked, and the first case-insensitive match is returned.
        /// </summary>
        private static Transform FindDirectChildNamed(Transform parent, string expectedName)
        {
            if (parent == null)
            {
                return null;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child != null && string.Equals(child.name, expectedName, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a root-first, slash-separated path for log messages.
        /// </summary>
        private static string GetTransformPath(Transform target)
        {
            if (target == null)
            {
                return "<null>";
            }

            List<string> parts = new List<string>();
            for (Transform current = target; current != null; current = current.parent)
            {
                parts.Add(current.name);
            }

            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Clamps the count to 0–4 and swaps the texture on this monitor's own material. The
        /// renderer is enabled again in case an earlier update hid it.
        /// </summary>
        private void UpdateTerminalMonitorPhase(PadState pad, int litCount)
        {
            if (pad == null || pad.TerminalDisplayRoot == null || pad.TerminalDisplayRenderer == null || pad.TerminalDisplayMaterial == null)
            {
                return;
            }

            int clampedPhase = Mathf.Clamp(litCount, 0, CrystalMaxSegments);
            Texture2D texture = _terminalPhaseTextures[clampedPhase];
            if (texture == null)
            {
                return;
            }

            if (pad.TerminalDisplayMaterial.HasProperty("_MainTex")) { pad.TerminalDisplayMaterial.SetTexture("_MainTex", texture); }
            if (pad.TerminalDisplayMaterial.HasProperty("_BaseMap")) { pad.TerminalDisplayMaterial.SetTexture("_BaseMap", texture); }
            pad.TerminalDisplayRenderer.enabled = true;
            pad.LastTerminalPhase = clampedPhase;
            if (_debugLogging.Value) { Logger.LogInfo("[TerminalMonitor] Applied N" + clampedPhase.ToString(CultureInfo.InvariantCulture) + "; rendererEnabled=" + pad.TerminalDisplayRenderer.enabled.ToString() + "; shader=" + pad.TerminalDisplayMaterial.shader.name + "; texture=" + texture.width + "x" + texture.height + "."); }

        }

        /// <summary>
        /// −1 is the hidden marker used by the log deduplication.
        /// </summary>
        private void HideTerminalMonitorImage(PadState pad)
        {
            if (pad == null)
            {
                return;
            }

            if (pad.TerminalDisplayRenderer != null)
            {
                pad.TerminalDisplayRenderer.enabled = false;
            }
            pad.LastTerminalPhase = -1;
        }

        /// <summary>
        /// Overpayment is the largest of haulSurplus, current − goal, and platform valuables −
        /// goal; below $7,000 the image is hidden. Example: goal 20,000 and platform valuables
        /// 37,000 give 17,000, two cells, N2. A value of 30,000 caps at N4.
        /// </summary>
        private void UpdateTerminalMonitorFromLiveSurplus(PadState pad)
        {
            if (pad == null || pad.TerminalDisplayRoot == null || pad.ExtractionPoint == null)
            {
                return;
            }

            int goal = Math.Max(0, ReadInt(_haulGoalField, pad.ExtractionPoint, 0));
            if (goal <= 0)
            {
                HideTerminalMonitorImage(pad);
                if (pad.LastLoggedTerminalPhase != -1)
                {
                    pad.LastLoggedTerminalPhase = -1;
                    Logger.LogInfo("[TerminalMonitor] No active quota; PNG hidden.");
                }
                return;
            }

            int haulCurrent = Math.Max(0, ReadInt(_haulCurrentField, pad.ExtractionPoint, 0));
            int originalSurplus = Math.Max(0, ReadInt(_haulSurplusField, pad.ExtractionPoint, 0));
            long platformValueTotal = SumValuablesOnWarehousePlatform(pad);
            // long arithmetic keeps the sums and differences from overflowing an int.
            long liveSurplus = Math.Max(originalSurplus, Math.Max(0, (long)haulCurrent - goal));
            long overpayment = Math.Max(liveSurplus, Math.Max(0, platformValueTotal - goal));
            if (overpayment < MoneyPerReward)
            {
                HideTerminalMonitorImage(pad);
                if (pad.LastLoggedTerminalPhase != -1)
                {
                    pad.LastLoggedTerminalPhase = -1;
                    Logger.LogInfo("[TerminalMonitor] Overpayment below first $" + MoneyPerReward.ToString(CultureInfo.InvariantCulture) +
                        " cell; PNG hidden. Quota=$" + goal.ToString(CultureInfo.InvariantCulture) +
                        "; platform valuables=$" + platformValueTotal.ToString(CultureInfo.InvariantCulture) +
                        "; detected overpayment=$" + overpayment.ToString(CultureInfo.InvariantCulture) + ".");
                }
                return;
            }

            int litCount = (int)Math.Min(CrystalMaxSegments, overpayment / MoneyPerReward);
            UpdateTerminalMonitorPhase(pad, litCount);
            // Logs only when the phase changes, not on every 0.35 s refresh.
            if (pad.LastLoggedTerminalPhase != litCount)
            {
                pad.LastLoggedTerminalPhase = litCount;
                Logger.LogInfo("[TerminalMonitor] Live quota overpayment=$" + overpayment.ToString(CultureInfo.InvariantCulture) +
                    "; quota=$" + goal.ToString(CultureInfo.InvariantCulture) +
                    "; platformValuables=$" + platformValueTotal.ToString(CultureInfo.InvariantCulture) +
                    "; haulCurrent=$" + haulCurrent.ToString(CultureInfo.InvariantCulture) +
                    "; haulSurplus=$" + originalSurplus.ToString(CultureInfo.InvariantCulture) +
                    "; PNG=N" + litCount.ToString(CultureInfo.InvariantCulture) + ".");
            }
        }

        /// <summary>
        /// The deck is found again on each call, so it follows changes to the platform. Only active
        /// valuables in the pad's scene that lie within the deck's box are counted, each instance
        /// once.
        /// </summary>
        private long SumValuablesOnWarehousePlatform(PadState pad)
        {
            if (pad == null || pad.Platform == null || _valuableObjectType == null)
            {
                return 0L;
            }

            Renderer deckRenderer;
            Collider deckCollider;
            Bounds deckBoundsInPlatformSpace;
            string deckSource;
            Transform surfaceTransform;
            if (!TryGetPlatformDeck(pad.Platform, out deckRenderer, out deckCollider, out deckBoundsInPlatformSpace, out deckSource, out surfaceTransform))
            {
                return 0L;
            }

            UnityEngine.Object[] found;
            try
            {
                found = Resources.FindObjectsOfTypeAll(_valuableObjectType);
            }
            catch
            {
                return 0L;
            }

            if (found == null || found.Length == 0)
            {
                return 0L;
            }

            long total = 0L;
            HashSet<int> countedInstances = new HashSet<int>();
            for (int i = 0; i < found.Length; i++)
            {
                Component valuable = found[i] as Component;
                if (valuable == null || valuable.gameObject == null || !valuable.gameObject.activeInHierarchy || valuable.gameObject.scene != pad.Scene)
                {
                    continue;
                }
                if (!valuable.gameObject.scene.IsValid()) { continue; }

                int instanceId = valuable.GetInstanceID();
                if (!countedInstances.Add(instanceId)) { continue; }
                if (!IsValuableWithinWarehousePlatform(valuable, pad.Platform, deckBoundsInPlatformSpace))
                {
                    continue;
                }

                // The value is read from dollarValueCurrent, then dollarValueOriginal, then the
                // override; only a positive result is added.
                int value = ReadInt(_dollarValueCurrentField, valuable, 0);
                if (value <= 0)
                {
                    value = ReadInt(_dollarValueOriginalField, valuable, 0);
                }
                if (value <= 0)
                {
                    value = ReadInt(_dollarValueOverrideField, valuable, 0);
                }
                if (value > 0) { total += value; }
            }

            return total;
        }

        /// <summary>
        /// Compares in platform space: 0.1 m horizontal margin, and vertically from 0.45 m below
        /// the deck top to 2.25 m above it. Example: deck top at 1.0 counts a valuable spanning
        /// 3.0–3.4 but rejects one spanning 3.3–3.6.
        /// </summary>
        private static bool IsValuableWithinWarehousePlatform(Component valuable, Transform platform, Bounds deckBounds)
        {
            if (valuable == null || platform == null)
            {
                return false;
            }

            Bounds valuableWorld;
            if (!TryGetValuableWorldBounds(valuable, out valuableWorld))
            {
                return false;
            }

            Bounds valuableOnPlatform = TransformWorldBoundsToPlatformLocal(valuableWorld, platform);

            bool xOverlaps = valuableOnPlatform.max.x >= deckBounds.min.x - 0.1f && valuableOnPlatform.min.x <= deckBounds.max.x + 0.1f;
            bool zOverlaps = valuableOnPlatform.max.z >= deckBounds.min.z - 0.1f && valuableOnPlatform.min.z <= deckBounds.max.z + 0.1f;
            // Allow a bounded upward envelope above the deck for valuables that
            // are still falling or resting, while rejecting unrelated valuables
            // below the deck or far above it.
            float deckTop = deckBounds.max.y;
            bool yWithinSpawnEnvelope = valuableOnPlatform.max.y >= deckTop - 0.45f && valuableOnPlatform.min.y <= deckTop + 2.25f;

            return xOverlaps && zOverlaps && yWithinSpawnEnvelope;
        }

        /// <summary>
        /// Uses the union of enabled renderer bounds, else enabled collider bounds, else a 0.25 m
        /// cube at the object's position. It therefore succeeds for any non-null valuable.
        /// </summary>
        private static bool TryGetValuableWorldBounds(Component valuable, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (valuable == null) { return false; }

            bool hasBounds = false;
            Renderer[] renderers = valuable.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; renderers != null && i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) { continue; }
                if (!hasBounds)
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            if (!hasBounds)
            {
                Collider[] colliders = valuable.GetComponentsInChildren<Collider>(true);
                for (int i = 0; colliders != null && i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) { continue; }
                    if (!hasBounds)
                    {
                        bounds = collider.bounds;
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(collider.bounds);
                    }
                }
            }

            if (!hasBounds)
            {
                bounds = new Bounds(valuable.transform.position, Vector3.one * 0.25f);
                hasBounds = true;
            }

            return hasBounds;
        }

        /// <summary>
        /// Logs the anchor and up to six parents (depths 0–6), with each level's renderer,
        /// collider, scales and child count.
        /// </summary>
        private void LogTerminalAnchorHierarchy(Component screenText)
        {
            if (screenText == null || screenText.transform == null)
            {
                return;
            }

            Transform current = screenText.transform;
            Logger.LogInfo("Terminal monitor anchor hierarchy dump begins. Anchor component=" + screenText.GetType().FullName + ", object='" + screenText.name + "'.");
            for (int depth = 0; current != null && depth < 7; depth++, current = current.parent)
            {
                Renderer renderer = current.GetComponent<Renderer>();
                Collider collider = current.GetComponent<Collider>();
                string rendererSummary = renderer != null
                    ? renderer.GetType().Name + ":" + renderer.name + " worldBounds=" + renderer.bounds.size.ToString("F3")
                    : "none";
                string colliderSummary = collider != null
                    ? collider.GetType().Name + ":" + collider.name + " worldBounds=" + collider.bounds.size.ToString("F3")
                    : "none";

                Logger.LogInfo("[TerminalAnchor] depth=" + depth.ToString() +
                    " name='" + current.name + "'" +
                    " localPos=" + current.localPosition.ToString("F3") +
                    " localScale=" + current.localScale.ToString("F3") +
                    " lossyScale=" + current.lossyScale.ToString("F3") +
                    " renderer=" + rendererSummary +
                    " collider=" + colliderSummary +
                    " childCount=" + current.childCount.ToString() + ".");
            }
            Logger.LogInfo("Terminal monitor anchor hierarchy dump complete.");
        }

        /// <summary>
        /// Returns bounds in the label's local space: from its rect, else from its renderer. An
        /// enclosing panel from up to six parent levels can replace them, and the original bounds
        /// are returned when no candidate qualifies.
        /// </summary>
        private static bool TryGetTerminalScreenBounds(Component screenText, out Bounds bounds, out string source)
        {
            bounds = default(Bounds);
            source = "";

            if (screenText == null || screenText.transform == null)
            {
                return false;
            }

            Transform textTransform = screenText.transform;
            bool found = false;

            // Preserve the original behaviour for genuine RectTransform labels.
            RectTransform rectTransform = textTransform as RectTransform;
            if (rectTransform != null &&
                rectTransform.rect.width > 0.01f &&
                rectTransform.rect.height > 0.01f)
            {
                Rect rect = rectTransform.rect;
                // A rect has no depth, so a 2 mm thickness is given to keep the depth checks
                // meaningful.
                bounds = new Bounds(
                    new Vector3(rect.center.x, rect.center.y, 0.0f),
                    new Vector3(rect.width, rect.height, 0.002f));
                source = "emojiScreen RectTransform";
                found = true;
            }

            // In the game, ExtractionPoint.emojiScreen commonly points at the
            // TextMeshPro label itself. Without a RectTransform, start from the
            // label's own renderer bounds; a larger screen/housing renderer or
            // collider in the parent hierarchy is searched for below.
            if (!found)
            {
                Renderer textRenderer = screenText.GetComponent<Renderer>();
                if (textRenderer == null)
                {
                    textRenderer = screenText.GetComponentInChildren<Renderer>(true);
                }
                if (textRenderer != null && TryGetRendererBoundsInSpace(textRenderer, textTransform, out bounds))
                {
                    source = "emojiScreen TextMeshPro Renderer bounds (fallback)";
                    found = true;
                }
            }

            if (!found)
            {
                return false;
            }

            Bounds bestBounds = bounds;
            float bestScore = float.PositiveInfinity;
            string bestSource = source;

            // Search up to six parent levels. A suitable replacement must contain
            // the text bounds, must not be just the text itself, and should be
            // within a sensible distance. It is chosen by a combination of size
            // ratio and closeness, not by blindly taking the outermost/largest
            // renderer in the whole warehouse platform/hierarchy.
            Transform candidateParent = textTransform.parent;
            for (int depth = 1; candidateParent != null && depth <= 6; depth++, candidateParent = candidateParent.parent)
            {
                Renderer[] renderers = candidateParent.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; renderers != null && i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || renderer.transform == textTransform || renderer.transform.IsChildOf(textTransform))
                    {
                        continue;
                    }

                    Bounds candidateBounds;
                    if (!TryGetRendererBoundsInSpace(renderer, textTransform, out candidateBounds))
                    {
                        continue;
                    }

                    // A candidate must be 1.08–5 times the label's size on both axes. Example: a
                    // 0.4 × 0.2 label and a 0.6 × 0.3 panel give ratios of 1.5 and 1.5.
                    float widthRatio = candidateBounds.size.x / Mathf.Max(0.001f, bounds.size.x);
                    float heightRatio = candidateBounds.size.y / Mathf.Max(0.001f, bounds.size.y);
                    bool meaningfullyLarger =
                        widthRatio >= 1.08f && heightRatio >= 1.08f &&
                        widthRatio <= 5.00f && heightRatio <= 5.00f;

                    bool centeredEnough =
                        Mathf.Abs(candidateBounds.center.x - bounds.center.x) <= candidateBounds.size.x * 0.22f &&
                        Mathf.Abs(candidateBounds.center.y - bounds.center.y) <= candidateBounds.size.y * 0.22f;

                    // The candidate must lie within max(0.12, 20% of label height) in depth and be
                    // no thicker than max(0.35, 65% of its height).
                    float allowedDepth = Mathf.Max(0.12f, bounds.size.y * 0.20f);
                    bool suitableDepth =
                        Mathf.Abs(candidateBounds.center.z - bounds.center.z) <= allowedDepth &&
                        candidateBounds.size.z <= Mathf.Max(0.35f, candidateBounds.size.y * 0.65f);

                    if (meaningfullyLarger && centeredEnough && suitableDepth)
                    {
                        // Lower is better. Prefer modest enlargement over a huge
                        // outer platform/room and prefer a closely centred panel.
                        float score = widthRatio * heightRatio + depth * 0.001f;
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestBounds = candidateBounds;
                            bestSource = "ancestor screen-housing Renderer '" + renderer.name + "' at hierarchy depth " + depth;
                        }
                    }
                }

                // Collider is a fallback when a monitor glass/frame object lacks a
                // renderer but still defines the screen volume.
                Collider[] colliders = candidateParent.GetComponentsInChildren<Collider>(true);
                for (int i = 0; colliders != null && i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || collider.transform == textTransform || collider.transform.IsChildOf(textTransform))
                    {
                        continue;
                    }

                    // A collider's world box is projected corner by corner into the label's space,
                    // like the renderer path.
                    Bounds worldBounds = collider.bounds;
                    Bounds candidateBounds = default(Bounds);
                    bool first = true;
                    Vector3 min = worldBounds.min;
                    Vector3 max = worldBounds.max;
                    for (int xi = 0; xi <= 1; xi++)
                    {
                        for (int yi = 0; yi <= 1; yi++)
                        {
                            for (int zi = 0; zi <= 1; zi++)
                            {
                                Vector3 localPoint = new Vector3(
                                    xi == 0 ? min.x : max.x,
                                    yi == 0 ? min.y : max.y,
                                    zi == 0 ? min.z : max.z);

                                Vector3 textPoint = textTransform.InverseTransformPoint(localPoint);
                                if (first)
                                {
                                    candidateBounds = new Bounds(textPoint, Vector3.zero);
                                    first = false;
                                }
                                else
                                {
                                    candidateBounds.Encapsulate(textPoint);
                                }
                            }
                        }
                    }

                    float widthRatio = candidateBounds.size.x / Mathf.Max(0.001f, bounds.size.x);
                    float heightRatio = candidateBounds.size.y / Mathf.Max(0.001f, bounds.size.y);
                    bool meaningfullyLarger =
                        widthRatio >= 1.08f && heightRatio >= 1.08f &&
                        widthRatio <= 5.00f && heightRatio <= 5.00f;

                    bool centeredEnough =
                        Mathf.Abs(candidateBounds.center.x - bounds.center.x) <= candidateBounds.size.x * 0.22f &&
                        Mathf.Abs(candidateBounds.center.y - bounds.center.y) <= candidateBounds.size.y * 0.22f;

                    float allowedDepth = Mathf.Max(0.12f, bounds.size.y * 0.20f);
                    bool suitableDepth = Mathf.Abs(candidateBounds.center.z - bounds.center.z) <= allowedDepth;

                    if (meaningfullyLarger && centeredEnough && suitableDepth)
                    {
                        // Colliders score 0.10 worse than a renderer of the same size, so a
                        // renderer wins when both fit. Example: ratios 1.5 and 1.5 at depth 2 give
                        // 2.25 + 0.002 + 0.10 = 2.352.
                        float score = widthRatio * heightRatio + depth * 0.001f + 0.10f;
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestBounds = candidateBounds;
                            bestSource = "ancestor screen-housing Collider '" + collider.name + "' at hierarchy depth " + depth;
                        }
                    }
                }
            }

            bounds = bestBounds;
            source = bestSource;
            return bounds.size.x > 0.01f && bounds.size.y > 0.01f;
        }

        /// <summary>
        /// Produces the renderer's box in the given Transform's space. Exact local bounds are used
        /// when available; otherwise its world box corners are projected. Success needs more than 1
        /// mm on X and Y.
        /// </summary>
        private static bool TryGetRendererBoundsInSpace(Renderer renderer, Transform space, out Bounds bounds)
        {
            bounds = default(Bounds);

            if (renderer == null || space == null)
            {
                return false;
            }

            Bounds localRendererBounds = default(Bounds);
            bool haveLocalBounds = false;

            // UnityEngine.Renderer.localBounds is not available in every Unity 2021
            // API surface, so query it reflectively. For MeshRenderers, use the
            // mesh-local bounds directly; otherwise use the renderer's world
            // bounds and project its eight world corners into the screen space.
            try
            {
                PropertyInfo localBoundsProperty = typeof(Renderer).GetProperty(
                    "localBounds",
                    BindingFlags.Instance | BindingFlags.Public);

                // When the property exists, its value is used and the MeshFilter branch is
                // skipped; mesh bounds are read only when the property is missing.
                if (localBoundsProperty != null &&
                    localBoundsProperty.PropertyType == typeof(Bounds))
                {
                    object localBoundsObject = localBoundsProperty.GetValue(renderer, null);
                    if (localBoundsObject is Bounds)
                    {
                        localRendererBounds = (Bounds)localBoundsObject;
                        haveLocalBounds = true;
                    }
                }
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter != null && filter.sharedMesh != null)
                    {
                        localRendererBounds = filter.sharedMesh.bounds;
                        haveLocalBounds = true;
                    }
                }
            }
            catch
            {
                haveLocalBounds = false;
            }

            if (haveLocalBounds)
            {
                Bounds transformedBounds = default(Bounds);
                bool firstTransformedPoint = true;

                Vector3 min = localRendererBounds.min;
                Vector3 max = localRendererBounds.max;

                for (int xi = 0; xi <= 1; xi++)
                {
                    for (int yi = 0; yi <= 1; yi++)
                    {
                        for (int zi = 0; zi <= 1; zi++)
                        {
                            Vector3 localPoint = new Vector3(
                                xi == 0 ? min.x : max.x,
                                yi == 0 ? min.y : max.y,
                                zi == 0 ? min.z : max.z);

                            // Each local corner goes through the renderer's own transform into
                            // world space, then into the target space.
                            Vector3 worldPoint = renderer.transform.TransformPoint(localPoint);
                            Vector3 spacePoint = space.InverseTransformPoint(worldPoint);

                            if (firstTransformedPoint)
                            {
                                transformedBounds = new Bounds(spacePoint, Vector3.zero);
                                firstTransformedPoint = false;
                            }
                            else
                            {
                                transformedBounds.Encapsulate(spacePoint);
                            }
                        }
                    }
                }

                bounds = transformedBounds;
                return bounds.size.x > 0.001f && bounds.size.y > 0.001f;
            }

            // The world box is already axis-aligned in world space, so a rotated target space
            // makes this box looser than the local path.
            Bounds worldBounds = renderer.bounds;
            Vector3 wmin = worldBounds.min;
            Vector3 wmax = worldBounds.max;
            Bounds worldTransformedBounds = default(Bounds);
            bool firstWorldTransformedPoint = true;

            for (int wxi = 0; wxi <= 1; wxi++)
            {
                for (int wyi = 0; wyi <= 1; wyi++)
                {
                    for (int wzi = 0; wzi <= 1; wzi++)
                    {
                        Vector3 corner = new Vector3(
                            wxi == 0 ? wmin.x : wmax.x,
                            wyi == 0 ? wmin.y : wmax.y,
                            wzi == 0 ? wmin.z : wmax.z);

                        Vector3 spacePoint = space.InverseTransformPoint(corner);
                        if (firstWorldTransformedPoint)
                        {
                            worldTransformedBounds = new Bounds(spacePoint, Vector3.zero);
                            firstWorldTransformedPoint = false;
                        }
                        else
                        {
                            worldTransformedBounds.Encapsulate(spacePoint);
                        }
                    }
                }
            }

            bounds = worldTransformedBounds;
            return bounds.size.x > 0.001f && bounds.size.y > 0.001f;
        }

        /// <summary>
        /// Called every frame on the authority while the point is active. SurplusAmount only grows,
        /// because it keeps the largest value seen. Cells are granted once per extraction, after
        /// the amounts have stayed unchanged for 1.25 s.
        /// </summary>
        private void MonitorQuota(PadState pad)
        {
            int surplus = ReadInt(_haulSurplusField, pad.ExtractionPoint, 0);
            int goal = ReadInt(_haulGoalField, pad.ExtractionPoint, 0);
            int haulCurrent = ReadInt(_haulCurrentField, pad.ExtractionPoint, 0);

            pad.SurplusAmount = Math.Max(pad.SurplusAmount, Math.Max(surplus, Math.Max(0, haulCurrent - goal)));
            if (goal > 0 && haulCurrent >= goal)
            {
                pad.QuotaReached = true;
            }

            // The visible crystal and light are intentionally hidden until the
            // completed quota surplus exists and the collection point/platform has
            // been cleaned away. Ordinary live delivery can later feed nearby
            // batteries, but it must not create a second permanent appearance.
            if (surplus <= 0 || haulCurrent < goal)
            {
                // Without surplus or a met goal, every reward flag resets, so a later surplus can
                // be rewarded again.
                pad.HasRewardedThisExtraction = false;
                pad.PendingRewardSignature = string.Empty;
                pad.PendingRewardSince = -1f;
                return;
            }

            if (pad.HasRewardedThisExtraction)
            {
                return;
            }

            // Any change to goal, haul or surplus restarts the 1.25 s wait from the frame of the
            // change.
            string signature = goal.ToString() + ":" + haulCurrent.ToString() + ":" + surplus.ToString();
            if (signature != pad.PendingRewardSignature)
            {
                pad.PendingRewardSignature = signature;
                pad.PendingRewardSince = Time.unscaledTime;
                return;
            }

            if (pad.PendingRewardSince < 0f || Time.unscaledTime - pad.PendingRewardSince < RewardStabilityDelay)
            {
                return;
            }

            // Example: surplus 16,000 gives 2 cells, adding about 0.0467. Surplus 40,000 gives 5,
            // which caps at 4 and fills the crystal.
            int crystalFillCount = surplus / MoneyPerReward;
            int addedCrystalCount = Math.Min(CrystalMaxSegments, crystalFillCount);
            // Marked as rewarded even when no cell was earned, so a surplus below $7,000 is not
            // evaluated again until the reset above.
            pad.HasRewardedThisExtraction = true;
            pad.PendingRewardSignature = string.Empty;
            pad.PendingRewardSince = -1f;

            if (addedCrystalCount <= 0)
            {
                LogDebug("Surplus " + surplus + " did not reach the $7,000 reward threshold.");
                return;
            }

            double before = pad.EnergyFraction;
            // Energy that would exceed four cells is discarded at the cap.
            pad.EnergyFraction = Math.Min(
                MaxCrystalEnergyFraction,
                pad.EnergyFraction + addedCrystalCount * EnergyFractionPerCrystalCell);

            double appliedFraction = pad.EnergyFraction - before;
            // The log rounds to the nearest cell; RefreshCrystal's tick count rounds up.
            int filledSegments = Mathf.Clamp(
                Mathf.RoundToInt((float)(pad.EnergyFraction / EnergyFractionPerCrystalCell)),
                0,
                CrystalMaxSegments);
            // Percentages are of full capacity, so two cells from empty reports 50%.
            double appliedPercent = appliedFraction / MaxCrystalEnergyFraction * 100.0;
            double totalPercent = pad.EnergyFraction / MaxCrystalEnergyFraction * 100.0;

            Logger.LogInfo("Warehouse surplus reward: $" + surplus + " -> " + addedCrystalCount +
                " crystal cell(s), " + filledSegments + "/" + CrystalMaxSegments +
                " filled. Stored " + Math.Round(appliedPercent, 1) + "% of crystal capacity (" +
                Math.Round(totalPercent, 1) + "% total).");

            // Broadcasts only if the lit tick count changed; see RefreshCrystal.
            RefreshCrystal(pad, true);
        }

        /// <summary>
        /// Runs every frame on the authority while a crystal exists. It gives each battery in range
        /// up to 20 points per second, capped by what the crystal can still pay, and charges the
        /// crystal only for the change the game actually recorded.
        /// </summary>
        private void ChargeItems(PadState pad)
        {
            if (pad == null || pad.EnergyFraction <= CrystalEnergyEpsilon || _receiveChargeMethod == null)
            {
                return;
            }

            // The item list is rebuilt every 0.5 s; between scans, charging continues on the
            // cached list.
            if (Time.unscaledTime >= pad.NextItemScan)
            {
                pad.NextItemScan = Time.unscaledTime + ItemScanInterval;
                ScanItemsInRange(pad);
            }

            if (pad.ItemsCharging.Count == 0)
            {
                return;
            }

            // With no stock cost known, energy cannot be converted to battery points, so nothing
            // is charged and a warning appears at most every 10 s.
            if (_batteryChargeCost <= 0.000001d)
            {
                if (Time.unscaledTime >= _nextChargeCostWarning)
                {
                    _nextChargeCostWarning = Time.unscaledTime + 10f;
                    Logger.LogWarning("Charging is waiting for a live ChargingStation with a positive batteryChargeCost. The item scan found " + pad.ItemsCharging.Count + " battery item(s), but no valid stock energy cost is available yet.");
                }
                return;
            }

            double remainingFraction = pad.EnergyFraction;
            float deltaTime = Time.deltaTime;
            // A zero deltaTime, for example while paused, would request nothing, so the frame is
            // skipped.
            if (deltaTime <= 0f)
            {
                return;
            }

            bool changed = false;
            // Runs backwards so RemoveAt does not skip the next item.
            for (int i = pad.ItemsCharging.Count - 1; i >= 0; i--)
            {
                Component item = pad.ItemsCharging[i];
                if (item == null || !item.gameObject.activeInHierarchy)
                {
                    pad.ItemsCharging.RemoveAt(i);
                    continue;
                }

                try
                {
                    double before = Convert.ToDouble(_batteryLifeField.GetValue(item));
                    if (before >= 100.0)
                    {
                        pad.ItemsCharging.RemoveAt(i);
                        continue;
                    }

                    // Clamping the request to the stored crystal energy makes
                    // charging self-limiting.
                    double fullItemEnergyRequest = remainingFraction / _batteryChargeCost;
                    float allowedDischargeRequest = (float)Math.Min(
                        OriginalChargeRate * deltaTime,
                        fullItemEnergyRequest);

                    if (allowedDischargeRequest <= 0f)
                    {
                        break;
                    }

                    _receiveChargeMethod.Invoke(item, new object[] { allowedDischargeRequest });

                    double after = Convert.ToDouble(_batteryLifeField.GetValue(item));
                    // Only the batteryLife increase, clamped to between 0 and the request, counts
                    // as delivered.
                    double receivedByGame = Math.Max(0d, Math.Min(allowedDischargeRequest, after - before));

                    // If the battery is full after ReceiveCharge, stop charging it;
                    // otherwise keep the crystal energy and report the stall.
                    if (receivedByGame <= 0d)
                    {
                        // A battery at 99.999 or more is treated as full and dropped. A battery
                        // that is not full keeps its place, and the no-progress warning appears at
                        // most every 3 s.
                        if (after >= 99.999d)
                        {
                            pad.ItemsCharging.RemoveAt(i);
                        }
                        else if (Time.unscaledTime >= pad.NextChargeNoProgressLog)
                        {
                            pad.NextChargeNoProgressLog = Time.unscaledTime + 3f;
                            Logger.LogWarning("[CrystalCharge] ItemBattery '" + item.name +
                                "' accepted no measurable batteryLife change. Crystal energy was preserved; remaining=" +
                                remainingFraction.ToString("0.########", CultureInfo.InvariantCulture) +
                                ", request=" + allowedDischargeRequest.ToString("0.########", CultureInfo.InvariantCulture) + ".");
                        }
                        continue;
                    }

                    // Spent energy equals received points times the cost, and never more than what
                    // remains.
                    double consumedFraction = Math.Min(remainingFraction, receivedByGame * _batteryChargeCost);
                    remainingFraction = Math.Max(0d, remainingFraction - consumedFraction);
                    if (remainingFraction <= CrystalEnergyEpsilon)
                    {
                        remainingFraction = 0d;
                    }

                    changed = true;

                    // The beam points at the last item charged. The 0.24 s window lasts across
                    // frames while charging continues.
                    pad.ChargingBeamTarget = item.transform;
                    pad.ChargingBeamUntil = Time.unscaledTime + 0.24f;

                    if (PhotonNetwork.InRoom && pad.NetworkRelay != null)
                    {
                        PhotonView itemView = item.GetComponentInParent<PhotonView>();
                        if (itemView == null) { itemView = item.GetComponent<PhotonView>(); }
                        int itemViewId = itemView != null ? itemView.ViewID : 0;
                        // The target is sent when it changes, or again every 0.3 s for the same
                        // target. Items without a PhotonView are not sent.
                        if (itemViewId > 0 && (itemViewId != pad.LastBeamNetworkTargetId || Time.unscaledTime >= pad.NextBeamNetworkSync))
                        {
                            pad.NetworkRelay.BroadcastChargingTarget(itemViewId);
                            pad.LastBeamNetworkTargetId = itemViewId;
                            pad.NextBeamNetworkSync = Time.unscaledTime + 0.30f;
                        }
                    }

                    if (Time.unscaledTime >= pad.NextChargeLog)
                    {
                        pad.NextChargeLog = Time.unscaledTime + 1.5f;
                        Logger.LogInfo("[CrystalCharge] item='" + item.name +
                            "'; battery=" + before.ToString("0.######", CultureInfo.InvariantCulture) +
                            "->" + after.ToString("0.######", CultureInfo.InvariantCulture) +
                            "; received=" + receivedByGame.ToString("0.######", CultureInfo.InvariantCulture) +
                            "; energySpent=" + consumedFraction.ToString("0.########", CultureInfo.InvariantCulture) +
                            "; crystalRemaining=" + remainingFraction.ToString("0.########", CultureInfo.InvariantCulture) + ".");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Could not charge ItemBattery on '" + item.name + "': " + ex.GetBaseException().Message);
                    // A failing item is dropped until a later scan finds it again.
                    pad.ItemsCharging.RemoveAt(i);
                }

                // Once drained, no later item is processed this frame.
                if (remainingFraction <= CrystalEnergyEpsilon)
                {
                    break;
                }
            }

            // Energy is written back only when something was spent, which avoids needless
            // refreshes.
            if (changed)
            {
                pad.EnergyFraction = remainingFraction;
                RefreshCrystal(pad, true);
            }
        }

        /// <summary>
        /// Rebuilds the charge list from an OverlapSphere on the phys-grab layers. The centre is
        /// the prefab bounds centre plus the configured height along the crystal's up axis, and
        /// only batteries below 100 are kept.
        /// </summary>
        private void ScanItemsInRange(PadState pad)
        {
            pad.ItemsCharging.Clear();

            if (pad.CrystalRoot == null)
            {
                return;
            }

            // Radius is clamped to 0.35–4 m and centre height to 0–2.5 m. Example: defaults 1.35
            // and 0.55 with a bounds centre 0.3 m up place the sphere's centre 0.85 m above an
            // upright root.
            float range = Mathf.Clamp(_chargeRadius.Value, 0.35f, 4f);
            float centerHeight = Mathf.Clamp(_chargeCenterHeight.Value, 0f, 2.5f);
            Vector3 localChargeCenter = pad.PhysicalCrystalConfigured
                ? pad.PhysicalPrefabBounds.center
                : Vector3.zero;
            Vector3 center = pad.CrystalRoot.transform.TransformPoint(localChargeCenter) + pad.CrystalRoot.transform.up * centerHeight;
            Collider[] colliders = Physics.OverlapSphere(
                center,
                range,
                _stockItemLayerMask,
                QueryTriggerInteraction.UseGlobal);

            HashSet<int> itemIds = new HashSet<int>();
            for (int i = 0; colliders != null && i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null)
                {
                    continue;
                }

                // The battery is searched on the collider's parents first, then its children. The
                // set below keeps an item with several colliders from being added twice.
                Component item = collider.GetComponentInParent(_itemBatteryType);
                if (item == null)
                {
                    item = collider.GetComponentInChildren(_itemBatteryType, true);
                }

                if (item == null || !item.gameObject.activeInHierarchy)
                {
                    continue;
                }

                int id = item.GetInstanceID();
                if (!itemIds.Add(id))
                {
                    continue;
                }

                try
                {
                    double life = Convert.ToDouble(_batteryLifeField.GetValue(item));
                    if (life < 100.0d)
                    {
                        pad.ItemsCharging.Add(item);
                    }
                }
                catch
                {
                }
            }

            // Logs only when the count changes, and separately when the clamped radius changes.
            if (pad.LastScanBatteryCount != pad.ItemsCharging.Count)
            {
                Logger.LogInfo("Warehouse crystal scan: " + pad.ItemsCharging.Count + " undercharged ItemBattery object(s) within a " + range.ToString("0.00") + "m sphere (centre height " + centerHeight.ToString("0.00") + "m).");
                pad.LastScanBatteryCount = pad.ItemsCharging.Count;
            }

            if (Math.Abs(_lastLoggedChargeRadius - range) > 0.001f)
            {
                Logger.LogInfo("Warehouse crystal charging sphere: radius=" + range.ToString("0.00") + "m, centreHeight=" + centerHeight.ToString("0.00") + "m above crystal.");
                _lastLoggedChargeRadius = range;
            }
        }

        /// <summary>
        /// Clamps the energy and snaps dust to zero. It then sets each tick's width and material
        /// from its share of a cell, updates lighting, and broadcasts only when the lit tick count
        /// changed and broadcast was requested.
        /// </summary>
        private void RefreshCrystal(PadState pad, bool broadcast)
        {
            if (pad == null)
            {
                return;
            }

            double fraction = Math.Max(0.0, Math.Min(MaxCrystalEnergyFraction, pad.EnergyFraction));
            if (fraction <= CrystalEnergyEpsilon)
            {
                fraction = 0d;
            }
            pad.EnergyFraction = fraction;

            double cellValue = fraction / EnergyFractionPerCrystalCell;
            int segmentCount = pad.SegmentRenderers != null ? pad.SegmentRenderers.Length : CrystalMaxSegments;
            // Partial cells count as lit. Example: 0.035 is 1.5 cells, giving a lit count of 2:
            // tick 0 full, tick 1 half, ticks 2 and 3 hidden.
            int segments = Mathf.Clamp(Mathf.CeilToInt((float)cellValue), 0, segmentCount);

            if (pad.CrystalRoot != null && pad.SegmentRenderers != null)
            {
                for (int i = 0; i < pad.SegmentRenderers.Length; i++)
                {
                    Renderer segment = pad.SegmentRenderers[i];
                    if (segment == null)
                    {
                        continue;
                    }

                    float fill = Mathf.Clamp01((float)(cellValue - i));
                    segment.enabled = fill > 0.001f;

                    if (pad.SegmentBaseScales != null &&
                        i < pad.SegmentBaseScales.Length &&
                        pad.SegmentBasePositions != null &&
                        i < pad.SegmentBasePositions.Length)
                    {
                        Vector3 baseScale = pad.SegmentBaseScales[i];
                        Vector3 basePosition = pad.SegmentBasePositions[i];

                        Vector3 newScale = baseScale;
                        newScale.x = Mathf.Max(0.0001f, baseScale.x * fill);
                        segment.transform.localScale = newScale;

                        Vector3 newPosition = basePosition;
                        // Shrinking keeps the tick's left edge fixed: the centre moves left by
                        // half of the lost width.
                        newPosition.x = basePosition.x - (baseScale.x - newScale.x) * 0.5f;
                        segment.transform.localPosition = newPosition;
                    }

                    Material wanted = fill > 0.001f ? _segmentOnMaterial : _segmentOffMaterial;
                    if (wanted != null && segment.sharedMaterial != wanted)
                    {
                        segment.sharedMaterial = wanted;
                    }
                }
            }

            bool segmentChanged = segments != pad.LastVisualSegments;
            pad.LastVisualSegments = segments;
            UpdateCrystalLighting(pad);

            if (broadcast && segmentChanged && pad.NetworkRelay != null)
            {
                pad.NetworkRelay.BroadcastEnergy((float)fraction);
            }
        }

        /// <summary>
        /// Applies an energy value received from elsewhere. It clamps the value to capacity and
        /// refreshes without broadcasting, so the value is not sent out again from here.
        /// </summary>
        internal void ApplyReplicatedEnergy(PadState pad, float value)
        {
            if (pad == null) { return; }
            pad.EnergyFraction = Math.Max(0.0, Math.Min(MaxCrystalEnergyFraction, value));
            RefreshCrystal(pad, false);
        }

        /// <summary>
        /// A target of zero or less clears the beam at once. A found view holds the beam for 0.85
        /// s, longer than the host's 0.3 s resend, so it stays on between updates. An unknown view
        /// ID changes nothing.
        /// </summary>
        internal void ApplyReplicatedChargingTarget(PadState pad, int targetViewId)
        {
            if (pad == null) { return; }
            if (targetViewId <= 0)
            {
                pad.ChargingBeamTarget = null;
                pad.ChargingBeamUntil = Time.unscaledTime;
                return;
            }

            PhotonView targetView = PhotonView.Find(targetViewId);
            if (targetView != null && targetView.transform != null)
            {
                pad.ChargingBeamTarget = targetView.transform;
                pad.ChargingBeamUntil = Time.unscaledTime + 0.85f;
            }
        }

        /// <summary>
        /// Intensity rises with stored energy and is modulated by slow sine pulses. Example: half
        /// full gives a main intensity of (1.15 + 0.15) = 1.30, ±4.5%.
        /// </summary>
        private void UpdateCrystalLighting(PadState pad)
        {
            if (pad == null)
            {
                return;
            }

            // Brightness reflects saved surplus strength, but never changes the
            // crystal's model or authored texture.
            float filled = Mathf.Clamp01((float)(pad.EnergyFraction / MaxCrystalEnergyFraction));
            float primaryPulse = 1f + 0.045f * Mathf.Sin(Time.unscaledTime * 1.45f);
            float fillPulse = 1f + 0.025f * Mathf.Sin(Time.unscaledTime * 1.1f + 0.9f);

            if (pad.CrystalLight != null)
            {
                pad.CrystalLight.intensity = (1.15f + filled * 0.30f) * primaryPulse;
            }

            if (pad.CrystalFillLight != null)
            {
                pad.CrystalFillLight.intensity = (0.36f + filled * 0.12f) * fillPulse;
            }
        }

        /// <summary>
        /// Reads a photonView field on the point's runtime type first, then falls back to a
        /// PhotonView on the same GameObject.
        /// </summary>
        private PhotonView GetExtractionPointPhotonView(Component extractionPoint)
        {
            if (extractionPoint == null)
            {
                return null;
            }

            try
            {
                FieldInfo view = extractionPoint.GetType().GetField(
                    "photonView",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (view != null)
                {
                    PhotonView photonView = view.GetValue(extractionPoint) as PhotonView;
                    if (photonView != null) { return photonView; }
                }
            }
            catch (Exception ex)
            {
                LogDebug("Could not read ExtractionPoint.photonView: " + ex.GetBaseException().Message);
            }

            try
            {
                return extractionPoint.GetComponent<PhotonView>();
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// A linear search over every ExtractionPoint in a valid scene, inactive ones included,
        /// matching on the view ID.
        /// </summary>
        private Component FindExtractionPointByPhotonView(int targetViewId)
        {
            if (targetViewId <= 0 || _extractionPointType == null)
            {
                return null;
            }

            try
            {
                UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(_extractionPointType);
                if (found == null)
                {
                    return null;
                }

                for (int i = 0; i < found.Length; i++)
                {
                    Component candidate = found[i] as Component;
                    if (candidate == null || candidate.gameObject == null || !candidate.gameObject.scene.IsValid())
                    {
                        continue;
                    }

                    PhotonView candidateView = GetExtractionPointPhotonView(candidate);
                    if (candidateView != null && candidateView.ViewID == targetViewId)
                    {
                        return candidate;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("Could not resolve ExtractionPoint for PhotonView " + targetViewId + ": " + ex.GetBaseException().Message);
            }

            return null;
        }

        /// <summary>
        /// Puts a relay on the point's PhotonView object, or on the point itself when it has no
        /// view, and binds it to this pad. The source view ID is set only if the pad has none yet.
        /// </summary>
        private void BindNetworkRelay(PadState pad)
        {
            if (pad == null || pad.ExtractionPoint == null)
            {
                return;
            }

            PhotonView sourceView = GetExtractionPointPhotonView(pad.ExtractionPoint);
            pad.PhotonView = sourceView;
            if (sourceView != null && pad.SourcePhotonViewId == 0)
            {
                pad.SourcePhotonViewId = sourceView.ViewID;
            }

            // Keep actual crystal replication on the extraction point's native
            // PhotonView. That PhotonView belongs to a vanilla map object, so do
            // not create or instantiate any new networked asset here.
            GameObject relayObject = sourceView != null
                ? sourceView.gameObject
                : pad.ExtractionPoint.gameObject;

            // An existing relay is reused, so rebinding never adds duplicate components.
            WarehouseEnergyNetwork relay = relayObject.GetComponent<WarehouseEnergyNetwork>();
            if (relay == null)
            {
                relay = relayObject.AddComponent<WarehouseEnergyNetwork>();
            }

            relay.Bind(this, pad, sourceView);
            pad.NetworkRelay = relay;
        }


        /// <summary>
        /// The game's authority method is tried first. Then the pad's view ownership decides, then
        /// Photon's master flag, and offline play is always authority. It reflects on every call
        /// and runs several times per pad each frame.
        /// </summary>
        private bool IsAuthority(PadState pad)
        {
            if (_masterOrSingleplayerMethod != null)
            {
                try
                {
                    object result = _masterOrSingleplayerMethod.Invoke(null, null);
                    if (result is bool)
                    {
                        return (bool)result;
                    }
                }
                catch
                {
                }
            }

            if (pad.PhotonView != null)
            {
                return pad.PhotonView.IsMine;
            }

            if (PhotonNetwork.InRoom)
            {
                return PhotonNetwork.IsMasterClient;
            }

            return true;
        }

        /// <summary>
        /// Chooses a station: the live singleton if its cost is positive, else the first other live
        /// station with a positive cost, else the first live station found. A non-positive cost
        /// never overwrites a positive one already stored.
        /// </summary>
        private void RefreshStockChargingSettings(bool log)
        {
            if (_chargingStationType == null)
            {
                return;
            }

            try
            {
                FieldInfo costField = _chargingStationType.GetField(
                    "batteryChargeCost",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (costField == null)
                {
                    return;
                }

                Component station = null;
                Component fallbackStation = null;
                HashSet<int> seenStationIds = new HashSet<int>();

                // Prefer the game's own live singleton when it is available.
                FieldInfo instanceField = _chargingStationType.GetField(
                    "instance",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // A non-live singleton is ignored entirely, neither chosen nor used as fallback.
                if (instanceField != null)
                {
                    Component instanceStation = instanceField.GetValue(null) as Component;
                    if (IsLiveChargingStation(instanceStation))
                    {
                        fallbackStation = instanceStation;
                        seenStationIds.Add(instanceStation.GetInstanceID());

                        double instanceCost = 0d;
                        try { instanceCost = Convert.ToDouble(costField.GetValue(instanceStation)); }
                        catch { }

                        if (instanceCost > 0d)
                        {
                            station = instanceStation;
                        }
                    }
                }

                // Some switched or staging scenes can leave the static singleton
                // positioned on a non-live station. Preserve the original numeric
                // cost, but choose the real currently active station when possible.
                if (station == null)
                {
                    UnityEngine.Object[] stations = Resources.FindObjectsOfTypeAll(_chargingStationType);
                    for (int i = 0; stations != null && i < stations.Length; i++)
                    {
                        Component candidate = stations[i] as Component;
                        if (!IsLiveChargingStation(candidate)) { continue; }

                        int candidateId = candidate.GetInstanceID();
                        // The singleton's ID is already in the set, so it is not examined twice.
                        if (!seenStationIds.Add(candidateId)) { continue; }

                        if (fallbackStation == null) { fallbackStation = candidate; }

                        double candidateCost = 0d;
                        try { candidateCost = Convert.ToDouble(costField.GetValue(candidate)); }
                        catch { }

                        if (candidateCost > 0d)
                        {
                            station = candidate;
                            break;
                        }
                    }
                }

                if (station == null)
                {
                    station = fallbackStation;
                }

                if (station == null)
                {
                    if (log)
                    {
                        Logger.LogInfo("No active ChargingStation component is available yet; will retry during gameplay.");
                    }
                    return;
                }

                double cost = Convert.ToDouble(costField.GetValue(station));
                if (cost > 0.000001d)
                {
                    _batteryChargeCost = cost;
                    if (double.IsNaN(_lastLoggedChargeCost) || Math.Abs(_lastLoggedChargeCost - cost) > 0.000001d)
                    {
                        Logger.LogInfo("Stock ChargingStation ready: batteryChargeCost=" + cost.ToString("0.######") + ". Crystal capacity is fixed at 4 cells; warehouse charging uses its own bounded sphere.");
                        _lastLoggedChargeCost = cost;
                    }
                }
                else if (_batteryChargeCost <= 0d && Time.unscaledTime >= _nextChargeCostWarning)
                {
                    _nextChargeCostWarning = Time.unscaledTime + 10f;
                    Logger.LogWarning("Active ChargingStation '" + station.name + "' is present but batteryChargeCost is still " + cost.ToString("0.######") + ". Charging will stay disabled until the game's station has initialized this value.");
                }

                // The layer mask is refreshed only when a station was found, on the same 5 s
                // cycle.
                RefreshOriginalItemLayerMask();
            }
            catch (Exception ex)
            {
                LogDebug("Could not read original ChargingStation settings yet: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Live means it exists, is active in the hierarchy, is in a valid scene, and is enabled
        /// when it is a Behaviour.
        /// </summary>
        private static bool IsLiveChargingStation(Component candidate)
        {
            if (candidate == null || candidate.gameObject == null)
            {
                return false;
            }

            if (!candidate.gameObject.activeInHierarchy || !candidate.gameObject.scene.IsValid())
            {
                return false;
            }

            Behaviour behaviour = candidate as Behaviour;
            if (behaviour != null && !behaviour.enabled)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns the first type, in the assembly's type order, that declares a parameterless
        /// static method of that name with the required return type; a null return type accepts
        /// any. On a type-load failure, only the types that did load are searched.
        /// </summary>
        private static MethodInfo FindStaticMethod(Assembly assembly, string methodName, Type requiredReturnType)
        {
            try
            {
                foreach (Type candidateType in assembly.GetTypes())
                {
                    MethodInfo method = candidateType.GetMethod(
                        methodName,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    if (method == null || method.GetParameters().Length != 0)
                    {
                        continue;
                    }

                    if (requiredReturnType == null || method.ReturnType == requiredReturnType)
                    {
                        return method;
                    }
                }
            }
            catch (ReflectionTypeLoadException typeLoadException)
            {
                foreach (Type candidateType in typeLoadException.Types)
                {
                    if (candidateType == null)
                    {
                        continue;
                    }

                    MethodInfo method = candidateType.GetMethod(
                        methodName,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    if (method == null || method.GetParameters().Length != 0)
                    {
                        continue;
                    }

                    if (requiredReturnType == null || method.ReturnType == requiredReturnType)
                    {
                        return method;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the value property of whatever the game's method returns. A zero result is
        /// ignored, so the previous mask, or −1 for all layers, stays in use.
        /// </summary>
        private void RefreshOriginalItemLayerMask()
        {
            if (_layerMaskMethod == null)
            {
                return;
            }

            try
            {
                object layerMask = _layerMaskMethod.Invoke(null, null);
                if (layerMask == null)
                {
                    return;
                }

                PropertyInfo valueProperty = layerMask.GetType().GetProperty(
                    "value",
                    BindingFlags.Instance | BindingFlags.Public);
                if (valueProperty == null)
                {
                    return;
                }

                int value = Convert.ToInt32(valueProperty.GetValue(layerMask, null));
                if (value != 0)
                {
                    _stockItemLayerMask = value;
                }
            }
            catch (Exception ex)
            {
                LogDebug("Could not read original phys-grab layer mask: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Convert.ToInt32 accepts any numeric field type; a float is rounded to the nearest
        /// integer, with halves going to even (2.5 gives 2). Any failure returns the fallback.
        /// </summary>
        private static int ReadInt(FieldInfo field, object instance, int fallback)
        {
            if (field == null || instance == null)
            {
                return fallback;
            }

            try
            {
                return Convert.ToInt32(field.GetValue(instance));
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Active only while the DebugLogging setting is true; messages are prefixed with [Debug].
        /// </summary>
        private void LogDebug(string message)
        {
            if (_debugLogging != null && _debugLogging.Value)
            {
                Logger.LogInfo("[Debug] " + message);
            }
        }

        /// <summary>
        /// Lets other types in the assembly write warnings to this plugin's log.
        /// </summary>
        internal void LogNetworkWarning(string message)
        {
            Logger.LogWarning(message);
        }

        /// <summary>
        /// Destroys each pad's crystal root and monitor objects, then the shared materials, mesh
        /// and textures. Each phase texture is destroyed once, because fallback slots hold their
        /// own copies.
        /// </summary>
        private void OnDestroy()
        {
            foreach (PadState pad in _pads.Values)
            {
                if (pad != null)
                {
                    if (pad.CrystalRoot != null)
                    {
                        Destroy(pad.CrystalRoot);
                    }

                    if (pad.TerminalDisplayRoot != null)
                    {
                        Destroy(pad.TerminalDisplayRoot);
                    }

                    if (pad.TerminalDisplayMaterial != null)
                    {
                        Destroy(pad.TerminalDisplayMaterial);
                    }
                }
            }
            _pads.Clear();

            if (_crystalMaterial != null) { Destroy(_crystalMaterial); }
            if (_crystalTexture != null) { Destroy(_crystalTexture); }
            if (_crystalMesh != null) { Destroy(_crystalMesh); }
            if (_segmentOffMaterial != null) { Destroy(_segmentOffMaterial); }
            if (_segmentOnMaterial != null) { Destroy(_segmentOnMaterial); }
            if (_chargingBeamGlowMaterial != null) { Destroy(_chargingBeamGlowMaterial); }
            if (_chargingBeamCoreMaterial != null) { Destroy(_chargingBeamCoreMaterial); }
            for (int i = 0; i < _terminalPhaseMaterials.Length; i++)
            {
                if (_terminalPhaseMaterials[i] != null)
                {
                    Destroy(_terminalPhaseMaterials[i]);
                }
            }

            for (int i = 0; i < _terminalPhaseTextures.Length; i++)
            {
                if (_terminalPhaseTextures[i] != null)
                {
                    Destroy(_terminalPhaseTextures[i]);
                }
            }
        }

        /// <summary>
        /// State for one tracked extraction point and its crystal. CrystalRoot is the physical
        /// crystal's root once configured, and null before that. EnergyFraction stays within [0,
        /// 0.093333]. Timers hold Time.unscaledTime values. ClosureObservedAt and
        /// PendingRewardSince use -1 for "unset"; LastTerminalPhase and LastLoggedTerminalPhase use
        /// -1 for "hidden".
        /// </summary>
        internal sealed class PadState
        {
            /// <summary>
            /// Null for client pads whose point could not be found by view ID; code reading it
            /// checks for null first.
            /// </summary>
            internal Component ExtractionPoint;
            /// <summary>
            /// Anchor for the monitor clone, from emojiScreen or a child found by name.
            /// </summary>
            internal Component TerminalScreenText;
            internal GameObject TerminalDisplayRoot;
            internal Renderer TerminalDisplayRenderer;
            internal Material TerminalDisplayMaterial;
            internal float NextTerminalDisplayAttempt;
            internal float NextTerminalSurplusScan;
            internal int LastTerminalPhase = -1;
            internal bool TerminalDisplayWarningLogged;
            internal int LastLoggedTerminalPhase = -1;
            internal int LastScanBatteryCount = -1;
            internal Transform Platform;
            internal Transform SurplusSpawnTransform;
            internal Vector3 SurplusSpawnPosition;
            internal bool HasSurplusSpawnPosition;
            /// <summary>
            /// Raised by MonitorQuota and never lowered there; it selects the prefab tier.
            /// </summary>
            internal int SurplusAmount;
            /// <summary>
            /// Links a crystal's instantiation data back to its pad across peers.
            /// </summary>
            internal int SourcePhotonViewId;
            internal Bounds PhysicalPrefabBounds;
            internal float DisplayHeight;
            /// <summary>
            /// Guards ConfigurePhysicalCrystal so it runs once per pad.
            /// </summary>
            internal bool PhysicalCrystalConfigured;
            internal bool CrystalSpawnAttempted;
            /// <summary>
            /// Child of CrystalRoot holding the model, lights, beams and ticks; BuildCrystal
            /// replaces it whole.
            /// </summary>
            internal GameObject PresentationRoot;
            /// <summary>
            /// The deck pose in platform space, from CreatePad; Update turns it into the cached
            /// world pose.
            /// </summary>
            internal Vector3 PlatformLocalPosition;
            internal Quaternion PlatformLocalRotation;
            internal Vector3 CachedWorldPosition;
            internal Quaternion CachedWorldRotation;
            /// <summary>
            /// Only valuables in this scene count toward the monitor's platform total.
            /// </summary>
            internal Scene Scene;
            internal GameObject CrystalRoot;
            internal Renderer[] SegmentRenderers;
            internal Light CrystalLight;
            internal Light CrystalFillLight;
            internal Transform ChargingBeamOrigin;
            internal Transform ChargingBeamTarget;
            internal LineRenderer ChargingBeamGlow;
            internal LineRenderer ChargingBeamCore;
            /// <summary>
            /// Unscaled time until which the beam stays visible.
            /// </summary>
            internal float ChargingBeamUntil;
            internal float NextChargeLog;
            internal float NextChargeNoProgressLog;
            internal float NextBeamNetworkSync;
            /// <summary>
            /// Last view ID sent for the beam; 0 means none was sent, or the end was already sent.
            /// </summary>
            internal int LastBeamNetworkTargetId;
            internal Light TerminalMonitorLight;
            internal Vector3[] SegmentBaseScales;
            internal Vector3[] SegmentBasePositions;
            /// <summary>
            /// In batteryChargeCost units, 0.0233 per cell.
            /// </summary>
            internal double EnergyFraction;
            /// <summary>
            /// Last lit tick count; −1 forces the next refresh to count as a change.
            /// </summary>
            internal int LastVisualSegments;
            internal float NextItemScan;
            /// <summary>
            /// Blocks a second reward until the surplus or goal condition resets.
            /// </summary>
            internal bool HasRewardedThisExtraction;
            internal bool QuotaReached;
            internal bool CompletionStateSeen;
            internal float ClosureObservedAt;
            /// <summary>
            /// The "goal:current:surplus" text that must stay unchanged through the stability
            /// delay.
            /// </summary>
            internal string PendingRewardSignature;
            internal float PendingRewardSince;
            /// <summary>
            /// Rebuilt by ScanItemsInRange; ChargeItems also removes items that are full or
            /// failing.
            /// </summary>
            internal readonly List<Component> ItemsCharging = new List<Component>();
            /// <summary>
            /// The extraction point's view at first; ConfigurePhysicalCrystal replaces it with the
            /// crystal's view.
            /// </summary>
            internal PhotonView PhotonView;
            internal WarehouseEnergyNetwork NetworkRelay;
            /// <summary>
            /// Unscaled time of the next periodic energy broadcast from the authority.
            /// </summary>
            internal float NextNetworkEnergySync;
        }
    }
}
