/*
 * Finds the single saved death pin that the local player left on a given day near a given spot.
 * When the answer is in any doubt, such as bad input or two candidates, it gives -1, so a caller
 * acts on at most one pin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Wayfarer.Core
{
    public readonly struct DeathPinCandidate
    {
        public readonly float X, Z;
        public readonly string Name;
        public readonly bool Saved, Death, ForeignAuthor;
        public readonly long OwnerId;
        public DeathPinCandidate(float x,float z,string name,bool saved,bool death,long ownerId,bool foreignAuthor){X=x;Z=z;Name=name;Saved=saved;Death=death;OwnerId=ownerId;ForeignAuthor=foreignAuthor;}
    }
    public static class DeathPinCleanup
    {
        public const float MatchRadius=1f;
        static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
        /// <summary>
        /// Skips pins that are unsaved, not death pins, authored by someone else, owned by another
        /// player, named for another day, or at non-finite positions. A second survivor makes the
        /// whole search return -1, and so do a null list, a zero player id, a negative day or a
        /// non-finite origin.
        /// </summary>
        public static int FindUnique(IReadOnlyList<DeathPinCandidate> pins,float originalX,float originalZ,int nativeDay,long localPlayerId)
        {
            if(pins==null||localPlayerId==0||nativeDay<0||!Finite(originalX)||!Finite(originalZ))return -1;
            string name="$hud_mapday "+nativeDay.ToString(CultureInfo.InvariantCulture);
            int match=-1;
            for(int i=0;i<pins.Count;i++)
            {
                DeathPinCandidate pin=pins[i];
                if(!pin.Saved||!pin.Death||pin.ForeignAuthor)continue;
                if(pin.OwnerId!=0&&pin.OwnerId!=localPlayerId)continue;
                if(!string.Equals(pin.Name,name,StringComparison.Ordinal)||!Finite(pin.X)||!Finite(pin.Z))continue;
                double dx=(double)pin.X-originalX,dz=(double)pin.Z-originalZ;
                // This compares the squared distance with MatchRadius, so with a radius of 1 only
                // pins strictly closer than 1 unit match.
                if(dx*dx+dz*dz>=MatchRadius)continue;
                if(match>=0)return -1;
                match=i;
            }
            return match;
        }
    }
}
