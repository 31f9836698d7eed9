/*
 * Runs a MainIOObject end to end over loopback UDP: each test starts it on a free port, feeds it
 * one seven-beam scan again and again until a condition on its published state holds, then checks
 * the frame and counters it left behind.
 */
using LidarDevice;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace sicknano.Tests
{
    public class MainIOObjectTests
    {
        private const string Scan = "45 15 1000,50,0 1000,60,0 50,70,0 6000,80,0 2000,90,0 3000,95,0 1000,99,0";

        // the listener starts on its own thread: keep sending scans until the condition holds
        private static uint SendScansUntil(MainIOObject io, Func<bool> condition)
        {
            // Binding a probe to port 0 lets the OS pick a free loopback port, and the probe is
            // disposed before Start so the object under test can bind it.
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            io.Start(port);

            using var sender = new UdpClient();
            var watch = Stopwatch.StartNew();
            uint number = 0;
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                // Seven beams give 116 bytes of output data (84 of header and configuration plus 4
                // + 7 * 4), so 20-byte fragments split each scan into six datagrams.
                foreach (var datagram in Scanner.BuildDatagrams(++number, Scan, 20))
                    sender.Send(datagram, datagram.Length, "127.0.0.1", port);
                Thread.Sleep(50);
            }
            Thread.Sleep(200);
            return number;
        }

        [Fact]
        public void PublishesFilteredFramesOfScansReceivedOnItsPort()
        {
            var io = new MainIOObject { angleStart = -30, angleEnd = 30, minDist = 100, maxDist = 5000, ReflexRange = 100 };
            uint number = SendScansUntil(io, () => io.cachedLidar != null);

            Assert.True(number >= 3);
            // The distance limits drop the 50 and 6000 beams, and the -30 to 30 window keeps only
            // the beams expected at -30, 15 and 30, which carry 1000, 2000 and 3000.
            Assert.Equal(new[] { -30f, 15f, 30f }, Array.ConvertAll(io.cachedLidar, p => p.th));
            Assert.Equal(new[] { 1000f, 2000f, 3000f }, Array.ConvertAll(io.cachedLidar, p => p.d));
            Assert.True(io.frame >= 2);
            Assert.True(io.scanC >= 2);
            Assert.NotEqual(0, io.tick);
        }

        [Fact]
        public void PublishesEmptyFrameWhenNoPointPassesTheFilters()
        {
            // minDist 10000 is above every distance in Scan, so every published frame should be
            // empty.
            var io = new MainIOObject { angleStart = -180, angleEnd = 180, minDist = 10000, maxDist = 20000, ReflexRange = 100 };
            SendScansUntil(io, () => io.frame >= 3);

            Assert.Empty(io.cachedLidar);
            // taken from the published points just before output()
            Assert.Equal(0, io.maxReflex);
        }
    }
}
