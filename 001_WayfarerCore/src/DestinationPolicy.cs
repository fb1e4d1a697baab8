/*
 * Describes a travel target bound to one world, and decides when a shared player counts and when a
 * destination may be chosen.
 */
namespace Wayfarer.Core
{
    public sealed class Destination
    {
        public string Id{get;}
        public Category Category{get;}
        public string LabelKey{get;}
        public long WorldId{get;}
        public string Name{get;set;}="";
        public bool IsLastKnown{get;set;}
        public float X{get;set;}
        public float Y{get;set;}
        public float Z{get;set;}
        public Destination(string id,Category category,string labelKey,long worldId){Id=id;Category=category;LabelKey=labelKey;WorldId=worldId;}
    }
    public static class DestinationPolicy
    {
        public static bool SharedPlayer(bool online,bool sharesPosition,bool isLocal)=>online&&sharesPosition&&!isLocal;
        /// <summary>
        /// Only destinations in the current world qualify, and without advanced mode only Bed,
        /// Stones and Map are offered.
        /// </summary>
        public static bool CanSelect(Destination d,long worldId,bool advancedEnabled)=> d.WorldId==worldId&&(advancedEnabled||d.Category==Category.Bed||d.Category==Category.Stones||d.Category==Category.Map);
    }
}
