/*
 * Maps destination categories to cheat setting keys, and supplies navigation state as snapshots
 * drawn from a delegate the caller provides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wayfarer.Core
{
    public static class CheatKeys{public const string Section="Cheats",Stones="TeleportToStones",Map="TeleportAnywhere",Boat="TeleportToBoat",Grave="TeleportToGrave",Player="TeleportToPlayer";
        /// <summary>
        /// Bed has no cheat key, and unlisted categories also give null.
        /// </summary>
        public static string For(Category category)=>category==Category.Bed?null:category==Category.Stones?Stones:category==Category.Map?Map:category==Category.Boat?Boat:category==Category.Grave?Grave:category==Category.Player?Player:null;}
    public sealed class NavigationSnapshot
    {
        public bool WorldReady{get;}
        public bool Advanced{get;}
        public IReadOnlyList<Category> Categories{get;}
        /// <summary>
        /// Categories are copied into a read-only array, so later changes to the source are not
        /// seen; a null sequence throws.
        /// </summary>
        public NavigationSnapshot(bool worldReady,bool advanced,IEnumerable<Category> categories){WorldReady=worldReady;Advanced=advanced;Categories=Array.AsReadOnly(categories.ToArray());}
    }
    public sealed class NavigationProvider:IWayfarerNavigation
    {
        readonly Func<NavigationSnapshot> snapshot;
        public NavigationProvider(Func<NavigationSnapshot> snapshot)=>this.snapshot=snapshot??throw new ArgumentNullException(nameof(snapshot));
        /// <summary>
        /// Calls the delegate on every request, with no caching.
        /// </summary>
        public NavigationSnapshot Snapshot()=>snapshot();
    }
}
