/*
 * Holds a fixed version string as a constant for other code to read.
 */
namespace GojoSatoruMod.Yuji;

internal static class GeneratedVersion
{
    internal const string Value = "1.2.4";
}
