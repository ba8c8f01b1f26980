/*
 * Runs SmartCardAndMSR against an AccessoryStandIn, which serves the accessory's frame protocol on
 * a pseudo-terminal, with the library opened on its PortName. Tests check both each call's Status
 * and the properties it fills. Card insertion, swipes and HID data are injected from the
 * AccessoryStandIn side. Notifications are awaited through a ManualResetEventSlim with a 5 s
 * limit, and tests disconnect when done.
 */
using System;
using System.Diagnostics;
using System.Threading;
using JalreNex.SmartCardAndMSR.Stubs;
using Xunit;
using Status = JalreNex.SmartCardAndMSR.SmartCardAndMSR.Status;

// One test at a time: with another test class run beside these, the first wake-up answer was
// seen to come after the library's first 100 ms wait, and a late answer races its retry on the
// port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalreNex.SmartCardAndMSR.Tests
{
    /// <summary>
    /// Runs the library through its serial port, each test against its own stand-in accessory.
    /// </summary>
    public class SmartCardAndMSRTests
    {
        /// <summary>
        /// Asserting the connect means a port that cannot be opened fails the test here rather than
        /// at a later call.
        /// </summary>
        private static SmartCardAndMSR Connect(AccessoryStandIn StandIn)
        {
            SmartCardAndMSR Accessory = new SmartCardAndMSR();
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.CFMS_Connect(StandIn.PortName));
            return Accessory;
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            SmartCardAndMSR Accessory = Connect(new AccessoryStandIn());
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.CFMS_Disconnect());
            // Once disconnected, a call reports STATUS_COM_NOT_OPEN_ERROR.
            Assert.Equal(Status.STATUS_COM_NOT_OPEN_ERROR, Accessory.CFMS_GetHostBatteryLevel());

            SmartCardAndMSR Unopened = new SmartCardAndMSR();
            // A port that does not exist gives STATUS_FAILED_TO_OPEN_COM_ERROR, and the test
            // expects CFMS_ModelNumber to carry text naming that port.
            Assert.Equal(Status.STATUS_FAILED_TO_OPEN_COM_ERROR, Unopened.CFMS_Connect("/dev/no-such-port"));
            Assert.Contains("/dev/no-such-port", Unopened.CFMS_ModelNumber);
        }

        [Fact]
        public void DeviceInfoWithMissingField()
        {
            // Device info is semicolon-separated firmware, model and serial; with only two fields,
            // the missing serial reads "?".
            SmartCardAndMSR Accessory = Connect(new AccessoryStandIn("2.5;MODEL-X"));
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.CFMS_GetDeviceInfo());
            Assert.Equal(new[] { "2.5", "MODEL-X", "?" }, new[] { Accessory.CFMS_FirmwareVersion, Accessory.CFMS_ModelNumber, Accessory.CFMS_SerialNumber });
            Accessory.CFMS_Disconnect();

            // With null device info the AccessoryStandIn answers with error code 0x01, which the
            // library reports as STATUS_UNKNOW_ERROR, leaving the firmware version at "?".
            SmartCardAndMSR Unread = Connect(new AccessoryStandIn(null));
            Assert.Equal(Status.STATUS_UNKNOW_ERROR, Unread.CFMS_GetDeviceInfo());
            Assert.Equal("?", Unread.CFMS_FirmwareVersion);
            Unread.CFMS_Disconnect();
        }

        [Fact]
        public void HostBatteryLevel()
        {
            // The level travels as two bytes, MSB then LSB: 0x12 and 0x34, rebuilt as 0x1234.
            SmartCardAndMSR Accessory = Connect(new AccessoryStandIn(BatteryLevel: 0x1234));
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.CFMS_GetHostBatteryLevel());
            Assert.Equal(0x1234, Accessory.CFMS_HostBatteryLevel);
            Accessory.CFMS_Disconnect();

            // A negative level makes the AccessoryStandIn answer with error 0x01 while its two
            // data bytes are still sent, and the level property stays 0.
            SmartCardAndMSR Unread = Connect(new AccessoryStandIn(BatteryLevel: -1));
            Assert.Equal(Status.STATUS_UNKNOW_ERROR, Unread.CFMS_GetHostBatteryLevel());
            Assert.Equal(0, Unread.CFMS_HostBatteryLevel);
            Unread.CFMS_Disconnect();
        }

        [Fact]
        public void DeepSleepTimesOutUntilWakeUp()
        {
            SmartCardAndMSR Accessory = Connect(new AccessoryStandIn());
            // The command wait is set to 100 ms, yet the timeout below is expected no sooner than
            // about 500 ms; only that lower bound is asserted.
            Accessory.CFMS_CommandTimeoutDelay = 100;
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.CFMS_DeepSleep());

            Stopwatch Waited = Stopwatch.StartNew();
            // While asleep, the AccessoryStandIn takes the next chunk it reads only as a wake-up
            // and answers nothing in it, so the chunk carrying this request gets no answer.
            Assert.Equal(Status.STATUS_COMMAND_TIMEOUT_ERROR, Accessory.CFMS_GetHostBatteryLevel());
            // The timer's clock is coarser than the stopwatch: allow it 20 ms under 500.
            Assert.True(Waited.ElapsedMilliseconds >= 480, "timed out after " + Waited.ElapsedMilliseconds + " ms");

            Assert.Equal(Status.STATUS_SUCCESS, Accessory.CFMS_WakeUp());
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.CFMS_GetHostBatteryLevel());
            Accessory.CFMS_Disconnect();
        }

        [Fact]
        public void SmartCardSession()
        {
            AccessoryStandIn StandIn = new AccessoryStandIn();
            SmartCardAndMSR Accessory = Connect(StandIn);
            byte[] ATR = { 0x3B, 0x02, 0x14, 0x50 };
            // InsertCard only sets the ATR the AccessoryStandIn holds; the library learns of it
            // through SC_GetCardPresence, which fills SC_CardPresence.
            StandIn.InsertCard(ATR);

            Assert.Equal(Status.STATUS_SUCCESS, Accessory.SC_GetCardPresence());
            Assert.True(Accessory.SC_CardPresence);
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.SC_PowerOn(0x00));
            Assert.Equal(ATR, Accessory.SC_ATR);
            // A powered card answers with the APDU echoed and 0x90 0x00 appended.
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.SC_SendAPDUCommand(new byte[] { 0x00, 0xA4, 0x04, 0x00 }));
            Assert.Equal(new byte[] { 0x00, 0xA4, 0x04, 0x00, 0x90, 0x00 }, Accessory.SC_APDUResponse);
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.SC_PowerOff());

            StandIn.RemoveCard();
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.SC_GetCardPresence());
            Assert.False(Accessory.SC_CardPresence);
            // With no card, power-on is answered with error 0x40: the library returns
            // STATUS_SC_ERROR, keeps the code in SC_Error and leaves SC_ATR empty.
            Assert.Equal(Status.STATUS_SC_ERROR, Accessory.SC_PowerOn(0x00));
            Assert.Equal(0x40, Accessory.SC_Error);
            Assert.Empty(Accessory.SC_ATR);
            Accessory.CFMS_Disconnect();
        }

        [Fact]
        public void ALPARCommand()
        {
            SmartCardAndMSR Accessory = Connect(new AccessoryStandIn());
            // The AccessoryStandIn echoes the frame's data, so the response 0x50 0x01 0x02 shows
            // the command byte is sent ahead of the data bytes.
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.SC_SendALPARCommand(0x50, new byte[] { 0x01, 0x02 }));
            Assert.Equal(new byte[] { 0x50, 0x01, 0x02 }, Accessory.SC_ALPARResponse);
            Accessory.CFMS_Disconnect();
        }

        [Fact]
        public void ReaderPowerAndLines()
        {
            SmartCardAndMSR Accessory = Connect(new AccessoryStandIn());
            Func<byte, Status>[] Setters =
            {
                Accessory.SC_SetSCReaderPower, Accessory.MSR_SetMSRReaderPower, Accessory.HID_SetHIDReaderPower,
                Accessory.FP_SetFPReaderPower, Accessory.HID_SetnHoldLine, Accessory.HID_SetnResetLine,
                Accessory.FP_SetFPReaderWakeUpLine,
            };
            // Each setter maps to one reader power or line state: 0x01 is kept and answered with
            // code 0x00, while 0x02 is refused with 0x01 and reported as STATUS_UNKNOW_ERROR.
            foreach (Func<byte, Status> Setter in Setters)
            {
                Assert.Equal(Status.STATUS_SUCCESS, Setter(0x01));
                Assert.Equal(Status.STATUS_UNKNOW_ERROR, Setter(0x02));
            }
            Accessory.CFMS_Disconnect();
        }

        [Fact]
        public void HIDCommand()
        {
            SmartCardAndMSR Accessory = Connect(new AccessoryStandIn());
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.HID_SendCommand(new byte[] { 0x01, 0x02, 0x03 }));
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, Accessory.HID_CommandResponse);

            // With HID reader power off, the AccessoryStandIn answers HID commands with error
            // 0x01, and the test expects the library to report STATUS_COMMAND_TIMEOUT_ERROR for
            // it.
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.HID_SetHIDReaderPower(0x00));
            Assert.Equal(Status.STATUS_COMMAND_TIMEOUT_ERROR, Accessory.HID_SendCommand(new byte[] { 0x01 }));
            Accessory.CFMS_Disconnect();
        }

        [Fact]
        public void HIDDataNotification()
        {
            AccessoryStandIn StandIn = new AccessoryStandIn();
            SmartCardAndMSR Accessory = Connect(StandIn);
            ManualResetEventSlim Received = new ManualResetEventSlim();
            byte[] Payload = null;
            // Payload is written before Set, so once Wait returns true it holds the notification's
            // data.
            Accessory.HID_DataReceived += (Sender, Data) => { Payload = Data.HID_Data; Received.Set(); };

            StandIn.SendHIDData(new byte[] { 0x00, 0x7F, 0xFF });
            Assert.True(Received.Wait(5000));
            Assert.Equal(new byte[] { 0x00, 0x7F, 0xFF }, Payload);

            // Sent while a HID command waits: raised, and the command still gets its own answer.
            Received.Reset();
            // The held HID frame is written in the same write as the next command's answer, just
            // ahead of it.
            StandIn.HoldNotificationsUntilNextAnswer();
            StandIn.SendHIDData(new byte[] { 0x42 });
            Assert.Equal(Status.STATUS_SUCCESS, Accessory.HID_SendCommand(new byte[] { 0x01, 0x02 }));
            Assert.Equal(new byte[] { 0x01, 0x02 }, Accessory.HID_CommandResponse);
            Assert.True(Received.Wait(5000));
            Assert.Equal(new byte[] { 0x42 }, Payload);
            Accessory.CFMS_Disconnect();
        }

        [Fact]
        public void DisconnectFromNotificationHandler()
        {
            // The port closes while the receive loop that raised the event is still running.
            AccessoryStandIn StandIn = new AccessoryStandIn();
            SmartCardAndMSR Accessory = Connect(StandIn);
            ManualResetEventSlim Received = new ManualResetEventSlim();
            Accessory.HID_DataReceived += (Sender, Data) => { Accessory.CFMS_Disconnect(); Received.Set(); };

            StandIn.SendHIDData(new byte[] { 0x01 });
            Assert.True(Received.Wait(5000));
            // After the disconnect inside the handler, a command reports
            // STATUS_COM_NOT_OPEN_ERROR.
            Assert.Equal(Status.STATUS_COM_NOT_OPEN_ERROR, Accessory.HID_SendCommand(new byte[] { 0x01 }));
        }

        [Fact]
        public void SwipeRawStripeBits()
        {
            // The card text holds a '%' track then a ';' track, which EncodeSwipe puts in blocks 1
            // and 2; the test expects the decoded tracks back concatenated in that order.
            string Card = "%B4111111111111111^DOE/JANE^2812101?;4111111111111111=2812101?";
            Assert.Equal(Card, SwipeAndWait((StandIn, Accessory) => StandIn.Swipe(Card)));
        }

        [Fact]
        public void SwipeText()
        {
            // Notification 0xFE carries the swipe as ASCII text, which the event is expected to
            // pass on unchanged.
            Assert.Equal("%B5500^ROE/RICHARD^2901?", SwipeAndWait((StandIn, Accessory) => StandIn.SwipeText("%B5500^ROE/RICHARD^2901?")));

            // Swiped while a command waits: raised, and the command still gets its own answer.
            Assert.Equal("%B5500?", SwipeAndWait((StandIn, Accessory) =>
            {
                StandIn.HoldNotificationsUntilNextAnswer();
                StandIn.SwipeText("%B5500?");
                // The ALPAR answer must still reach this command although the held swipe frame
                // arrives first.
                Assert.Equal(Status.STATUS_SUCCESS, Accessory.SC_SendALPARCommand(0x50, new byte[] { 0x01 }));
                Assert.Equal(new byte[] { 0x50, 0x01 }, Accessory.SC_ALPARResponse);
            }));
        }

        /// <summary>
        /// Swipes on a connected stand-in and returns the MSR_DataReceived text, trailing zero
        /// bytes trimmed.
        /// </summary>
        private static string SwipeAndWait(Action<AccessoryStandIn, SmartCardAndMSR> Swipe)
        {
            AccessoryStandIn StandIn = new AccessoryStandIn();
            SmartCardAndMSR Accessory = Connect(StandIn);
            ManualResetEventSlim Received = new ManualResetEventSlim();
            string Text = null;
            Accessory.MSR_DataReceived += (Sender, Data) => { Text = Data.MSR_Data; Received.Set(); };

            Swipe(StandIn, Accessory);
            Assert.True(Received.Wait(5000));
            Accessory.CFMS_Disconnect();
            return Text.TrimEnd('\0');
        }
    }
}
