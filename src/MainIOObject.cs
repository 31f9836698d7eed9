/*
 * Receives UDP datagrams from a 2D lidar, reassembles fragmented scans and turns each complete
 * scan into filtered LidarPoint2D values published through the Lidar2DIOObject base. Start runs
 * Loop on a new thread. Loop builds a shared Stat, a Protocol and a Transport, then wires
 * Transport.OnReceived to Protocol.HandleDatagram and Protocol.OnMeasurementReceived to the point
 * update and output. Transport's background receive loop hands each datagram to HandleDatagram,
 * which copies its payload into a reassembly buffer keyed by the datagram identification. A scan
 * is parsed and its callback fired only when a datagram with a new identification arrives, so each
 * scan is emitted once the next one begins.
 */
using FundamentalLib;
using LidarController;
using Medulla;
using Medulla.Types;
using sicknano;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace sicknano
{
    public class MainIOObject : Lidar2DIOObject
    {
        /// <summary>
        /// Milliseconds between consecutive datagrams. The OnReceived handler smooths it by
        /// averaging the previous value with the newest gap, while MaxCycleTime keeps the largest
        /// gap seen.
        /// </summary>
        [IOObjectMonitor]
        public int AverageCycleTime = 0;
        [IOObjectMonitor]
        public int MaxCycleTime = 0;
        /// <summary>
        /// Scan number of the last scan that produced output. A value of 0 means none has been seen
        /// yet, so the first scan only records its number and outputs nothing.
        /// </summary>
        private uint scanNumber = 0;

        /// <summary>
        /// UDP receiver bound to the given local port. It forwards each datagram to OnReceived from
        /// a background task until Stop clears the running flag.
        /// </summary>
        public class Transport : UdpClient
        {
            public delegate void Recevied(byte[] data);
            public Recevied OnReceived { get; set; }
            private IPEndPoint remoteEP;
            private IPEndPoint localEP;
            private Stat stat;
            private bool running;

            public Transport(int port, Stat stat) : base(port)
            {
                this.localEP = new IPEndPoint(IPAddress.Any, port);
                this.remoteEP = new IPEndPoint(IPAddress.Any, 0);
                this.stat = stat;
            }

            public void Start()
            {
                Hedingben.ToastText($"transport starts at port {localEP.Port}", $"sicknano:{localEP.Port}");
                this.running = true;
                Task.Factory.StartNew(async () =>
                {
                    // The 300 ms receive timeout makes Receive return regularly, so the loop can
                    // notice running turning false. Each timeout surfaces as a SocketException and
                    // is reported below.
                    this.Client.ReceiveTimeout = 300;
                    int bufSize = 16384;
                    byte[] buf = new byte[bufSize];
                    while (this.running)
                    {
                        try
                        {
                            // buf is reused on every iteration, so the datagram is copied into an
                            // array of exactly nread bytes. This way a handler never sees its
                            // bytes overwritten by the next receive.
                            int nread = this.Client.Receive(buf, bufSize, SocketFlags.None);
                            byte[] datagram = new byte[nread];
                            Buffer.BlockCopy(buf, 0, datagram, 0, nread);
                            OnReceived?.Invoke(datagram);
                        }
                        catch (SocketException se)
                        {
                            Hedingben.ToastText("socket error: " + se.Message, $"sicknano:{localEP.Port}");
                        }
                        catch (ArgumentException ae)
                        {
                            Hedingben.ToastText("decode measure error: " + ae.Message, $"sicknano:{localEP.Port}");
                            stat.DropDatagrams++;
                        }
                        catch (Exception e)
                        {
                            Hedingben.ToastText("unexpect error: " + e.Message + " " + e.StackTrace, $"sicknano:{localEP.Port}");
                        }
                    }
                });
            }

            /// <summary>
            /// Only clears the flag. The loop ends after the current Receive returns or times out,
            /// and the socket itself is left open.
            /// </summary>
            public void Stop()
            {
                this.running = false;
            }
        }

        /// <summary>
        /// Reassembles fragments into buf and parses each completed scan into Header, Configuration
        /// and MeasurementData. These objects are reused across scans and read by
        /// OnMeasurementReceived through the protocol instance.
        /// </summary>
        public class Protocol
        {
            public delegate void MeasurementReceived(Protocol protocol);
            public MeasurementReceived OnMeasurementReceived { get; set; }

            private DatagramHeader datagramHeader;
            public DatagramHeader DatagramHeader { get { return datagramHeader; } }

            /// <summary>
            /// Identification of the scan currently being collected in buf; 0 means no scan has
            /// been started yet.
            /// </summary>
            private uint id;
            private Header header;
            /// <summary>
            /// 64 KiB reassembly buffer. Fragments land at their FragmentOffset, and the offsets in
            /// Header index into it.
            /// </summary>
            private byte[] buf;
            private MeasurementData measurementData;
            public MeasurementData MeasurementData { get { return measurementData; } }
            private Configuration configuration;
            public Configuration Configuration { get { return configuration; } }
            public Header Header { get { return header; } }
            public LidarPoint2D[] LidarPoint2Ds { get; set; }
            public double MaxReflex { get; set; }

            public int MaxIntensity { get; set; }

            public Protocol()
            {
                this.datagramHeader = new DatagramHeader();
                this.id = 0;
                this.buf = new byte[1024 * 64];
                this.header = new Header();
                this.measurementData = new MeasurementData();
                this.configuration = new Configuration();
            }

            /// <summary>
            /// Throws ArgumentException from DatagramHeader.FromBytes or CopyFragment when a
            /// datagram is bad, and the caller counts it as dropped. Errors while parsing the
            /// buffered scan are only reported, so a broken scan is skipped while the new datagram
            /// is still stored.
            /// </summary>
            public void HandleDatagram(byte[] data, Stat stat)
            {
                stat.TotalDatagrams++;
                this.datagramHeader.FromBytes(data);
                Hedingben.ToastText($"header[totalLength={this.datagramHeader.TotalLength}, id={this.datagramHeader.Identification}, offset={this.datagramHeader.FragmentOffset}]", "sicknano$1");

                // The first datagram ever received adopts its identification as the current scan.
                if(this.id == 0)
                    this.id = datagramHeader.Identification;
                // A change of identification means the buffered scan is complete, so it is parsed
                // before the new fragment overwrites buf. Example: fragments with id 7 at offsets
                // 0 and 1460 are buffered, then a datagram with id 8 triggers parsing of scan 7.
                if (this.id != this.datagramHeader.Identification)
                {
                    // new scan data comes
                    try
                    {
                        // previous cache data parsing
                        this.header.FromBytes(this.buf, 0);
                        this.configuration.FromBytes(this.buf, (int)this.header.ConfigurationOffset, (int)this.header.ConfigurationSize);
                        Hedingben.ToastText($"configure[nbeams={this.configuration.BeamsCount}, scanCycle={this.configuration.ScanCycleTime}ms]", "sicknano$2");
                        this.measurementData.FromBytes(this.buf, (int)this.header.MeasurementOffset, (int)this.header.MeasurementSize);
                        Hedingben.ToastText($"measurement[hseq={this.header.SequenceNumber}, nbeams={this.measurementData.BeamsCount}, mSize={this.header.MeasurementSize}, mCount={this.measurementData.Measurements.Length}]", "sicknano$3");
                        stat.TotalMeasurementData++;
                        OnMeasurementReceived?.Invoke(this);
                        // Zeroing the first bytes resets the version byte to 0. If the next scan's
                        // offset-0 fragment never arrives, Header.FromBytes then throws instead of
                        // re-parsing stale data.
                        Array.Clear(this.buf, 0, 10);
                    }
                    catch (Exception e)
                    {
                        Hedingben.ToastText("decode output error: " + e.Message, "sicknano");
                    }
                    // new head flag
                    this.id = datagramHeader.Identification;
                    // new data content
                    CopyFragment(data);
                }
                else
                {
                    CopyFragment(data);
                }
            }

            /// <summary>
            /// Copies the payload after the 24-byte datagram header into buf at FragmentOffset,
            /// rejecting fragments that would run past the buffer. Example: a 1484-byte datagram
            /// with offset 1460 writes 1460 bytes to buf[1460..2919].
            /// </summary>
            private void CopyFragment(byte[] data)
            {
                long length = data.Length - 24;
                if (this.datagramHeader.FragmentOffset + length > this.buf.Length)
                    throw new ArgumentException($"wrong fragment offset: {this.datagramHeader.FragmentOffset}, length: {length}");
                Array.Copy(data, 24, this.buf, this.datagramHeader.FragmentOffset, length);
            }

            /// <summary>
            /// Converts the parsed measurements into LidarPoint2Ds and records the largest reflex
            /// and RSSI values. The point array is reused when it is already long enough, so it can
            /// hold more entries than BeamsCount, and callers take only BeamsCount of them.
            /// </summary>
            public void UpdateLidarPoint2D(bool mirror, float ReflexRange)
            {
                double reflex = 0.0;
                int intensity = 0;
                Hedingben.ToastText($"update point2d, count={this.MeasurementData.BeamsCount}, mirror={mirror}, reflexRange={ReflexRange}, startAngle={this.configuration.ActualStartAngle}, angleRes={this.configuration.ActualAngularResolution}", "sicknano$4");
                if (this.LidarPoint2Ds == null || this.LidarPoint2Ds.Length < this.MeasurementData.BeamsCount)
                {
                    this.LidarPoint2Ds = new LidarPoint2D[this.MeasurementData.BeamsCount];
                    for (int i = 0; i < this.LidarPoint2Ds.Length; i++)
                        this.LidarPoint2Ds[i] = new LidarPoint2D();
                }
                for (int i = 0; i < this.MeasurementData.BeamsCount; i++)
                {
                    Measurement m = this.MeasurementData.Measurements[i];
                    // Beam angle is the configured start plus i resolution steps, then shifted by
                    // -90 and negated when mirror is set. Example: start -47.5, resolution 0.5 and
                    // i = 10 give -42.5 - 90 = -132.5, or 132.5 when mirrored.
                    double angle = this.configuration.ActualStartAngle + this.configuration.ActualAngularResolution * i;
                    LidarPoint2D p = this.LidarPoint2Ds[i];
                    angle -= 90;
                    p.th = (float)(mirror ? -angle : angle);
                    p.d = m.Distance;
                    int rssi = m.Rssi < 0 ? 0 : m.Rssi;
                    // Intensity is RSSI scaled by ReflexRange; for example, rssi 200 with
                    // ReflexRange 255 gives about 0.78.
                    p.intensity = rssi / ReflexRange;
                    var dist = p.d;
                    // Distances under 10, including invalid beams whose distance was zeroed, are
                    // replaced by int.MaxValue so they add almost nothing to the reflex maximum.
                    // For example, rssi 200 at distance 100 gives 2.0, while at distance 5 it
                    // gives about 0.
                    if (dist < 10) dist = int.MaxValue;
                    reflex = Math.Max(reflex, rssi / (double)dist);
                    intensity = Math.Max(intensity, m.Rssi);
                }
                this.MaxReflex = reflex;
                this.MaxIntensity = intensity;
            }
        }

        /// <summary>
        /// Checks the fixed marker and protocol bytes at the start of a datagram, then reads total
        /// length, identification and fragment offset. The first 24 bytes are treated as this
        /// header and everything after them as payload.
        /// </summary>
        public class DatagramHeader
        {
            public uint TotalLength { get; set; }
            public uint Identification { get; set; }
            public uint FragmentOffset { get; set; }

            public void FromBytes(byte[] bytes)
            {
                if (bytes.Length < 24)
                    throw new System.ArgumentException(string.Format("wrong datagram header length: {0}", bytes.Length));
                if (bytes[0] != 0x4D || bytes[1] != 0x53 || bytes[2] != 0x33 || bytes[3] != 0x20)
                    throw new System.ArgumentException("wrong datagram marker");
                if (bytes[4] != 0x4D || bytes[5] != 0x44 || bytes[6] != 0x01 || bytes[7] != 0x00)
                    throw new System.ArgumentException("wrong datagram protocol");
                // BitConverter reads these values in the host's byte order.
                this.TotalLength = BitConverter.ToUInt32(bytes, 8);
                this.Identification = BitConverter.ToUInt32(bytes, 12);
                this.FragmentOffset = BitConverter.ToUInt32(bytes, 16);
            }
        }

        /// <summary>
        /// Parsed from the start of the reassembled buffer, so its offset fields are positions
        /// within buf. They locate the configuration and measurement blocks.
        /// </summary>
        public class Header
        {
            public ushort Version { get; set; }
            public ushort MajorVersion { get; set; }
            public ushort MinorVersion { get; set; }
            public ushort Release { get; set; }
            public uint DeviceSerialNumber { get; set; }
            public uint SysPlugSerialNumber { get; set; }
            public ushort ChannelNumber { get; set; }
            public uint SequenceNumber { get; set; }
            public uint ScanNumber { get; set; }
            public uint Date { get; set; }
            public uint Time { get; set; }
            public uint DeviceStatusOffset { get; set; }
            public uint DeviceStatusSize { get; set; }
            public uint ConfigurationOffset { get; set; }
            public uint ConfigurationSize { get; set; }
            public uint MeasurementOffset { get; set; }
            public uint MeasurementSize { get; set; }
            public uint FieldInterruptionOffset { get; set; }
            public uint FieldInterruptionSize { get; set; }
            public uint ApplicationDataOffset { get; set; }
            public uint ApplicationDataSize { get; set; }
            public uint LocalInOutOffset { get; set; }
            public uint LocalInOutSize { get; set; }

            public void FromBytes(byte[] bytes, int offset)
            {
                this.Version = bytes[offset];
                // A zero version byte marks a buffer with no valid scan start, including one
                // cleared by HandleDatagram.
                if (this.Version == 0)
                    throw new System.ArgumentException("invalid output data");
                this.MajorVersion = bytes[offset + 1];
                this.MinorVersion = bytes[offset + 2];
                this.Release = bytes[offset + 3];
                this.DeviceSerialNumber = BitConverter.ToUInt32(bytes, offset + 4);
                this.SysPlugSerialNumber = BitConverter.ToUInt32(bytes, offset + 8);
                this.ChannelNumber = bytes[offset + 12];
                this.SequenceNumber = BitConverter.ToUInt32(bytes, offset + 16);
                this.ScanNumber = BitConverter.ToUInt32(bytes, offset + 20);
                this.Date = BitConverter.ToUInt16(bytes, offset + 24);
                this.Time = BitConverter.ToUInt32(bytes, offset + 28);
                this.DeviceStatusOffset = BitConverter.ToUInt16(bytes, offset + 32);
                this.DeviceStatusSize = BitConverter.ToUInt16(bytes, offset + 34);
                this.ConfigurationOffset = BitConverter.ToUInt16(bytes, offset + 36);
                this.ConfigurationSize = BitConverter.ToUInt16(bytes, offset + 38);
                this.MeasurementOffset = BitConverter.ToUInt16(bytes, offset + 40);
                this.MeasurementSize = BitConverter.ToUInt16(bytes, offset + 42);
                this.FieldInterruptionOffset = BitConverter.ToUInt16(bytes, offset + 44);
                this.FieldInterruptionSize = BitConverter.ToUInt16(bytes, offset + 46);
                this.ApplicationDataOffset = BitConverter.ToUInt16(bytes, offset + 48);
                this.ApplicationDataSize = BitConverter.ToUInt16(bytes, offset + 50);
                this.LocalInOutOffset = BitConverter.ToUInt16(bytes, offset + 52);
                this.LocalInOutSize = BitConverter.ToUInt16(bytes, offset + 54);
            }
        }

        /// <summary>
        /// The block holds a 4-byte beam count followed by one 4-byte record per beam. Each record
        /// is a 16-bit signed distance, an RSSI byte and a status byte.
        /// </summary>
        public class MeasurementData
        {
            public uint BeamsCount { get; set; }
            public Measurement[] Measurements { get; set; }

            public void FromBytes(byte[] bytes, int offset, int size)
            {
                // Only an offset and a size that are both zero are rejected.
                if (offset + size == 0)
                    throw new ArgumentException($"wrong measurement offset & size");
                this.BeamsCount = BitConverter.ToUInt32(bytes, offset);
                // The array only grows. When a scan has fewer beams, entries past BeamsCount keep
                // their older values.
                if (this.Measurements == null || this.Measurements.Length < this.BeamsCount)
                {
                    this.Measurements = new Measurement[this.BeamsCount];
                    for (int i = 0; i < this.Measurements.Length; i++) this.Measurements[i] = new Measurement();
                }
                for (int i = 0; i < this.BeamsCount; i++)
                {
                    // Reading stops once i*4 reaches size. For example, size 8 reads beams 0 and
                    // 1, stops at i = 2 and leaves later entries unchanged.
                    if (i * 4 >= size) break;
                    Measurement m = this.Measurements[i];
                    m.Distance = BitConverter.ToInt16(bytes, offset + 4 + i * 4 + 0);
                    m.Rssi = bytes[offset + 4 + i * 4 + 2];
                    m.Status = bytes[offset + 4 + i * 4 + 3];
                    // Invalid beams report distance 0, which UpdateLidarPoint2D treats as a
                    // distance under 10.
                    if (!m.Valid) m.Distance = 0;
                }
            }
        }

        public class Measurement
        {
            public int Distance { get; set; }
            public int Rssi { get; set; }
            public byte Status { get; set; }
            /// <summary>
            /// Bit 1 of Status marks an invalid beam; for example, Status 3 is invalid and Status 1
            /// is valid.
            /// </summary>
            public bool Valid { get { return (this.Status & 0x2) == 0; } }
        }

        /// <summary>
        /// Reads beam count, scan cycle time, signed start angle, angular resolution and beam
        /// interval from the configuration block. The two angles are divided by a fixed constant to
        /// give the values UpdateLidarPoint2D uses.
        /// </summary>
        public class Configuration
        {
            public uint Factor { get; set; }
            public uint BeamsCount { get; set; }
            public uint ScanCycleTime { get; set; }
            public int StartAngle { get; set; }
            public double ActualStartAngle { get { return this.StartAngle / 4194304.0; } }
            public int AngularResolution { get; set; }
            public double ActualAngularResolution { get { return this.AngularResolution / 4194304.0; } }
            public uint BeamInterval { get; set; }

            public void FromBytes(byte[] bytes, int offset, int size)
            {
                if (offset + size == 0)
                    throw new System.ArgumentException("wrong configuration offset & size");
                this.Factor = BitConverter.ToUInt16(bytes, offset);
                this.BeamsCount = BitConverter.ToUInt16(bytes, offset + 2);
                this.ScanCycleTime = BitConverter.ToUInt16(bytes, offset + 4);
                this.StartAngle = BitConverter.ToInt32(bytes, offset + 8);
                this.AngularResolution = BitConverter.ToInt32(bytes, offset + 12);
                this.BeamInterval = BitConverter.ToUInt32(bytes, offset + 16);
            }
        }

        /// <summary>
        /// Counters shared by Transport, Protocol and Loop's handlers and shown in the status
        /// message. The lost-time fields are only read within this file.
        /// </summary>
        public class Stat
        {
            public uint TotalDatagrams { get; set; }
            public uint DropDatagrams { get; set; }
            public uint TotalMeasurementData { get; set; }
            public int LostMilliSeconds { get; set; }
            public int LastLostMilliSeconds { get; set; }
            public DateTime? LastLostTime { get; set; }
        }

        private Transport transport;
        private Protocol protocol;
        private Stat stat;
        /// <summary>
        /// Time the previous datagram was handled; it stays at its default until the first one
        /// arrives.
        /// </summary>
        private DateTime lastTime;

        /// <summary>
        /// Wires the handlers and starts the transport, then returns, while reception continues on
        /// Transport's background task.
        /// </summary>
        public void Loop(int port)
        {
            Hedingben.ToastText($"start listener at port {port}", "sicknano");

            this.stat = new Stat();
            this.protocol = new Protocol();
            this.protocol.OnMeasurementReceived = (Protocol protocol) =>
            {
                this.maxReflex = protocol.MaxReflex;
                this.maxIntensity = protocol.MaxIntensity;
                this.frame++;
                this.scanC = (int)protocol.Header.ScanNumber;
                if (this.scanNumber == 0)
                    this.scanNumber = protocol.Header.ScanNumber;

                // Output happens only when the scan number differs from the last one output, so
                // repeated callbacks for the same scan number are ignored.
                if (this.scanNumber != protocol.Header.ScanNumber)
                {
                    this.scanNumber = protocol.Header.ScanNumber;
                    protocol.UpdateLidarPoint2D(this.mirror, this.ReflexRange);
                    // Take limits the reused point array to this scan's beams. A point is kept
                    // when its angle lies within angleStart..angleEnd inclusive and its distance
                    // lies strictly between minDist and maxDist.
                    base.cachedLidar = protocol.LidarPoint2Ds.Take((int)protocol.MeasurementData.BeamsCount)
                        .Where(pt => pt.th >= this.angleStart
                            && pt.th <= this.angleEnd
                            && pt.d > this.minDist
                            && pt.d < this.maxDist)
                        .ToArray();
                    // DefaultIfEmpty makes this 0 when no point passes the filter, where Max would
                    // otherwise throw.
                    this.maxReflex = this.cachedLidar.Select(p => p.intensity).DefaultIfEmpty().Max();
                    this.output();
                }

                Hedingben.ToastText($"datagrams={stat.TotalDatagrams}, drops={stat.DropDatagrams}, measurements={stat.TotalMeasurementData}, " +
                    $"lost={stat.LostMilliSeconds}, lostms={stat.LastLostMilliSeconds}, lostTime={stat.LastLostTime?.ToShortTimeString()}", $"sicknano:{port}.stat");
            };
            this.transport = new Transport(port, this.stat);
            this.transport.OnReceived = (byte[] d) =>
            {
                try
                {
                    // Any exception from a malformed datagram is reported and counted as a drop,
                    // which keeps Transport's receive loop running.
                    this.protocol.HandleDatagram(d, this.stat);
                }
                catch (Exception e)
                {
                    Hedingben.ToastText("handle datagram error: " + e.Message + "\n" + e.StackTrace, $"sicknano{port}");
                    stat.DropDatagrams++;
                }
                // The first datagram sets lastTime, so it yields a cycle time of 0.
                if (lastTime == default(DateTime)) lastTime = DateTime.Now;
                var cycleTime = (int)((DateTime.Now - lastTime).TotalMilliseconds);
                if (cycleTime > this.MaxCycleTime) this.MaxCycleTime = cycleTime;
                // Averages the old value with the new gap, so 10 and 30 give 20. A stored value of
                // 0 restarts the average from the newest gap.
                if (this.AverageCycleTime == 0) this.AverageCycleTime = cycleTime;
                else this.AverageCycleTime = (this.AverageCycleTime + cycleTime) / 2;
                lastTime = DateTime.Now;
                this.tick = DateTime.Now.Ticks;
            };
            this.transport.Start();
        }

        /// <summary>
        /// Runs Loop on a new thread. Setup errors, such as the port already being in use, are
        /// printed, after which the thread sleeps one second and exits.
        /// </summary>
        public void Start(int port)
        {
            new Thread(new ThreadStart(() =>
            {
                try
                {
                    Loop(port);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("msg:" + ex.Message + ", stack:" + ex.StackTrace);
                    Thread.Sleep(1000);
                }

            })).Start();
        }
    }
}
