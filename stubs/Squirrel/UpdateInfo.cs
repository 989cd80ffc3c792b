// Stand-in for Squirrel.Windows (no registry serves it here): only what src/ calls.
using System.Collections.Generic;

namespace Squirrel
{
    public class UpdateInfo
    {
        /// <summary>Releases on the feed newer than the newest installed one, oldest first.</summary>
        public List<ReleaseEntry> ReleasesToApply { get; internal set; }
        /// <summary>The feed's newest release.</summary>
        public ReleaseEntry FutureReleaseEntry { get; internal set; }
    }
}
