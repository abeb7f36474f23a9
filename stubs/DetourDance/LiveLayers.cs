// Stand-in for DetourDance's aggregate lidar and ceiling map, written for this project from their
// callers (WorkspacePainter). AggregateLidar names (comma-separated) the Lidar2D components it
// merges; no merging runs here. The ceiling map is the entry of the settings file's "positioning"
// list; no ceiling SLAM runs in DetourLite, so the map holds what is added to it.
using System.Collections.Concurrent;
using System.Numerics;
using DetourCore.CartDefinition.LayoutDefinition;
using DetourCore.LocatorTypes;
using DetourCore.Types;

namespace DetourDance
{
    public class AggregateLidar : Component
    {
        public string names = "";
    }
}

namespace DetourDance.CeilingSLAM
{
    public class CeilingMapSettings : Locator.PosSettings
    {
        protected override Locator CreateInstance() => new CeilingMap();
    }

    public class CeilingMap : Locator
    {
        public RegPairContainer validConnections = new RegPairContainer();
        public ConcurrentDictionary<int, CeilingKeyframe> frames = new ConcurrentDictionary<int, CeilingKeyframe>();
    }

    public class CeilingKeyframe : Keyframe
    {
        /// <summary>Ceiling points in the keyframe's frame (mm).</summary>
        public Vector2[] pc2d;
    }
}
