/*
 * What a state tells the model animator when it holds a named pose of its own while it runs.
 */
namespace GojoSatoruMod
{
    /// <summary>The named poses the animator knows.</summary>
    public enum GojoCpuPose
    {
        None,
        Domain,
        PiercingBlood,
        DivergentImpact
    }

    /// <summary>
    /// A running state that poses the body: while DrivesPose, the animator holds Pose at PosePhase
    /// (0..1), bobbing by PoseBob metres and pitched forward by PosePitch degrees; of several, the
    /// highest PosePriority wins.
    /// </summary>
    public interface IPosedState
    {
        bool DrivesPose { get; }
        GojoCpuPose Pose { get; }
        float PosePhase { get; }
        float PoseBob { get; }
        float PosePitch { get; }
        /// <summary>Keeps the right arm out to the side, as after a slash.</summary>
        bool HoldsSlashPose { get; }
        int PosePriority { get; }
    }
}
