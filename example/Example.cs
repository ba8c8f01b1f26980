/*
 * Connects to the accessory on the serial port named by the first argument and prints the Status
 * of each call next to the properties that call fills. It runs a power-on, SELECT and power-off
 * session only when a card was reported present. It then prints swipes and HID data as they arrive
 * until Enter is pressed, and disconnects.
 */
using System;

namespace JalreNex.SmartCardAndMSR.Example
{
    /// <summary>
    /// Uses the library as a caller would: dotnet run --project example -- &lt;port&gt;
    /// </summary>
    public class Example
    {
        public static void Main(string[] Args)
        {
            SmartCardAndMSR Accessory = new SmartCardAndMSR();

            Console.WriteLine("Connect: " + Accessory.CFMS_Connect(Args[0]));
            // Concatenation evaluates left to right, so each call runs before the properties it
            // fills are read on the same line.
            Console.WriteLine("Device info: " + Accessory.CFMS_GetDeviceInfo() + " firmware " + Accessory.CFMS_FirmwareVersion + ", model " + Accessory.CFMS_ModelNumber + ", serial " + Accessory.CFMS_SerialNumber);
            Console.WriteLine("Battery: " + Accessory.CFMS_GetHostBatteryLevel() + " " + Accessory.CFMS_HostBatteryLevel);
            Console.WriteLine("Card presence: " + Accessory.SC_GetCardPresence() + " " + Accessory.SC_CardPresence);
            if (Accessory.SC_CardPresence)
            {
                Console.WriteLine("Power on: " + Accessory.SC_PowerOn(0x00) + " ATR " + Convert.ToHexString(Accessory.SC_ATR));
                byte[] SelectAPDU = { 0x00, 0xA4, 0x04, 0x00, 0x07, 0xA0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10, 0x00 };
                Console.WriteLine("SELECT: " + Accessory.SC_SendAPDUCommand(SelectAPDU) + " answer " + Convert.ToHexString(Accessory.SC_APDUResponse));
                Console.WriteLine("Power off: " + Accessory.SC_PowerOff());
            }

            // These handlers are added only after the card session; TrimEnd drops the zero bytes
            // that can follow the swipe text.
            Accessory.MSR_DataReceived += (Sender, Swipe) => Console.WriteLine("MSR: " + Swipe.MSR_Data.TrimEnd('\0'));
            Accessory.HID_DataReceived += (Sender, HIDData) => Console.WriteLine("HID: " + Convert.ToHexString(HIDData.HID_Data));
            Console.WriteLine("Swipe a card or send HID data; Enter ends.");
            Console.ReadLine();
            Accessory.CFMS_Disconnect();
        }
    }
}
