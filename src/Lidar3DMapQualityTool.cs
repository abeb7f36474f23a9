using System.Numerics;

namespace DetourLite;

internal static class Lidar3DMapQualityTool
{
    public static void Run(string[] args) => throw new NotImplementedException();

    public static (double LambdaMin, Vector3 Normal) SmallestEigen(double[] cov, out double lambdaMax, out double lambda2) => throw new NotImplementedException();
}
