/*
 * Collects teleport destinations for the current world and turns a destination id back into a
 * checked destination. List gathers boats from ship instances in the scene, graves from the
 * profile death point and the local player's tombstones, and players from the network player list.
 * TryResolve handles the fixed ids "bed" and "stones" itself and looks every other id up again
 * through List, so such an id resolves only if it is listed at that moment. A world of 0 means no
 * world, and both methods then yield nothing.
 */
namespace Wayfarer;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

internal sealed class DestinationCatalog
{
    private readonly Plugin plugin;
    private readonly Wayfarer.Core.ObservedDestinations boats = new();
    private readonly Dictionary<string,Ship> liveBoats = new();
    internal DestinationCatalog(Plugin plugin) {this.plugin=plugin;}
    private static Vector3 Position(Wayfarer.Core.Destination d) => new(d.X,d.Y,d.Z);
    /// <summary>
    /// Every destination carries the current world id, which DestinationPolicy.CanSelect receives
    /// together with plugin.World in TryResolve.
    /// </summary>
    private Wayfarer.Core.Destination Make(string id, Wayfarer.Core.Category c, string key, Vector3 pos, string name="") => new(id,c,key,plugin.World){X=pos.x,Y=pos.y,Z=pos.z,Name=name};
    internal void Observe()
    {
        boats.ChangeWorld(plugin.World);
        liveBoats.Clear();
        if(plugin.World==0) return;
        // Every stored boat is flagged last known first; ships found below are then put again as
        // fresh destinations with their current position.
        foreach(var d in boats.Items) d.IsLastKnown=true;
        foreach(var item in Ship.Instances)
        {
            if(item is not Ship ship) continue;
            var view=ship.GetComponent<ZNetView>();
            // Ships without a valid network view have no ZDO uid to build an id from and are
            // skipped.
            if(!view||!view.IsValid()) continue;
            // The uid-based id is the same text TryResolve later matches; the display name drops
            // Unity's "(Clone)" suffix.
            string id="boat:"+view.GetZDO().m_uid.ToString();
            var d=Make(id,Wayfarer.Core.Category.Boat,"boat",ship.transform.position,ship.name.Replace("(Clone)",""));
            boats.Put(d);liveBoats[id]=ship;
        }
    }
    internal List<Wayfarer.Core.Destination> List(Wayfarer.Core.Category category)
    {
        // Refused categories and calls without a world give an empty list; Bed, Stones, Map and
        // other categories match no case below and also come back empty.
        if(!plugin.CanUse(category)||plugin.World==0) return new();
        // Boats are observed again on every call and ordered by id, not by name.
        if(category==Wayfarer.Core.Category.Boat){Observe();return boats.Items.OrderBy(d=>d.Id).ToList();}
        var result=new List<Wayfarer.Core.Destination>();
        var profile=Game.instance?.GetPlayerProfile();
        switch(category)
        {
            case Wayfarer.Core.Category.Grave:
                if(profile!=null&&profile.HaveDeathPoint())result.Add(Make("death",category,"death",profile.GetDeathPoint()));
                if(Player.m_localPlayer)
                    foreach(var grave in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                    {
                        var v=grave.GetComponent<ZNetView>();if(!v||!v.IsValid())continue;
                        // The owner comes from a method found by name through reflection; if it is
                        // missing, owner is null and the grave is skipped.
                        var owner=AccessTools.Method(typeof(TombStone),"GetOwner")?.Invoke(grave,null);
                        if(owner is long l&&l==Player.m_localPlayer.GetPlayerID())result.Add(Make("grave:"+v.GetZDO().m_uid,category,"grave",grave.transform.position));
                    }
                break;
            case Wayfarer.Core.Category.Player:
                if(ZNet.instance)
                {
                    var localZ=Player.m_localPlayer?Player.m_localPlayer.GetComponent<ZNetView>():null;
                    // With no valid local view the id is empty, so no listed player is treated as
                    // the local one.
                    string localId=localZ&&localZ.IsValid()?localZ.GetZDO().m_uid.ToString():"";
                    // SharedPlayer decides from the public-position flag and whether the entry is
                    // the local player; the landing check then filters by coordinates.
                    foreach(var player in ZNet.instance.GetPlayerList())
                        if(Wayfarer.Core.DestinationPolicy.SharedPlayer(true,player.m_publicPosition,player.m_characterID.ToString()==localId)
                            &&Wayfarer.Core.LandingPolicy.IsValid(player.m_position.x,player.m_position.y,player.m_position.z))
                        result.Add(Make("player:"+player.m_characterID,category,"player",player.m_position,player.m_name));
                }
                break;
        }
        return result.OrderBy(d=>d.Name).ThenBy(d=>d.Id).ToList();
    }
    internal bool TryResolve(string id,out Wayfarer.Core.Destination d,out string error)
    {
        // The error is narrowed per branch and keeps its last value even when the final landing or
        // selection check fails.
        d=null;error="unavailable";if(plugin.World==0)return false;
        var profile=Game.instance?.GetPlayerProfile();
        if(id=="bed")
        {
            error="nobed";if(profile==null||!profile.HaveCustomSpawnPoint())return false;
            d=Make(id,Wayfarer.Core.Category.Bed,"bed",profile.GetCustomSpawnPoint());
        }
        else if(id=="stones")
        {
            // The start location name is read from Game's m_StartLocation field by reflection,
            // falling back to "StartTemple" when the field or its value is missing.
            error="nostones";string start=(string)AccessTools.Field(typeof(Game),"m_StartLocation")?.GetValue(Game.instance)??"StartTemple";
            if(!ZoneSystem.instance||!ZoneSystem.instance.GetLocationIcon(start,out var pos))return false;
            d=Make(id,Wayfarer.Core.Category.Stones,"stones",pos);
        }
        else
        {
            if(!plugin.CanAdvanced)return false;
            // Ids are routed by prefix: "boat:" and "player:" as named, anything else, including
            // "death" and "grave:" ids, to Grave.
            var category=id.StartsWith("boat:")?Wayfarer.Core.Category.Boat:id.StartsWith("player:")?Wayfarer.Core.Category.Player:Wayfarer.Core.Category.Grave;
            d=List(category).FirstOrDefault(item=>item.Id==id);if(d==null)return false;
        }
        // A refused category replaces the error with the plugin's refusal text.
        if(!plugin.CanUse(d.Category)){error=plugin.Refusal(d.Category);return false;}
        return Wayfarer.Core.LandingPolicy.IsValid(d.X,d.Y,d.Z)&&Wayfarer.Core.DestinationPolicy.CanSelect(d,plugin.World,plugin.CanAdvanced);
    }
}
