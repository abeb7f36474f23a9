namespace DetourDance.Lidar3D
{
    public struct LidarPoint3D { }
    public class LidarOutput3D { }
    public class Lidar3DFrame { }
}
