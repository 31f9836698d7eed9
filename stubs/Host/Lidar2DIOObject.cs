// Stand-in for the host framework's LidarController: the base of a 2D lidar I/O object.
// output() prints the frame to the console where the host would publish it.
using Medulla;
using Medulla.Types;
using System;
using System.Linq;
using System.Reflection;

namespace LidarController
{
    public class Lidar2DIOObject
    {
        public bool mirror;
        public float ReflexRange;
        public float angleStart;
        public float angleEnd;
        public float minDist;
        public float maxDist;

        public LidarPoint2D[] cachedLidar;
        public double maxReflex;
        public int maxIntensity;
        public int frame;
        public int scanC;
        public long tick;

        public void output()
        {
            var points = string.Join(" ", cachedLidar.Select(p => $"({p.th},{p.d},{p.intensity})"));
            var monitored = GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => f.IsDefined(typeof(IOObjectMonitorAttribute)))
                .Select(f => $"{f.Name}={f.GetValue(this)}");
            Console.WriteLine($"frame={frame} scanC={scanC} maxReflex={maxReflex} maxIntensity={maxIntensity} " +
                $"points={cachedLidar.Length} {points} {string.Join(" ", monitored)}");
        }
    }
}
