using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.State
{
    /// <summary>
    /// One engine update: the revision, the changed entities, and the light
    /// level changes kept separate.
    /// </summary>
    public sealed class HouseUpdateResult
    {
        public HouseUpdateResult(long revision, List<EntityChange> changes, List<LightLevelChange> lightLevelChanges)
        {
            Revision = revision;
            // Null lists become empty lists, so Changes and LightLevelChanges are never null after
            // construction.
            Changes = changes ?? new List<EntityChange>();
            LightLevelChanges = lightLevelChanges ?? new List<LightLevelChange>();
        }

        public long Revision { get; private set; }
        /// <summary>
        /// Only Changes is counted. A result holding light-level changes alone reports false.
        /// </summary>
        public bool Changed { get { return Changes.Count > 0; } }
        public List<EntityChange> Changes { get; private set; }
        public List<LightLevelChange> LightLevelChanges { get; private set; }
    }
}
