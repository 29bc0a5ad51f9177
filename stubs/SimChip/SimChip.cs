/*
 * Stand-in for the HC32 chips, which this machine does not have: a simulated chip on the device
 * end of a pseudo-terminal pair. It answers the program's own serial protocol (the same frames
 * that MainForm.Command builds) from its state, and logs each command to the console.
 *
 * Request:  5A cmd lenLo lenHi payload.. sum    (cmd | 0x80 = the LS instruction set)
 * Reply:    A5 status lenLo lenHi data.. sum    (status 0 = acknowledge, otherwise refused)
 * sum = low byte of the sum of every byte after the first.
 *
 * State: one memory map (a byte that was never written or was erased reads 0xFF; writes below
 * 0x1FFF0000 or above 0x3FFFFFFF are flash writes and can only clear bits, so OTP bytes stay
 * written), the base address that READ/WRITE/ERASE/BLANK/SUM offsets are counted from, named
 * option words (LOCK, PCROP_BS, PCROP_ES, PCROP_EN, OTP, PCROP, RAMPARAM ...), the link rate and
 * the address of the code that runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SimChip
{
    public class SimChip
    {
        public const byte CONNECT = 0x01, SYNC = 0x02, RATE = 0x03, BASE = 0x04, READ = 0x05, WRITE = 0x06,
            ERASE = 0x07, BLANK = 0x08, SUM = 0x09, GETOPT = 0x0A, SETOPT = 0x0B, EXEC = 0x0C, RESET = 0x0D,
            LOCK = 0x0E;
        public const byte ACK = 0, BADFRAME = 1, UNKNOWN = 2, LOCKED = 3, NOTBLANK = 4, NOCODE = 5;

        public readonly Dictionary<uint, byte> Memory = new Dictionary<uint, byte>();
        public readonly Dictionary<string, uint> Options = new Dictionary<string, uint>();
        public uint Base;
        public uint Rate;
        public uint RunAddress;
        public readonly List<string> Log = new List<string>();
        public bool Echo;

        Stream input;
        Stream output;
        Thread thread;

        public static void Main(string[] args)
        {
            SimChip chip = new SimChip();
            chip.Echo = true;
            foreach (string option in args)
            {
                // NAME=value presets an option word, e.g. LOCK=1 or PCROP_EN=1
                if (option.Contains("="))
                {
                    chip.Options[option.Split('=')[0]] = Convert.ToUInt32(option.Split('=')[1], 16);
                }
            }
            chip.Serve(args[0]);
        }

        public void Start(string device)
        {
            thread = new Thread(() => Serve(device));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            if (input != null)
            {
                input.Close();
            }
        }

        public byte Peek(uint addr)
        {
            byte b;
            return Memory.TryGetValue(addr, out b) ? b : (byte)0xFF;
        }

        public uint Option(string name)
        {
            uint v;
            return Options.TryGetValue(name, out v) ? v : 0;
        }

        void Serve(string device)
        {
            // one stream for each direction, so that nothing read is ever written back
            input = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            try
            {
                while (true)
                {
                    byte[] head = ReadBytes(4);
                    if (head[0] != 0x5A)
                    {
                        continue;
                    }
                    int len = head[2] | (head[3] << 8);
                    byte[] rest = ReadBytes(len + 1);
                    byte sum = (byte)(head[1] + head[2] + head[3]);
                    for (int i = 0; i < len; i++)
                    {
                        sum += rest[i];
                    }
                    byte[] payload = new byte[len];
                    Array.Copy(rest, payload, len);
                    byte[] data = new byte[0];
                    byte status = sum != rest[len] ? BADFRAME : Handle((byte)(head[1] & 0x7F), payload, ref data);
                    Note(((head[1] & 0x80) != 0 ? "LS " : "") + "cmd " + head[1].ToString("X2") + " len " + len + " -> " + status);
                    Reply(status, data);
                }
            }
            catch (Exception)
            {
                // the pair was closed: the simulated chip is switched off
            }
        }

        void Note(string text)
        {
            lock (Log)
            {
                Log.Add(text);
            }
            if (Echo)
            {
                Console.WriteLine(text);
            }
        }

        byte[] ReadBytes(int count)
        {
            byte[] buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = input.Read(buf, got, count - got);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                got += n;
            }
            return buf;
        }

        void Reply(byte status, byte[] data)
        {
            byte[] frame = new byte[data.Length + 5];
            frame[0] = 0xA5;
            frame[1] = status;
            frame[2] = (byte)data.Length;
            frame[3] = (byte)(data.Length >> 8);
            data.CopyTo(frame, 4);
            byte sum = 0;
            for (int i = 1; i < frame.Length - 1; i++)
            {
                sum += frame[i];
            }
            frame[frame.Length - 1] = sum;
            output.Write(frame, 0, frame.Length);
            output.Flush();
        }

        byte Handle(byte cmd, byte[] p, ref byte[] data)
        {
            lock (Memory)
            {
                uint addr = p.Length >= 4 ? Base + BitConverter.ToUInt32(p, 0) : 0;
                uint count = p.Length >= 8 ? BitConverter.ToUInt32(p, 4) : 0;
                switch (cmd)
                {
                    case CONNECT:
                        Base = 0;
                        RunAddress = 0;
                        Note("connect " + Encoding.ASCII.GetString(p));
                        data = Encoding.ASCII.GetBytes("SIM");
                        return ACK;
                    case SYNC:
                        return ACK;
                    case RATE:
                        Rate = BitConverter.ToUInt32(p, 0);
                        Note("rate " + Rate + (p.Length >= 8 ? " clock " + BitConverter.ToUInt32(p, 4) : ""));
                        return ACK;
                    case BASE:
                        Base = BitConverter.ToUInt32(p, 0);
                        return ACK;
                    case READ:
                        data = new byte[BitConverter.ToUInt16(p, 4)];
                        for (uint i = 0; i < data.Length; i++)
                        {
                            data[i] = Peek(addr + i);
                        }
                        return ACK;
                    case WRITE:
                        for (uint i = 0; i < p.Length - 4; i++)
                        {
                            uint a = addr + i;
                            bool ram = a >= 0x1FFF0000 && a < 0x40000000;
                            Memory[a] = ram ? p[4 + i] : (byte)(Peek(a) & p[4 + i]);
                        }
                        return ACK;
                    case ERASE:
                        for (uint i = 0; i < count; i++)
                        {
                            Memory.Remove(addr + i);
                        }
                        // a chip erase also lifts the read protection
                        Options.Remove("LOCK");
                        Note("erase " + addr.ToString("X8") + " +" + count.ToString("X"));
                        return ACK;
                    case BLANK:
                        for (uint i = 0; i < count; i++)
                        {
                            if (Peek(addr + i) != 0xFF)
                            {
                                data = BitConverter.GetBytes(addr + i);
                                return NOTBLANK;
                            }
                        }
                        return ACK;
                    case SUM:
                        uint total = 0;
                        for (uint i = 0; i < count; i++)
                        {
                            total += Peek(addr + i);
                        }
                        data = BitConverter.GetBytes(total);
                        return ACK;
                    case GETOPT:
                        data = BitConverter.GetBytes(Option(Encoding.ASCII.GetString(p)));
                        return ACK;
                    case SETOPT:
                        Options[Encoding.ASCII.GetString(p, 4, p.Length - 4)] = BitConverter.ToUInt32(p, 0);
                        Note("option " + Encoding.ASCII.GetString(p, 4, p.Length - 4) + " = " + BitConverter.ToUInt32(p, 0).ToString("X"));
                        return ACK;
                    case EXEC:
                        if (!Memory.ContainsKey(BitConverter.ToUInt32(p, 0)))
                        {
                            return NOCODE;
                        }
                        RunAddress = BitConverter.ToUInt32(p, 0);
                        Base = 0;
                        Note("run " + RunAddress.ToString("X8"));
                        return ACK;
                    case RESET:
                        Base = 0;
                        RunAddress = 0;
                        Note("reset " + Encoding.ASCII.GetString(p));
                        return ACK;
                    case LOCK:
                        Options["LOCK"] = 1;
                        Note("lock " + Encoding.ASCII.GetString(p));
                        return ACK;
                }
                return UNKNOWN;
            }
        }
    }
}
