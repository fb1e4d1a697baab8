/*
 * Holds teleport switches and decides, per category and actor, whether a teleport is refused and
 * with which code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wayfarer.Core
{
    public sealed class TeleportPolicy
    {
        public bool AllowTeleport{get;}
        public bool AllowBed{get;}
        public bool AllowStones{get;}
        public bool AllowMap{get;}
        public bool AllowBoat{get;}
        public bool AllowGrave{get;}
        public bool AllowPlayer{get;}
        public IReadOnlyCollection<Category> PlayerCategories{get;}
        /// <summary>
        /// By default only teleport and Bed are enabled, and a null playerCategories means none.
        /// </summary>
        public TeleportPolicy(bool allowTeleport=true,bool allowBed=true,bool allowStones=false,bool allowMap=false,bool allowBoat=false,bool allowGrave=false,bool allowPlayer=false,IReadOnlyCollection<Category> playerCategories=null)
        {
            PlayerCategories=playerCategories??Array.Empty<Category>();
            AllowTeleport=allowTeleport;AllowBed=allowBed;AllowStones=allowStones;AllowMap=allowMap;AllowBoat=allowBoat;AllowGrave=allowGrave;AllowPlayer=allowPlayer;
        }
        /// <summary>
        /// Every category except Bed counts as a cheat.
        /// </summary>
        public static bool IsCheat(Category category)=>category!=Category.Bed;
        public bool Enables(Category category)=>AllowTeleport&&(category==Category.Bed?AllowBed:category==Category.Stones?AllowStones:category==Category.Map?AllowMap:category==Category.Boat?AllowBoat:category==Category.Grave?AllowGrave:category==Category.Player&&AllowPlayer);
        public bool AllowsCategory(Category category,bool travelCheats)=>Refusal(category,travelCheats)==null;
        public string Refusal(Category category,bool travelCheats)
        {
            if(!AllowTeleport)return TeleportRefusals.TeleportDisabled;
            if(!Enables(category))return TeleportRefusals.DestinationDisabled;
            // The order decides the code: the master switch first, then the category switch, then
            // the cheat rule. A cheat category passes when the actor has travel cheats or the
            // category is in PlayerCategories; for example, Map enabled but not listed, for an
            // actor without cheats, gives travelrestricted.
            return!IsCheat(category)||travelCheats||PlayerCategories.Contains(category)?null:TeleportRefusals.TravelRestricted;
        }
    }
}
