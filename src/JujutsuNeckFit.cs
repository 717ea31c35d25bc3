/*
 * Keeps the top height of each extra outfit, as the skins report it once they are built on a
 * model, for the neck fit to read.
 */
namespace GojoSatoruMod
{
    internal static class JujutsuNeckFit
    {
        /// <summary>
        /// One height per extra outfit (0 for SECOND), in the model root's space before skinning;
        /// float.MinValue for an outfit with no counted part. Null until the first report.
        /// </summary>
        internal static float[] OutfitHeights { get; private set; }

        internal static void NoteOutfitHeights(float[] heights)
        {
            OutfitHeights = (float[])heights.Clone();
        }
    }
}
