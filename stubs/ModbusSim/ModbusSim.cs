/*
 * Stand-in for the devices on the RS-485 bus: a Modbus RTU slave serving one or more stations on
 * one end of a socat pseudo-terminal pair, whose other end the program opens as its serial port.
 * Each station holds its holding registers and coils in memory (every address reads 0 unless set),
 * loaded from devices/<product>.txt and overridden by the station address and product name given
 * at start. It answers FC01, FC03, FC05, FC06 and FC16; every reply is computed from the request
 * and the station's memory.
 *   usage: ModbusSim.exe <bus path> <id>=<product> [<id>=<product> ...]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace ModbusSim
{
    public sealed class Station
    {
        public readonly ushort[] Registers = new ushort[65536];
        public readonly bool[] Coils = new bool[65536];

        /// <summary>Address held while a written HR299 has not yet been used.</summary>
        internal int? OldId;

        public int Id => Registers[299];

        public Station(int id, string product)
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(Station).Assembly.Location)!, "devices", product + ".txt");
            if (File.Exists(file))
                Load(file);
            Registers[299] = (ushort)id;
            SetText(2000, 8, product);
        }

        /// <summary>Lines "HR address value" or "C address 0|1"; '#' starts a comment.</summary>
        private void Load(string file)
        {
            foreach (var raw in File.ReadAllLines(file))
            {
                var parts = raw.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3) continue;
                int address = int.Parse(parts[1], CultureInfo.InvariantCulture);
                int value = parts[2].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? int.Parse(parts[2].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : int.Parse(parts[2], CultureInfo.InvariantCulture);
                if (parts[0].Equals("HR", StringComparison.OrdinalIgnoreCase)) Registers[address] = (ushort)value;
                else Coils[address] = value != 0;
            }
        }

        /// <summary>ASCII, high byte first, NUL padded over count registers.</summary>
        public void SetText(int address, int count, string text)
        {
            for (int i = 0; i < count; i++)
            {
                int hi = 2 * i < text.Length ? text[2 * i] : 0;
                int lo = 2 * i + 1 < text.Length ? text[2 * i + 1] : 0;
                Registers[address + i] = (ushort)((hi << 8) | lo);
            }
        }
    }

    public sealed class Slave : IDisposable
    {
        private readonly SerialPort _line;
        private readonly Thread _thread;
        private volatile bool _stop;

        public List<Station> Stations { get; } = new List<Station>();

        /// <summary>While set, requests are read and dropped, as from a device that went away.</summary>
        public volatile bool Silent;

        public Slave(string busPath)
        {
            _line = new SerialPort(busPath, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 50 };
            _line.Open();
            _thread = new Thread(Serve) { IsBackground = true, Name = "ModbusSim" };
            _thread.Start();
        }

        public Station Add(int id, string product)
        {
            var station = new Station(id, product);
            lock (Stations) Stations.Add(station);
            return station;
        }

        public Station this[int id]
        {
            get { lock (Stations) return Stations.First(s => s.Id == id); }
        }

        private void Serve()
        {
            var buffer = new List<byte>();
            var chunk = new byte[256];
            while (!_stop)
            {
                int n;
                try { n = _line.Read(chunk, 0, chunk.Length); }
                catch (TimeoutException) { buffer.Clear(); continue; }
                catch (Exception) when (_stop) { return; }
                buffer.AddRange(chunk.Take(n));
                while (TryTakeFrame(buffer, out var request))
                {
                    var reply = Silent ? null : Handle(request);
                    if (reply != null) _line.Write(reply, 0, reply.Length);
                }
            }
        }

        /// <summary>Cuts one request by its function code's length; a bad CRC drops a byte to resync.</summary>
        private static bool TryTakeFrame(List<byte> buffer, out byte[] frame)
        {
            frame = Array.Empty<byte>();
            while (buffer.Count >= 8)
            {
                int length = buffer[1] == 16 ? 9 + buffer[6] : 8;
                if (buffer.Count < length) return false;
                var candidate = buffer.Take(length).ToArray();
                if (Crc(candidate, length - 2) == (candidate[length - 2] | candidate[length - 1] << 8))
                {
                    buffer.RemoveRange(0, length);
                    frame = candidate;
                    return true;
                }
                buffer.RemoveAt(0);
            }
            return false;
        }

        private byte[]? Handle(byte[] request)
        {
            int address = request[0];
            Station? station;
            lock (Stations)
            {
                station = address == 0
                    ? Stations.FirstOrDefault()
                    : Stations.FirstOrDefault(s => s.Id == address) ?? Stations.FirstOrDefault(s => s.OldId == address);
            }
            if (station == null) return null;
            if (address == station.Id) station.OldId = null;
            int replyAddress = address == 0 ? station.Id : address;

            int function = request[1];
            int start = request[2] << 8 | request[3];
            int value = request[4] << 8 | request[5];
            var body = new List<byte> { (byte)replyAddress, (byte)function };
            switch (function)
            {
                case 1:
                    body.Add((byte)((value + 7) / 8));
                    for (int i = 0; i < (value + 7) / 8; i++)
                    {
                        int bits = 0;
                        for (int b = 0; b < 8 && 8 * i + b < value; b++)
                            if (station.Coils[start + 8 * i + b]) bits |= 1 << b;
                        body.Add((byte)bits);
                    }
                    break;
                case 3:
                    body.Add((byte)(2 * value));
                    for (int i = 0; i < value; i++)
                    {
                        body.Add((byte)(station.Registers[start + i] >> 8));
                        body.Add((byte)station.Registers[start + i]);
                    }
                    break;
                case 5:
                    station.Coils[start] = value == 0xFF00;
                    body.AddRange(request.Skip(2).Take(4));
                    break;
                case 6:
                    Write(station, start, new[] { (ushort)value });
                    body.AddRange(request.Skip(2).Take(4));
                    break;
                case 16:
                    Write(station, start, Enumerable.Range(0, value).Select(i => (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i])).ToArray());
                    body.AddRange(request.Skip(2).Take(4));
                    break;
                default:
                    return null;
            }
            int crc = Crc(body.ToArray(), body.Count);
            body.Add((byte)crc);
            body.Add((byte)(crc >> 8));
            return body.ToArray();
        }

        /// <summary>A new HR299 takes effect at once; the old address is answered until the new one is used.</summary>
        private static void Write(Station station, int start, ushort[] values)
        {
            int oldId = station.Id;
            for (int i = 0; i < values.Length; i++) station.Registers[start + i] = values[i];
            if (station.Id != oldId) station.OldId = oldId;
        }

        public static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join(1000);
            _line.Close();
        }

        public static void Main(string[] args)
        {
            using var slave = new Slave(args[0]);
            foreach (var arg in args.Skip(1))
            {
                var pair = arg.Split('=');
                slave.Add(int.Parse(pair[0], CultureInfo.InvariantCulture), pair[1]);
                Console.WriteLine($"station {pair[0]}: {pair[1]}");
            }
            Console.WriteLine($"serving on {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
