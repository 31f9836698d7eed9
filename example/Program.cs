// Does the host's part: creates the I/O object, sets its settings and starts it.
// Usage: example <port> [angleStart angleEnd minDist maxDist reflexRange mirror]
using sicknano;
using System;
using System.Globalization;

namespace example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var io = new MainIOObject();
            io.angleStart = Setting(args, 1, -180);
            io.angleEnd = Setting(args, 2, 180);
            io.minDist = Setting(args, 3, 0);
            io.maxDist = Setting(args, 4, 100000);
            io.ReflexRange = Setting(args, 5, 255);
            io.mirror = args.Length > 6 && bool.Parse(args[6]);
            io.Start(int.Parse(args[0]));
            Console.ReadLine();
        }

        private static float Setting(string[] args, int index, float defaultValue)
        {
            return args.Length > index ? float.Parse(args[index], CultureInfo.InvariantCulture) : defaultValue;
        }
    }
}
