// Stand-in for the scanner device: sends each scan of a scans file to 127.0.0.1 as fragmented UDP datagrams.
// Usage: LidarDevice <port> <scans file> [fragment bytes]
// A scan line: <start angle deg> <angular resolution deg> <d>,<rssi>,<status> ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LidarDevice
{
    public static class Scanner
    {
        public const int ScanCycleTime = 40;
        private const int HeaderSize = 64;
        private const int ConfigurationSize = 20;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            int fragmentBytes = args.Length > 2 ? int.Parse(args[2]) : 1400;
            uint number = 0;
            using (var udp = new UdpClient())
            {
                foreach (var line in File.ReadLines(args[1]).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                {
                    number++;
                    var datagrams = BuildDatagrams(number, line, fragmentBytes);
                    foreach (var datagram in datagrams)
                        udp.Send(datagram, datagram.Length, "127.0.0.1", port);
                    Console.WriteLine($"scan {number} sent in {datagrams.Count} datagrams: {line}");
                    Thread.Sleep(ScanCycleTime);
                }
            }
        }

        /// <summary>
        /// Builds the datagrams of one scan: its output data (header, configuration, measurement data)
        /// split into fragments of at most fragmentBytes, each behind a 24-byte datagram header.
        /// number is the sequence number, scan number and datagram identification.
        /// </summary>
        public static List<byte[]> BuildDatagrams(uint number, string scan, int fragmentBytes = 1400)
        {
            var fields = scan.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var beams = fields.Skip(2).Select(b => b.Split(',')).ToArray();
            int measurementOffset = HeaderSize + ConfigurationSize;
            int measurementSize = 4 + 4 * beams.Length;
            var data = new byte[measurementOffset + measurementSize];

            data[0] = 1;
            Put(data, 16, number);
            Put(data, 20, number);
            Put(data, 36, (ushort)HeaderSize);
            Put(data, 38, (ushort)ConfigurationSize);
            Put(data, 40, (ushort)measurementOffset);
            Put(data, 42, (ushort)measurementSize);

            Put(data, HeaderSize, (ushort)1);
            Put(data, HeaderSize + 2, (ushort)beams.Length);
            Put(data, HeaderSize + 4, (ushort)ScanCycleTime);
            Put(data, HeaderSize + 8, (uint)Angle(fields[0]));
            Put(data, HeaderSize + 12, (uint)Angle(fields[1]));

            Put(data, measurementOffset, (uint)beams.Length);
            for (int i = 0; i < beams.Length; i++)
            {
                int at = measurementOffset + 4 + i * 4;
                Put(data, at, (ushort)short.Parse(beams[i][0]));
                data[at + 2] = byte.Parse(beams[i][1]);
                data[at + 3] = byte.Parse(beams[i][2]);
            }

            var datagrams = new List<byte[]>();
            for (int offset = 0; offset < data.Length; offset += fragmentBytes)
            {
                int length = Math.Min(fragmentBytes, data.Length - offset);
                var datagram = new byte[24 + length];
                Encoding.ASCII.GetBytes("MS3 MD").CopyTo(datagram, 0);
                datagram[6] = 0x01;
                Put(datagram, 8, (uint)data.Length);
                Put(datagram, 12, number);
                Put(datagram, 16, (uint)offset);
                Array.Copy(data, offset, datagram, 24, length);
                datagrams.Add(datagram);
            }
            return datagrams;
        }

        private static int Angle(string degrees)
        {
            return (int)Math.Round(double.Parse(degrees, CultureInfo.InvariantCulture) * 4194304.0);
        }

        private static void Put(byte[] bytes, int offset, uint value) { BitConverter.GetBytes(value).CopyTo(bytes, offset); }
        private static void Put(byte[] bytes, int offset, ushort value) { BitConverter.GetBytes(value).CopyTo(bytes, offset); }
    }
}
