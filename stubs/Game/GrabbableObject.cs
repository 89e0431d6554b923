// Stands in for the game's GrabbableObject (an item a player can hold, pocket and use), its Item data and its Battery.
using GameNetcodeStuff;
using UnityEngine;

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public PlayerControllerB playerHeldBy;
    public bool isBeingUsed;

    public virtual void Start()
    {
        // A new battery-powered item comes with a charged battery.
        if (insertedBattery == null && itemProperties != null && itemProperties.requiresBattery)
        {
            insertedBattery = new Battery(false, 1f);
        }
    }

    public virtual void Update()
    {
        // A held item goes wherever its holder goes.
        if (playerHeldBy != null)
        {
            transform.position = playerHeldBy.transform.position;
        }

        // An item in use drains its battery and switches off once the battery is empty.
        if (isBeingUsed && itemProperties != null && itemProperties.requiresBattery && insertedBattery != null && !insertedBattery.empty)
        {
            insertedBattery.charge -= Time.deltaTime / itemProperties.batteryUsage;
            if (insertedBattery.charge <= 0f)
            {
                insertedBattery.charge = 0f;
                insertedBattery.empty = true;
                UseUpBatteries();
            }
        }
    }

    public virtual void UseUpBatteries()
    {
        isBeingUsed = false;
    }

    public virtual void ItemActivate(bool used)
    {
        isBeingUsed = used;
    }

    public virtual void DiscardItem()
    {
        playerHeldBy = null;
    }
}

public class Item : ScriptableObject
{
    public bool requiresBattery;
    // Seconds of use that one full battery lasts.
    public float batteryUsage = 600f;
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}
