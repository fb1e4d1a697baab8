/*
 * Checks landing spots: ground must be flat enough unless on water, the height sits 0.6 above the
 * higher of floor and water, and coordinates must be finite with X and Z under 12000.
 */
using System;

namespace Wayfarer.Core
{
    public static class LandingPolicy
    {
        public static bool Clear(bool areaReady,float normalY,bool clear,bool water)=>areaReady&&clear&&(water||normalY>=0.65f);
        public static float CorrectHeight(float supplied,float floor,float water)=>Math.Max(floor,water)+0.6f;
        public static bool IsValid(float x,float y,float z)=>!float.IsNaN(x)&&!float.IsNaN(y)&&!float.IsNaN(z)&&!float.IsInfinity(x)&&!float.IsInfinity(y)&&!float.IsInfinity(z)&&Math.Abs(x)<12000&&Math.Abs(z)<12000;
    }
}
