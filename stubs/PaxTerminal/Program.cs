// Stand-in for the PAX card terminal on the serial line that PosCommunicator drives. It opens a
// pseudo-terminal and links the name given (COM1..COM10) in the current folder to it, so a
// SerialPort of that name opened from this folder reaches it. It answers each purchase or refund
// with trace and reference numbers from a running counter, the time now and an action code, or
// with no action code (field 39 left out) when that is given as "-".
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PaxTerminal
{
    internal static class Program
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        private static int _master;
        private static int _counter;

        private static int Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "COM1";
            string actionCode = args.Length > 1 ? args[1] : "00";
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                Console.Error.WriteLine("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
                return 1;
            }
            string slave = Marshal.PtrToStringAnsi(ptsname(_master));
            // Held open so that reads on the master don't fail each time a client closes the port.
            int slaveHold = open(slave, O_RDWR | O_NOCTTY);
            string link = Path.Combine(Directory.GetCurrentDirectory(), name);
            File.Delete(link);
            File.CreateSymbolicLink(link, slave);
            using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, delegate { File.Delete(link); });
            using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, delegate { File.Delete(link); });
            Console.WriteLine("PAX terminal on " + link + " -> " + slave + " (slave " + slaveHold + "), action code " + actionCode);

            byte[] body;
            while ((body = ReadFrame()) != null)
            {
                // A one-byte frame is the caller's acknowledgement of the previous answer.
                if (body.Length <= 1)
                {
                    continue;
                }
                Console.WriteLine(Describe(Encoding.ASCII.GetString(body)));
                WriteFrame(Answer(actionCode));
            }
            return 0;
        }

        /// <summary>Reads one frame 0x10 0x02 ... 0x03 0x10 and returns what stands between.</summary>
        private static byte[] ReadFrame()
        {
            var body = new MemoryStream();
            int previous = -1;
            bool inFrame = false;
            int b;
            while ((b = ReadByte()) >= 0)
            {
                if (!inFrame)
                {
                    inFrame = previous == 0x10 && b == 0x02;
                }
                else if (previous == 0x03 && b == 0x10)
                {
                    return body.ToArray()[..^1];
                }
                else
                {
                    body.WriteByte((byte)b);
                }
                previous = b;
            }
            return null;
        }

        /// <summary>
        /// A request is a 4-digit length, a 4-digit field count, then per field a 4-digit id, a
        /// 2-digit type, a 4-digit length and the value: field 3 the processing code (000000
        /// purchase, 200000 refund), 4 the amount, 48 the message number with "$" and a password.
        /// </summary>
        private static string Describe(string request)
        {
            string processingCode = null, amount = null, refund = null;
            int count = int.Parse(request.Substring(4, 4));
            for (int i = 0, psn = 8; i < count; i++)
            {
                int id = int.Parse(request.Substring(psn, 4));
                int length = int.Parse(request.Substring(psn + 6, 4));
                string value = request.Substring(psn + 10, length);
                psn += 10 + length;
                if (id == 3) processingCode = value;
                else if (id == 4) amount = value;
                else if (id == 48) refund = value;
            }
            if (processingCode == "000000") return "purchase of " + long.Parse(amount);
            if (processingCode == "200000")
            {
                string[] parts = refund.Split('$');
                return "refund of message " + long.Parse(parts[0]) + (parts.Length > 1 ? " with password " + parts[1] : " without password");
            }
            return "request with processing code " + processingCode;
        }

        /// <summary>
        /// The answer: a 4-digit length, a 4-digit field count, then per field a 4-digit id, a
        /// 4-digit length and the value.
        /// </summary>
        private static string Answer(string actionCode)
        {
            int number = ++_counter;
            bool withActionCode = actionCode != "-";
            string fields = Field(11, number.ToString("000000"))
                + Field(12, DateTime.Now.ToString("yyMMddHHmmss"))
                + Field(37, (500000000000L + number).ToString())
                + (withActionCode ? Field(39, actionCode) : "");
            string body = (withActionCode ? "0004" : "0003") + fields;
            return body.Length.ToString("0000") + body;
        }

        private static string Field(int id, string value)
        {
            return id.ToString("0000") + value.Length.ToString("0000") + value;
        }

        private static void WriteFrame(string body)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("\u0010\u0002" + body + "\u0003\u0010");
            write(_master, bytes, (IntPtr)bytes.Length);
        }

        private static int ReadByte()
        {
            var one = new byte[1];
            return (long)read(_master, one, (IntPtr)1) == 1 ? one[0] : -1;
        }
    }
}
