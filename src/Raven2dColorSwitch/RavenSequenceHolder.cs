using Bradalia.Raven;
using UnityEngine;

namespace Raven2dColorSwitch
{
    /// <summary>
    /// A pooled sequence object: the sequence it carries and the kind of animation it plays.
    /// </summary>
    public class RavenSequenceHolder : MonoBehaviour
    {
        public RavenSequence Sequence;

        public SequenceType SequenceType;
    }

    public enum SequenceType
    {
        Pop,
        BoosterPop,
        Disappear,
        Burst,
        NormalCombo,
        ComboBurstMain,
        BigComboBurst,
        BombPowerUp,
        Hint,
        Shake,
        FlyIn,
        FlyInPowerbar,
        BucketFlyIn,
        BucketFlyInFast,
        FlyOut,
        ColorFlyOut,
        MorphInOut,
        MoveLanding,
        BlockDissolve,
        TrashDump,
        ColorRemoverFlyIn,
        InkSpread,
        RocketFlyOut
    }
}
