// Stand-in for DetourCore.Debug's painter base, written for this project from its callers (WorkspacePainter.DetourPainter, RemotePainter).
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
}
