// Stand-in for DetourCore.Debug's painter base and its hub D, written for this project from their
// callers (WorkspacePainter.DetourPainter, RemotePainter, DetourLiteMain). MapPainter's calls take
// world coordinates in mm; this base draws nothing, painters that record or show override them.
using System.Drawing;

namespace DetourCore.Debug
{
    public abstract class MapPainter
    {
        public virtual void drawLine(Color color, float width, float x1, float y1, float x2, float y2) { }
        public virtual void drawDotG(Color pen, float w, float x1, float y1) { }
        public virtual void drawText(string str, Color color, float x1, float y1) { }
        public virtual void drawEllipse(Color color, float x1, float y1, float w, float h) { }
        public virtual void clear() { }
    }

    public class D
    {
        public static readonly D inst = new D();

        /// <summary>Painters by name, as handed out by createPainter.</summary>
        public Dictionary<string, MapPainter> painters = new Dictionary<string, MapPainter>();

        /// <summary>
        /// Hands out a named painter. Until the host installs its own, the painter handed out
        /// registers under its name and forwards every call to whatever painter the host later
        /// puts under that name (calls made before then are dropped).
        /// </summary>
        public Func<string, MapPainter> createPainter;

        /// <summary>Renders a snapshot of the workspace (title, scale); installed by the host.</summary>
        public static Func<string, float, Bitmap> drawer;

        private D()
        {
            createPainter = name =>
            {
                var p = new NamedPainter(name);
                lock (painters) painters[name] = p;
                return p;
            };
        }

        private class NamedPainter : MapPainter
        {
            private readonly string name;
            public NamedPainter(string name) { this.name = name; }

            private MapPainter Target()
            {
                MapPainter p;
                lock (inst.painters) inst.painters.TryGetValue(name, out p);
                return p == this ? null : p;
            }

            public override void drawLine(Color color, float width, float x1, float y1, float x2, float y2) => Target()?.drawLine(color, width, x1, y1, x2, y2);
            public override void drawDotG(Color pen, float w, float x1, float y1) => Target()?.drawDotG(pen, w, x1, y1);
            public override void drawText(string str, Color color, float x1, float y1) => Target()?.drawText(str, color, x1, y1);
            public override void drawEllipse(Color color, float x1, float y1, float w, float h) => Target()?.drawEllipse(color, x1, y1, w, h);
            public override void clear() => Target()?.clear();
        }
    }
}
