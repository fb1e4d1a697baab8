/*
 * Keeps the latest destination per Id for one world: switching to a different world empties it,
 * and destinations from other worlds are dropped.
 */
using System.Collections.Generic;

namespace Wayfarer.Core
{
    public sealed class ObservedDestinations
    {
        readonly Dictionary<string,Destination> entries=new Dictionary<string,Destination>();
        long world;
        public IReadOnlyCollection<Destination> Items=>entries.Values;
        public void ChangeWorld(long id){if(world!=id){entries.Clear();world=id;}}
        public void Put(Destination d){if(d.WorldId==world)entries[d.Id]=d;}
    }
}
