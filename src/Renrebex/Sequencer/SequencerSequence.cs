using Bradalia.Raven;

namespace Renrebex.Sequencer
{
    /// <summary>
    /// The game's name for a Raven sequence it references from its UI panels.
    /// </summary>
    public class SequencerSequence : RavenSequence
    {
    }
}
