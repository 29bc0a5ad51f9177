/*
 * Runs the main program as a user would, backed by a simulated chip. A socat pseudo-terminal pair
 * links the form's serial port to the simulated chip. The form runs on its own STA thread. The
 * test thread reaches it only through On, which marshals every call with Invoke, or by posting
 * work with BeginInvoke and then polling through Wait. Run, Program and ReadBack start a job and
 * block until the form's Busy flag clears. Fresh, Memory and the tests' own code share the chip's
 * memory under a lock. Hex, Srec, Seg and Pattern build input files and data in a per-process temp
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX.Tests
{
    /// <summary>
    /// The program as a user runs it: MainForm on its own UI thread, a pseudo-terminal pair
    /// /dev/ttyUSBn &lt;-&gt; /tmp/ttyUSBn.dev (n from the process id, so that runs side by side
    /// do not meet), and the simulated chip on the device end.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        /// <summary>
        /// The port number is 100 plus the process id mod 9000, so it lies between 100 and 9099;
        /// for example, pid 12345 gives /dev/ttyUSB3445.
        /// </summary>
        static readonly string Port = "/dev/ttyUSB" + (100 + Process.GetCurrentProcess().Id % 9000);
        static readonly string Device = "/tmp/" + Path.GetFileName(Port) + ".dev";

        public readonly MainForm Form;
        public readonly SimChip.SimChip Chip = new SimChip.SimChip();
        /// <summary>
        /// The file directory is named after the port, so it too is per process.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "garlatix-tests-" + Path.GetFileName(Port));
        readonly Process socat;

        public Rig()
        {
            // a user whose culture writes numbers with a decimal comma
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
            Directory.CreateDirectory(Dir);
            // Stale links from an earlier run are removed first; otherwise the wait below could
            // see old paths and continue before socat has made the new ones.
            File.Delete(Port);
            File.Delete(Device);
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + Device) { UseShellExecute = false });
            // Polls up to 100 times at 50 ms, about 5 s, for both links; the loop then goes on
            // even if they never appear.
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(Device)); i++)
            {
                Thread.Sleep(50);
            }
            Chip.Start(Device);
            MainForm form = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            // WinForms needs an STA thread with its own message loop; as a background thread it
            // does not keep the test process alive.
            Thread ui = new Thread(() =>
            {
                form = new MainForm(new string[0]);
                // Reading Handle creates the window handle, which Invoke and BeginInvoke need
                // before they can be called from the test thread.
                IntPtr handle = form.Handle;
                form.Shown += (s, e) => ready.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Waits up to 30 s for the form to be shown; the wait's result is not checked.
            ready.WaitOne(30000);
            Form = form;
            On(() => Form.comboBox_Port.Text = Port);
        }

        /// <summary>
        /// Tears down the simulated chip and the pty pair; the form is left on its background
        /// thread.
        /// </summary>
        public void Dispose()
        {
            Chip.Stop();
            socat.Kill();
            File.Delete(Port);
            File.Delete(Device);
        }

        public void On(Action action)
        {
            // Blocks until the action has run on the UI thread, so controls can be touched from
            // the test thread.
            Form.Invoke(action);
        }

        public T On<T>(Func<T> func)
        {
            return (T)Form.Invoke(func);
        }

        /// <summary>
        /// A switched-off chip: memory erased, option words blank.
        /// </summary>
        public void Fresh()
        {
            // Options are cleared under the Memory lock as well.
            lock (Chip.Memory)
            {
                Chip.Memory.Clear();
                Chip.Options.Clear();
            }
        }

        public void Select(string mcu)
        {
            On(() =>
            {
                Form.comboBox_MCU.SelectedItem = mcu;
                // Every job starts from the same defaults: erase, blank check, program and verify
                // on; encrypt, auto-number and LS off.
                Form.CheckBox_Erase.Checked = Form.CheckBox_BlankCheck.Checked = Form.CheckBox_Program.Checked = Form.CheckBox_Verify.Checked = true;
                Form.CheckBox_Encrypt.Checked = Form.CheckBox_AutoNum.Checked = Form.checkBox_LS.Checked = false;
                Form.richTextBox_Log.Clear();
            });
        }

        /// <summary>
        /// Starts a job on the UI thread and waits until it has ended; returns the log it wrote.
        /// </summary>
        public string Run(Action start)
        {
            On(() => Form.richTextBox_Log.Clear());
            // The job is posted, not invoked, so a long job or a modal dialog does not block the
            // test thread.
            Form.BeginInvoke(start);
            // The 100 ms pause gives the posted job time to set Busy; polling at once could see
            // Busy still false and return before the job began.
            Thread.Sleep(100);
            Wait(() => !Form.Busy);
            return Log();
        }

        public string Log()
        {
            return On(() => Form.richTextBox_Log.Text);
        }

        /// <summary>
        /// Polls every 20 ms and throws TimeoutException once ms has passed (default 120 s); the
        /// condition runs on the calling thread.
        /// </summary>
        public static void Wait(Func<bool> done, int ms = 120000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > ms)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(20);
            }
        }

        public string Program(string file)
        {
            On(() => Form.OpenTargetFile(file));
            return Run(() => Form.button_Program.PerformClick());
        }

        public string ReadBack(string file)
        {
            // Deleting first means a file that exists afterwards must have been written by this
            // readback.
            File.Delete(file);
            return Run(() => Form.Upload(file));
        }

        public byte[] Memory(uint addr, int length)
        {
            lock (Chip.Memory)
            {
                // Reads each byte through Peek under the memory lock, so the copy is taken in one
                // piece.
                return Enumerable.Range(0, length).Select(i => Chip.Peek(addr + (uint)i)).ToArray();
            }
        }

        /// <summary>
        /// An open form of type T once it has appeared.
        /// </summary>
        public T Dialog<T>() where T : Form
        {
            T found = null;
            // The open forms are read on the UI thread; the wait gives up after 10 s.
            Wait(() => (found = On(() => Application.OpenForms.OfType<T>().FirstOrDefault())) != null, 10000);
            return found;
        }

        public static byte[] Pattern(int length, int seed)
        {
            // Bytes run (i*7+seed) mod 251, so they stay between 0 and 250 and never equal the
            // erased value 0xFF; seed 3 gives 3, 10, 17, ...
            return Enumerable.Range(0, length).Select(i => (byte)((i * 7 + seed) % 251)).ToArray();
        }

        /// <summary>
        /// Intel HEX with an extended linear address record before each segment.
        /// </summary>
        public string Hex(string name, params KeyValuePair<uint, byte[]>[] segments)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<uint, byte[]> seg in segments)
            {
                // A type-4 record carrying the upper 16 bits of the segment address; for 0x4010
                // its data is 00 00.
                text.AppendLine(Record(0, 4, new byte[] { (byte)(seg.Key >> 24), (byte)(seg.Key >> 16) }, ':'));
                for (int i = 0; i < seg.Value.Length; i += 16)
                {
                    // Data records of up to 16 bytes each, addressed by the low 16 bits; for
                    // 0x4010 the first record carries address 4010.
                    text.AppendLine(Record((seg.Key + (uint)i) & 0xFFFF, 0, seg.Value.Skip(i).Take(16).ToArray(), ':'));
                }
            }
            // The end-of-file record.
            text.AppendLine(":00000001FF");
            string path = Path.Combine(Dir, name + ".hex");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        static string Record(uint addr, int type, byte[] data, char start)
        {
            List<byte> bytes = new List<byte> { (byte)data.Length, (byte)(addr >> 8), (byte)addr, (byte)type };
            bytes.AddRange(data);
            // The checksum is the two's complement of the byte sum; for the end record,
            // 00+00+00+01 sums to 1, and -1 & 0xFF gives FF.
            bytes.Add((byte)(-bytes.Sum(b => b) & 0xFF));
            return start + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// S-records (S3, 32-bit addresses).
        /// </summary>
        public string Srec(string name, uint addr, byte[] data)
        {
            // A fixed S0 header record, followed by S3 data records and no termination record.
            StringBuilder text = new StringBuilder("S00600004844521B\n");
            for (int i = 0; i < data.Length; i += 16)
            {
                uint a = addr + (uint)i;
                // The count byte covers 4 address bytes, the data and 1 checksum byte, so a full
                // 16-byte record has count 21 (0x15).
                List<byte> bytes = new List<byte> { (byte)(Math.Min(16, data.Length - i) + 5), (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a };
                bytes.AddRange(data.Skip(i).Take(16));
                // S-records use the ones' complement of the low byte of the sum.
                bytes.Add((byte)(~bytes.Sum(b => b) & 0xFF));
                text.Append("S3" + string.Concat(bytes.Select(b => b.ToString("X2"))) + "\n");
            }
            string path = Path.Combine(Dir, name + ".s19");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        public static KeyValuePair<uint, byte[]> Seg(uint addr, byte[] data)
        {
            return new KeyValuePair<uint, byte[]>(addr, data);
        }
    }
}

namespace GARLATIX.Tests
{
    /// <summary>
    /// xUnit builds one Rig for every class marked [Collection("rig")], runs those classes one
    /// after another rather than in parallel, and disposes the Rig once they are all done.
    /// </summary>
    [Xunit.CollectionDefinition("rig")]
    public class RigCollection : Xunit.ICollectionFixture<Rig>
    {
    }
}
