// Stand-in for the host framework's Medulla.Types: one 2D lidar point.
namespace Medulla.Types
{
    public class LidarPoint2D
    {
        public float th;
        public float d;
        public float intensity;
    }
}
