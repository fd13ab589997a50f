// Stands in for Flex.Util's FlexVersion: a dotted version "a.b.c.d" packed into a ulong, 16 bits a part, so versions compare as numbers.
using System;

namespace Flex.Util
{
    public static class FlexVersion
    {
        public static ulong Parse(string version)
        {
            string[] parts = version.Trim().TrimStart('v', 'V').Split('.');
            if (parts.Length > 4) throw new FormatException("Bad version: " + version);
            ulong result = 0;
            for (int i = 0; i < 4; i++)
                result = (result << 16) | (i < parts.Length ? ushort.Parse(parts[i]) : 0u);
            return result;
        }

        public static string ToString(ulong version) =>
            $"{version >> 48}.{(version >> 32) & 0xFFFF}.{(version >> 16) & 0xFFFF}.{version & 0xFFFF}";
    }
}
