// Stands in for Util's MathHelper: angle conversions.
using System;

namespace Util
{
    public static class MathHelper
    {
        public static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double RadiansToDegrees(double radians) => radians * 180.0 / Math.PI;
    }
}
