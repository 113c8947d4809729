using System;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Block.Controllers;
using Raven2dColorSwitch;

namespace Renrebex.ColorSwitch.Pool.PoolInfos
{
    /// <summary>
    /// The prefab that blocks of a type are made from.
    /// </summary>
    [Serializable]
    public class BlockPoolInfo
    {
        public BlockType BlockType;
        public AbstractBlockController Prefab;
    }

    /// <summary>
    /// The prefab that sequence holders of a type are made from.
    /// </summary>
    [Serializable]
    public class SequencePoolInfo
    {
        public SequenceType SequenceType;
        public RavenSequenceHolder Prefab;
    }
}
