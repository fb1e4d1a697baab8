/*
 * Stores a death cause, killer and day, turning null text into empty strings and negative days
 * into 0.
 */
using System;

namespace Wayfarer.Core
{
    public sealed class TombstoneNote
    {
        public TombstoneNote(string cause,string killer,int day){Cause=cause??"";Killer=killer??"";Day=Math.Max(0,day);}
        public string Cause{get;}
        public string Killer{get;}
        public int Day{get;}
    }
}
