/*
 * Drives Protocol directly with datagrams from Scanner.BuildDatagrams, a Stat for the counters and
 * a list filled through OnMeasurementReceived, checking reassembly, the rejection of bad datagrams
 * and the turning of beams into points.
 */
using LidarDevice;
using System;
using System.Collections.Generic;
using Xunit;
using static sicknano.MainIOObject;

namespace sicknano.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// The start angle is 10 and the resolution 0.5, with three beams. The second beam has
        /// status 2 and is expected to read as distance 0, and the third has the largest rssi, 200.
        /// </summary>
        private const string Scan = "10 0.5 1000,100,0 2000,50,2 5,200,0";

        private static List<Protocol> Received(Protocol protocol)
        {
            var received = new List<Protocol>();
            protocol.OnMeasurementReceived = p => received.Add(p);
            return received;
        }

        [Fact]
        public void ReassemblesFragmentedScanWhenNextScanBegins()
        {
            var protocol = new Protocol();
            var received = Received(protocol);
            var stat = new Stat();
            // The output data is 100 bytes (84 plus 4 + 3 * 4), so 30-byte fragments give four
            // datagrams of 30, 30, 30 and 10 bytes.
            var fragments = Scanner.BuildDatagrams(7, Scan, 30);
            Assert.True(fragments.Count > 3);

            foreach (var fragment in fragments)
                protocol.HandleDatagram(fragment, stat);
            // Scan 7 is complete but not yet published, because publication waits for a datagram
            // of the next scan.
            Assert.Empty(received);

            protocol.HandleDatagram(Scanner.BuildDatagrams(8, Scan, 30)[0], stat);
            Assert.Single(received);
            Assert.Equal(7u, protocol.Header.ScanNumber);
            Assert.Equal(10.0, protocol.Configuration.ActualStartAngle);
            Assert.Equal(0.5, protocol.Configuration.ActualAngularResolution);
            Assert.Equal(new[] { 1000, 0, 5 }, Array.ConvertAll(protocol.MeasurementData.Measurements, m => m.Distance));
            Assert.Equal(200, protocol.MeasurementData.Measurements[2].Rssi);
            Assert.Equal((uint)fragments.Count + 1, stat.TotalDatagrams);
            Assert.Equal(1u, stat.TotalMeasurementData);
        }

        [Fact]
        public void RejectsMalformedDatagrams()
        {
            var protocol = new Protocol();
            var stat = new Stat();
            var wrongMarker = Scanner.BuildDatagrams(1, Scan)[0];
            wrongMarker[0] = 0;
            var wrongProtocol = Scanner.BuildDatagrams(1, Scan)[0];
            wrongProtocol[6] = 2;
            var pastBuffer = Scanner.BuildDatagrams(1, Scan)[0];
            // This offset is ten bytes short of 64 KiB, so the 100-byte fragment would run past
            // that mark.
            BitConverter.GetBytes(64 * 1024 - 10).CopyTo(pastBuffer, 16);

            // 23 bytes is one short of the 24-byte datagram header.
            Assert.Throws<ArgumentException>(() => protocol.HandleDatagram(new byte[23], stat));
            Assert.Throws<ArgumentException>(() => protocol.HandleDatagram(wrongMarker, stat));
            Assert.Throws<ArgumentException>(() => protocol.HandleDatagram(wrongProtocol, stat));
            Assert.Throws<ArgumentException>(() => protocol.HandleDatagram(pastBuffer, stat));
        }

        [Fact]
        public void PublishesNothingForZeroVersion()
        {
            var protocol = new Protocol();
            var received = Received(protocol);
            var stat = new Stat();
            var datagram = Scanner.BuildDatagrams(1, Scan)[0];
            // Byte 24 is the first byte of output data, which BuildDatagrams sets to 1. With 0
            // there, the scan must not be published even after scan 2 begins.
            datagram[24] = 0;

            protocol.HandleDatagram(datagram, stat);
            protocol.HandleDatagram(Scanner.BuildDatagrams(2, Scan)[0], stat);
            Assert.Empty(received);
            Assert.Equal(0u, stat.TotalMeasurementData);
        }

        /// <summary>
        /// Expected th is the scan angle minus 90, or 90 minus it when mirrored: 10 gives -80 or
        /// 80, and 10.5 gives -79.5 or 79.5.
        /// </summary>
        [Theory]
        [InlineData(false, -80f, -79.5f)]
        [InlineData(true, 80f, 79.5f)]
        public void TurnsBeamsIntoPoints(bool mirror, float firstAngle, float secondAngle)
        {
            var protocol = new Protocol();
            var stat = new Stat();
            protocol.HandleDatagram(Scanner.BuildDatagrams(1, Scan)[0], stat);
            // Scan 1 only completes when a datagram of scan 2 arrives, so both are needed before
            // points exist.
            protocol.HandleDatagram(Scanner.BuildDatagrams(2, Scan)[0], stat);

            protocol.UpdateLidarPoint2D(mirror, 200f);
            var points = protocol.LidarPoint2Ds;
            Assert.Equal(firstAngle, points[0].th);
            Assert.Equal(secondAngle, points[1].th);
            Assert.Equal(1000f, points[0].d);
            // Expected intensities are rssi divided by the 200 passed above: 100 gives 0.5 and 200
            // gives 1.
            Assert.Equal(0.5f, points[0].intensity);
            Assert.Equal(1f, points[2].intensity);
            Assert.Equal(0.1, protocol.MaxReflex, 6);
            Assert.Equal(200, protocol.MaxIntensity);
        }
    }
}
