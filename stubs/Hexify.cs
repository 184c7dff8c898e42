/*
 * Stand-in for the LowLevelDesign.Hexify package (not served by the registry here): only
 * Hex.FromHexString, which turns a string of hex digit pairs into bytes.
 */
using System;

namespace LowLevelDesign.Hexify
{
    public static class Hex
    {
        public static byte[] FromHexString(string hex) => Convert.FromHexString(hex);
    }
}
