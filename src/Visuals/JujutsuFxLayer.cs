/*
 * The three glow layers an effect is drawn in, from the bright inner core out to the dim haze.
 * The values are indices: callers cast 0, 1 and 2 to a layer.
 */
namespace GojoSatoruMod.Visuals
{
    internal enum JujutsuFxLayer
    {
        Core = 0,
        Edge = 1,
        Haze = 2
    }
}
