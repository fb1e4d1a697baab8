/*
 * Caches a computed value per frame number: the first read in a frame runs compute, and later
 * reads in that frame return the stored result.
 */
using System;

namespace Wayfarer.Core
{
    public sealed class PerFrame<T>
    {
        readonly Func<int> frame;
        readonly Func<T> compute;
        int cachedFrame;
        bool cached;
        T value;
        public PerFrame(Func<int> frame,Func<T> compute){this.frame=frame??throw new ArgumentNullException(nameof(frame));this.compute=compute??throw new ArgumentNullException(nameof(compute));}
        public T Value{get{int current=frame();if(!cached||current!=cachedFrame){value=compute();cachedFrame=current;cached=true;}return value;}}
    }
}
