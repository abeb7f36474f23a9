// Stand-in for DetourCore's LessMath 2D pose helpers, written for this project from its callers
// (WorkspacePainter): poses are (x, y in mm, th in degrees).
namespace DetourCore
{
    public static partial class LessMath
    {
        /// <summary>Composes pose b, given in the frame of pose a, into a's parent frame.</summary>
        public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> a, Tuple<float, float, float> b)
        {
            double t = a.Item3 / 180.0 * Math.PI, c = Math.Cos(t), s = Math.Sin(t);
            double th = a.Item3 + b.Item3;
            th -= Math.Floor((th + 180) / 360) * 360;
            return Tuple.Create((float)(a.Item1 + c * b.Item1 - s * b.Item2), (float)(a.Item2 + s * b.Item1 + c * b.Item2), (float)th);
        }
    }
}
