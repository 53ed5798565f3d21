/*
 * Byte flags choosing what a reset clears: CacheOnly is zero and sets no bit, while All sets all
 * eight.
 */
using System.Diagnostics.CodeAnalysis;

namespace CYRETIX.Interop.Enums;

[SuppressMessage("Design", "CA1028:Enum Storage should be Int32")]
[Flags]
public enum CyretixResetOptions : byte
{
    CacheOnly = 0,
    Config = 0b_0000_0001,
    Products = 0b_0000_0010,
    Licenses = 0b_0000_0100,
    All = 0b_1111_1111
}
