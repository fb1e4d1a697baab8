// Stand-in for the game: things with a running timer the crosshair can point at; their state lives in their record, read against the network clock.
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class Growup : MonoBehaviour { public float m_growTime = 3000f; }

public class Plant : Hoverable
{
    public float m_growTime = 4000f, m_growTimeMax = 5000f;
    // Planting stamps the time and a seed that picks this plant's grow time between the two bounds.
    void Start()
    {
        var view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !ZNet.instance || view.GetZDO().GetLong(ZDOVars.s_plantTime) != 0L) return;
        view.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks); view.GetZDO().Set(ZDOVars.s_seed, Random.Range(1, int.MaxValue));
    }
    public override string GetHoverText() => GetHoverName() + "\nGrowing";
}

public class Fermenter : Hoverable { public float m_fermentationDuration = 2400f; }

public class CookingStation : Hoverable
{
    public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Beehive : Hoverable { public int m_maxHoney = 4; public float m_secPerUnit = 1200f; }

public class Pickable : Hoverable { public float m_respawnTimeMinutes; }

public class Tameable : Hoverable
{
    public float m_tamingTime = 1800f;
    public bool IsTamed() { var view = GetComponent<ZNetView>(); return view && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_tamed); }
}

public class EggGrow : Hoverable { public float m_growTime = 1800f; }

public class Switch : Hoverable { }

public class Smelter : MonoBehaviour { public int m_maxFuel = 20; public float m_secPerProduct = 30f; }

public class BaseAI : MonoBehaviour
{
    // Time since the creature's record first counted it as spawned.
    public TimeSpan GetTimeSinceSpawned()
    {
        var view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !ZNet.instance) return TimeSpan.Zero;
        long spawned = view.GetZDO().GetLong(ZDOVars.s_spawnTime);
        if (spawned == 0L) { spawned = ZNet.instance.GetTime().Ticks; view.GetZDO().Set(ZDOVars.s_spawnTime, spawned); }
        return ZNet.instance.GetTime() - new DateTime(spawned);
    }
}
