// A stand-in for the accessory hardware (smart card, MSR, HID and fingerprint readers behind one
// serial port). It is not the device: it serves the accessory's frame protocol on the master side
// of a pseudo-terminal, whose slave path is the port name that CFMS_Connect takes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace JalreNex.SmartCardAndMSR.Stubs
{
    public class AccessoryStandIn
    {
        private const int _O_RDWR = 0x0002;
        private const int _O_NOCTTY = 0x0100;
        private const int _TRACK_BLOCK_BITS = 704;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int Flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int FileDescriptor);
        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int FileDescriptor);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(int FileDescriptor);

        private FileStream _Master;
        private string _PortName;
        private string _DeviceInfo;
        private int _BatteryLevel;
        private volatile byte[] _CardATR = null;
        private bool _CardPowered = false;
        private bool _Asleep = false;
        private List<byte> _HeldNotifications = null;

        /// <summary>
        /// Reader power and line states by class and command; a set state is kept. The HID reader
        /// (30 10) starts powered.
        /// </summary>
        private Dictionary<int, byte> _States = new Dictionary<int, byte>
        {
            { 0x2010, 0x00 }, { 0x1010, 0x00 }, { 0x3010, 0x01 }, { 0x4010, 0x00 },
            { 0x3002, 0x00 }, { 0x3004, 0x00 }, { 0x4002, 0x00 },
        };

        /// <summary>
        /// Opens a pseudo-terminal and starts serving the protocol on its master side. With no
        /// device info or a battery level below 0, the accessory answers that read with error 0x01.
        /// </summary>
        public AccessoryStandIn(string DeviceInfo = "1.0;STANDIN;000001", int BatteryLevel = 4000)
        {
            _DeviceInfo = DeviceInfo;
            _BatteryLevel = BatteryLevel;

            int Master = posix_openpt(_O_RDWR | _O_NOCTTY);
            if ((Master < 0) || (grantpt(Master) != 0) || (unlockpt(Master) != 0))
            {
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            _PortName = Marshal.PtrToStringAnsi(ptsname(Master));
            _Master = new FileStream(new SafeFileHandle((IntPtr)Master, true), FileAccess.ReadWrite, 0);

            Thread Server = new Thread(Serve);
            Server.IsBackground = true;
            Server.Start();
        }

        /// <summary>
        /// The slave's path, such as /dev/pts/3: the port name for CFMS_Connect.
        /// </summary>
        public string PortName
        {
            get { return _PortName; }
        }

        /// <summary>
        /// Holds the notifications sent from now on and writes them just before the next answer,
        /// the way a reader busy with a swipe answers a command after it.
        /// </summary>
        public void HoldNotificationsUntilNextAnswer()
        {
            _HeldNotifications = new List<byte>();
        }

        public void InsertCard(byte[] ATR)
        {
            _CardATR = ATR;
        }

        public void RemoveCard()
        {
            _CardATR = null;
            _CardPowered = false;
        }

        /// <summary>
        /// Sends the raw stripe bits of a swipe of the card whose tracks CardText holds.
        /// </summary>
        public void Swipe(string CardText)
        {
            Send(0x10, 0xFD, 0x00, EncodeSwipe(CardText), true);
        }

        /// <summary>
        /// Sends the swipe as text, the way the reader does when it decodes by itself.
        /// </summary>
        public void SwipeText(string Text)
        {
            Send(0x10, 0xFE, 0x00, Encoding.ASCII.GetBytes(Text), true);
        }

        public void SendHIDData(byte[] HIDData)
        {
            Send(0x30, 0xFE, 0x00, HIDData, true);
        }

        /// <summary>
        /// Records the tracks of CardText (each from its start sentinel through its '?') the way
        /// the reader chip does: the '%' track in block 1, the ';' tracks in blocks 2 and 3 in
        /// order, each of 704 bits. A track is its characters, data bits least significant first
        /// and an odd parity bit, then its LRC, from the top of its block on.
        /// </summary>
        public static byte[] EncodeSwipe(string CardText)
        {
            byte[] CodedMSRData = new byte[3 * _TRACK_BLOCK_BITS / 8];
            int NextNumericBlock = 1;
            int Start = 0;

            while (Start < CardText.Length)
            {
                int End = CardText.IndexOf('?', Start);
                if (End < 0)
                {
                    break;
                }
                bool Alphanumeric = (CardText[Start] == '%');
                int DataBits = Alphanumeric ? 6 : 4;
                char Offset = Alphanumeric ? ' ' : '0';
                int Position = (Alphanumeric ? 0 : NextNumericBlock++) * _TRACK_BLOCK_BITS;
                int LRC = 0;

                for (int i = Start; i <= End; i++)
                {
                    LRC ^= CardText[i] - Offset;
                    Position = WriteCharacter(CodedMSRData, Position, CardText[i] - Offset, DataBits);
                }
                WriteCharacter(CodedMSRData, Position, LRC, DataBits);
                Start = End + 1;
            }

            return CodedMSRData;
        }

        /// <summary>
        /// Writes Value's data bits, least significant first, and an odd parity bit at bit
        /// Position (bit 0 is the top bit of byte 0). Returns the position after them.
        /// </summary>
        private static int WriteCharacter(byte[] CodedMSRData, int Position, int Value, int DataBits)
        {
            int Ones = 0;

            for (int Bit = 0; Bit <= DataBits; Bit++)
            {
                bool One = (Bit < DataBits) ? (((Value >> Bit) & 1) == 1) : ((Ones % 2) == 0);
                if (One)
                {
                    Ones++;
                    CodedMSRData[(Position + Bit) / 8] |= (byte)(0x80 >> ((Position + Bit) % 8));
                }
            }

            return Position + DataBits + 1;
        }

        /// <summary>
        /// The plain sum of Count bytes from Start on.
        /// </summary>
        private static int Checksum(byte[] Frame, int Start, int Count)
        {
            int Sum = 0;
            for (int i = Start; i < Start + Count; i++)
            {
                Sum += Frame[i];
            }
            return Sum;
        }

        /// <summary>
        /// Reads the port a chunk at a time and answers each whole frame in it: class, command,
        /// data length (MSB, LSB), data, checksum (MSB, LSB). What is left at a chunk's end is
        /// dropped. While asleep, a chunk only wakes it. While the port is closed a read fails,
        /// so it waits and reads again.
        /// </summary>
        private void Serve()
        {
            byte[] Chunk = new byte[4096];

            while (true)
            {
                int Count;
                try
                {
                    Count = _Master.Read(Chunk, 0, Chunk.Length);
                }
                catch (IOException)
                {
                    Thread.Sleep(20);
                    continue;
                }
                if (_Asleep)
                {
                    _Asleep = false;
                    continue;
                }

                int Start = 0;
                while (Start + 6 <= Count)
                {
                    int DataLength = (Chunk[Start + 2] * 0x0100) + Chunk[Start + 3];
                    int End = Start + 4 + DataLength;
                    if (End + 2 > Count)
                    {
                        break;
                    }
                    int Sum = Checksum(Chunk, Start, 4 + DataLength);
                    if ((Chunk[End] == (byte)(Sum >> 8)) && (Chunk[End + 1] == (byte)Sum))
                    {
                        Answer(Chunk[Start], Chunk[Start + 1], Chunk.Skip(Start + 4).Take(DataLength).ToArray());
                    }
                    Start = End + 2;
                }
            }
        }

        private void Answer(byte Class, byte Command, byte[] Data)
        {
            int Key = (Class << 8) | Command;
            byte[] NoData = new byte[0];

            switch (Key)
            {
                case 0x0000:
                    Send(Class, Command, 0x00, NoData);
                    break;
                case 0x0111:
                    Send(Class, Command, (byte)((_DeviceInfo != null) ? 0x00 : 0x01), Encoding.ASCII.GetBytes(_DeviceInfo ?? ""));
                    break;
                case 0x0110:
                    Send(Class, Command, (byte)((_BatteryLevel >= 0) ? 0x00 : 0x01), new byte[] { (byte)(_BatteryLevel >> 8), (byte)_BatteryLevel });
                    break;
                case 0x01F0:
                    Send(Class, Command, 0x00, NoData);
                    _Asleep = true;
                    break;
                case 0x2007:
                    Send(Class, Command, 0x00, new byte[] { (byte)((_CardATR != null) ? 0x01 : 0x00) });
                    break;
                case 0x2001:
                    byte[] ATR = _CardATR;
                    _CardPowered = (ATR != null);
                    Send(Class, Command, (byte)(_CardPowered ? 0x00 : 0x40), _CardPowered ? ATR : NoData);
                    break;
                case 0x2002:
                    _CardPowered = false;
                    Send(Class, Command, 0x00, NoData);
                    break;
                case 0x2003:
                    if (_CardPowered)
                    {
                        Send(Class, Command, 0x00, Data.Concat(new byte[] { 0x90, 0x00 }).ToArray());
                    }
                    else
                    {
                        Send(Class, Command, 0x40, NoData);
                    }
                    break;
                case 0x2004:
                    Send(Class, Command, 0x00, Data);
                    break;
                case 0x3003:
                    if (_States[0x3010] == 0x01)
                    {
                        Send(Class, Command, 0x00, Data);
                    }
                    else
                    {
                        Send(Class, Command, 0x01, NoData);
                    }
                    break;
                default:
                    if (_States.ContainsKey(Key) && (Data.Length == 1))
                    {
                        if (Data[0] <= 0x01)
                        {
                            _States[Key] = Data[0];
                        }
                        Send(Class, Command, (byte)((Data[0] <= 0x01) ? 0x00 : 0x01), NoData);
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes one frame: class, command, error code, data length (MSB, LSB), data, checksum.
        /// While notifications are held, a notification is kept and an answer goes out after them.
        /// </summary>
        private void Send(byte Class, byte Command, byte ErrorCode, byte[] Data, bool Notification = false)
        {
            byte[] Frame = new byte[Data.Length + 7];

            Frame[0] = Class;
            Frame[1] = Command;
            Frame[2] = ErrorCode;
            Frame[3] = (byte)(Data.Length >> 8);
            Frame[4] = (byte)Data.Length;
            Data.CopyTo(Frame, 5);
            int Sum = Checksum(Frame, 0, Frame.Length - 2);
            Frame[Frame.Length - 2] = (byte)(Sum >> 8);
            Frame[Frame.Length - 1] = (byte)Sum;

            lock (_Master)
            {
                if (_HeldNotifications != null)
                {
                    _HeldNotifications.AddRange(Frame);
                    if (Notification)
                    {
                        return;
                    }
                    Frame = _HeldNotifications.ToArray();
                    _HeldNotifications = null;
                }
                _Master.Write(Frame, 0, Frame.Length);
            }
        }

        /// <summary>
        /// Prints the port name, then takes one command a line: insert &lt;ATR hex&gt;, remove,
        /// swipe &lt;card text&gt;, swipetext &lt;text&gt;, hid &lt;hex&gt;, quit.
        /// </summary>
        public static void Main(string[] Args)
        {
            AccessoryStandIn StandIn = new AccessoryStandIn(
                (Args.Length > 0) ? Args[0] : "1.0;STANDIN;000001",
                (Args.Length > 1) ? int.Parse(Args[1]) : 4000);
            Console.WriteLine(StandIn.PortName);

            string Line;
            while (((Line = Console.ReadLine()) != null) && (Line != "quit"))
            {
                string[] Words = Line.Split(' ', 2);
                string Argument = (Words.Length > 1) ? Words[1] : "";
                switch (Words[0])
                {
                    case "insert":
                        StandIn.InsertCard(Convert.FromHexString(Argument.Replace(" ", "")));
                        break;
                    case "remove":
                        StandIn.RemoveCard();
                        break;
                    case "swipe":
                        StandIn.Swipe(Argument);
                        break;
                    case "swipetext":
                        StandIn.SwipeText(Argument);
                        break;
                    case "hid":
                        StandIn.SendHIDData(Convert.FromHexString(Argument.Replace(" ", "")));
                        break;
                }
            }
        }
    }
}
