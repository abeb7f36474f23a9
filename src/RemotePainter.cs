using DetourCore.Debug;

namespace DetourLite
{
    public class RemotePainter : MapPainter
    {
    }
}
