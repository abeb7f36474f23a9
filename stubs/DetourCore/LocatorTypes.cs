// Stand-in for DetourCore's positioning map types, written for this project from their callers
// (WorkspacePainter). The settings are the entries of the settings file's "positioning" list;
// GetInstance gives the map they describe. No positioning engine runs in DetourLite: a map holds
// what its settings and anything that adds to it put there. Regions are axis-aligned boxes
// {x1, y1, x2, y2} in mm.
using System.Collections.Concurrent;
using System.Numerics;
using DetourCore.Types;

namespace DetourCore.LocatorTypes
{
    public abstract class Locator
    {
        public abstract class PosSettings
        {
            public string name;
            public bool ui_show = true;
            private Locator instance;

            public Locator GetInstance()
            {
                lock (this) return instance ??= CreateInstance();
            }

            protected abstract Locator CreateInstance();
        }

        internal static bool InAny(List<float[]> boxes, float x, float y) =>
            boxes.Any(b => x >= Math.Min(b[0], b[2]) && x <= Math.Max(b[0], b[2]) && y >= Math.Min(b[1], b[3]) && y <= Math.Max(b[1], b[3]));
    }

    public class LidarMapSettings : Locator.PosSettings
    {
        public bool regReflexOnHardCase;
        public List<float[]> movingRegions = new List<float[]>();
        public List<float[]> hardRegions = new List<float[]>();
        public List<float[]> walkableRegions = new List<float[]>();
        protected override Locator CreateInstance() => new LidarMap { settings = this };
    }

    public class LidarMap : Locator
    {
        public LidarMapSettings settings;
        public ConcurrentDictionary<int, LidarKeyframe> frames = new ConcurrentDictionary<int, LidarKeyframe>();
        public Vector2[] Reflexes;

        public bool testMoving(float x, float y) => InAny(settings.movingRegions, x, y);
        public bool testHard(float x, float y) => InAny(settings.hardRegions, x, y);
        public bool testWalk(float x, float y) => InAny(settings.walkableRegions, x, y);
    }

    public class GroundTexMapSettings : Locator.PosSettings
    {
        /// <summary>Side of one texture tile on the ground (mm).</summary>
        public float viewField = 300;
        public List<float[]> noRegRegions = new List<float[]>();
        public List<float[]> noVORegions = new List<float[]>();
        protected override Locator CreateInstance() => new GroundTexMap { settings = this };
    }

    public class GroundTexMap : Locator
    {
        public GroundTexMapSettings settings;
        public readonly object sync = new object();
        public ConcurrentDictionary<int, GroundTexKeyframe> points = new ConcurrentDictionary<int, GroundTexKeyframe>();

        public bool testNoReg(float x, float y) => InAny(settings.noRegRegions, x, y);
        public bool testNoVO(float x, float y) => InAny(settings.noVORegions, x, y);
    }

    public class TagMapSettings : Locator.PosSettings
    {
        public List<TagSite> tags = new List<TagSite>();
        protected override Locator CreateInstance() => new TagMap { tags = tags };
    }

    public class TagMap : Locator
    {
        public List<TagSite> tags = new List<TagSite>();
    }

    public class TagSite
    {
        public float x, y, th;
        public int TagID;
        public string TagExt;
    }
}
