// Stand-in for the game's own code (Assembly-CSharp): the types the plug-in finds by name, with the members it
// reflects on and the little behaviour its jobs rest on. The game itself (its levels, its extraction rules,
// its networking of items) is not rebuilt: the host program drives these objects as the game would.
using Photon.Pun;
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Extracting,
        Complete
    }

    public State currentState = State.Idle;
    public int haulGoal;
    public int haulCurrent;
    public int haulSurplus;
    public bool isShop;
    public Transform platform;
    public Transform ramp;
    public Transform surplusSpawnTransform;
    public Transform emojiScreen;
    public PhotonView photonView;
}

public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public float batteryChargeCost;

    private void Awake()
    {
        instance = this;
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife;

    /// <summary>Adds the charge to the battery's life, which stops at 100.</summary>
    public void ReceiveCharge(float amount)
    {
        batteryLife = Mathf.Min(100f, batteryLife + amount);
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject surplusValuableSmall;
    public GameObject surplusValuableMedium;
    public GameObject surplusValuableBig;

    private void Awake()
    {
        instance = this;
    }
}

public class PhysAttribute : Object
{
}

public class Durability : Object
{
}

public class AudioPreset : Object
{
}

public class ValuableObject : MonoBehaviour
{
    public int dollarValueOverride;
    public bool dollarValueSet;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public PhysAttribute physAttributePreset;
    public Durability durabilityPreset;
    public Color particleColors;
    public AudioPreset audioPreset;
    public float audioPresetPitch = 1f;

    /// <summary>A valuable whose value is not set yet takes its override as its value.</summary>
    private void Update()
    {
        if (!dollarValueSet)
        {
            dollarValueOriginal = dollarValueOverride;
            dollarValueCurrent = dollarValueOverride;
            dollarValueSet = true;
        }
    }
}

public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth = true;
    public PhysAttribute physAttributePreset;
    public Durability durabilityPreset;
    public Color particleColors;
    public AudioPreset audioPreset;
    public float audioPresetPitch = 1f;
}

public class SurplusValuable : MonoBehaviour
{
}

public class PhysGrabObject : MonoBehaviour
{
    public Vector3 spawnTorque;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float fragility = 50f;
    public bool isValuable = true;
    public ValuableObject valuableObject;
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer()
    {
        return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    }

    /// <summary>The mask of the layer that grabbable objects are on.</summary>
    public static LayerMask LayerMaskGetPhysGrabObject()
    {
        return LayerMask.GetMask("PhysGrabObject");
    }
}
