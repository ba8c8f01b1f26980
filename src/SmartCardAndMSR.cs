/*
 * Drives a device over a serial port with a binary packet protocol. Each public command method
 * builds a packet of class byte, command byte, two-byte big-endian length and payload, and passes
 * it to SendCommand. SendCommand appends a two-byte checksum, writes the packet and polls until
 * the answer arrives or a timer fires. On the port's receive thread, _serialPort_DataReceived
 * assembles packets into one shared buffer, stores the matching answer in fields read back through
 * properties, and raises MSR_DataReceived or HID_DataReceived for notifications. The SerialPort
 * object is the lock for draining, parsing and closing, and CFMS_Connect must open the port before
 * any command.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace JalreNex.SmartCardAndMSR
{
    public class SmartCardAndMSR
    {
        /// <summary>
        /// Size of the single receive buffer. A longer packet makes the write index wrap back to 0
        /// in the receive handler, so the largest packet kept whole is 2799 bytes.
        /// </summary>
        private const int arrAnswerBufferSize = 2800;

        /// <summary>
        /// Byte offsets into a received packet: class, command, error code, data length as high
        /// then low byte, then data, with two checksum bytes after the data. Sent packets carry no
        /// error byte, so there the length sits at offsets 2 and 3 and data starts at 4.
        /// </summary>
        private const byte _PACKET_CLASS = 0;
        private const byte _PACKET_COMMAND = 1;
        private const byte _PACKET_ERROR_CODE = 2;
        private const byte _PACKET_DATA_LENGTH_MSB = 3;
        private const byte _PACKET_DATA_LENGTH_LSB = 4;
        private const byte _PACKET_DATA_START = 5;

        /// <summary>
        /// Class bytes go first in a packet and command bytes second. A command value has meaning
        /// only together with its class, so values such as 0x10 recur across classes, and the
        /// receive handler always switches on class before command.
        /// </summary>
        private const byte _CMD_CLASS_PIC_WakeUp = 0x00;
        private const byte _CMD_CLASS_PIC = 0x01;
        private const byte _CMD_CLASS_PIC_UNKNOWN_CLASS_OR_COMMAND = 0xEE;
        /// <summary>
        /// Though named as a class, this value is sent and matched as the command byte under class
        /// 0x01, as CFMS_DeepSleep shows.
        /// </summary>
        private const byte _CMD_CLASS_PIC_GoToDeepSleep = 0xF0;

        private const byte _CMD_CLASS_PIC_WakeUp_WakeUp = 0x00;
        private const byte _CMD_CLASS_PIC_GetDeviceInfo = 0x11;
        private const byte _CMD_CLASS_PIC_GetVBat = 0x10;

        /// <summary>
        /// Command byte under class 0x01; its answer reports only success or STATUS_UNKNOW_ERROR.
        /// </summary>
        private const byte _CMD_PIC_Update_Firmware = 0xAA;

        private const byte _CMD_CLASS_MSR = 0x10;
        private const byte _CMD_MSR_SET_READER_POWER = 0x10;
        /// <summary>
        /// These two command values under class 0x10 mark notifications, which the device sends
        /// unasked; the receive handler dispatches them whatever command is awaited.
        /// </summary>
        private const byte _CMD_CLASS_MSR_Notification_MSRSPIDataReceived = 0xFD;
        private const byte _CMD_CLASS_MSR_Notification_MSRDataReceived = 0xFE;

        private const byte _CMD_CLASS_SMART_CARD = 0x20;
        private const byte _CMD_CLASS_SC_POWER_ON = 0x01;
        private const byte _CMD_CLASS_SC_POWER_OFF = 0x02;
        private const byte _CMD_CLASS_SMART_CARD_SEND_APDU_COMMAND = 0x03;
        private const byte _CMD_CLASS_SMART_CARD_SEND_ALPAR_COMMAND = 0x04;
        private const byte _CMD_CLASS_SMARTCARD_SET_SMARTCARD_SPEED = 0x05;
        private const byte _CMD_CLASS_SC_GET_SMART_CARD_READER_STATUS = 0x06;
        private const byte _CMD_CLASS_GET_SMART_CARD_PRESENCE = 0x07;

        /// <summary>
        /// The reader-power commands share the value 0x10 in every class that has one; only the
        /// class byte tells them apart.
        /// </summary>
        private const byte _CMD_SC_SET_READER_POWER = 0x10;

        private const byte _CMD_CLASS_HID = 0x30;
        private const byte _CMD_HID_SET_NRESET_LINE = 0x02;
        private const byte _CMD_HID_SEND_COMMAND = 0x03;
        private const byte _CMD_HID_SET_NHOLD_LINE = 0x04;
        private const byte _CMD_HID_SET_READER_POWER = 0x10;
        /// <summary>
        /// HID notification command; like the MSR ones it is dispatched without ending a command's
        /// wait.
        /// </summary>
        private const byte _CMD_HID_NOTIFICATION_DATA_RECEIVED = 0xFE;

        private const byte _ACC_CLASS_FP_COLUMBO = 0x40;
        private const byte _CMD_FP_COLUMBO_SET_WAKEUP_LINE = 0x02;
        private const byte _CMD_FP_COLUMBO_SET_READER_POWER = 0x10;

        /// <summary>
        /// Class and command bytes of the SP cabinet. The receive handler has no case for this
        /// class, so an answer matching it would end in STATUS_UNSUPPORTED_COMMAND.
        /// </summary>
        private const byte ACC_CLASS_SP_CABINET = 0x70;
        private const byte CMD_SPC_SET_DOOR_1 = 0x01;
        private const byte CMD_SPC_SET_DOOR_2 = 0x02;
        private const byte CMD_SPC_NOTIFICATION_DOOR_OPEN = 0xFE;

        /// <summary>
        /// Timeout in milliseconds for every public command except the wake-up retries, which pass
        /// their own. The property setter raises values below 500 to 500; this initial value is
        /// 1500.
        /// </summary>
        private int _TimeoutDelay = 1500;

        /// <summary>
        /// Firmware version, model number and serial number, in that order, as the three properties
        /// read them. A device-info answer replaces the array with its split result, which may hold
        /// more than three entries.
        /// </summary>
        private string[] _CFMS_DeviceInfo = { "", "", "" };
        private int _CFMS_HostBatteryLevel = 0;
        /// <summary>
        /// Result of the last command. It is written by SendCommand and by the receive handler on
        /// the port's thread, and SendCommand returns whatever value it holds when the wait ends.
        /// </summary>
        private Status _CommandStatus = Status.STATUS_SUCCESS;

        /// <summary>
        /// Work buffers for the MSR SPI notification. Up to 264 payload bytes are copied into the
        /// first, and the decoder fills the second; both are cleared before each such notification.
        /// </summary>
        private byte[] _CodedMSRData = new byte[264];
        private byte[] _DecodedMSRData = new byte[300];

        /// <summary>
        /// Raised on the serial port's receive thread while the handler holds the port lock, so a
        /// subscriber that blocks also blocks further reading and the drain step of every
        /// SendCommand.
        /// </summary>
        public event EventHandler<MSRDataEventArgs> MSR_DataReceived;

        /// <summary>
        /// Smart card results filled from answers. The array fields are resized to the answer's
        /// data length and handed out by their properties as the same array, with no copy.
        /// _SC_Error holds the device's error byte when a smart card answer fails, else 0.
        /// </summary>
        private byte[] _SC_ATR = { 0x00 };
        private byte[] _SC_APDUResponse = { 0x00 };
        private byte[] _SC_ALPARResponse = { 0x00 };
        private bool _SC_CardPresence = false;
        private int _SC_Error = 0x00;

        /// <summary>
        /// Payload of the last HID send-command answer, resized to its data length; the event below
        /// carries HID notification payloads instead.
        /// </summary>
        private byte[] _HID_CommandResponse = { 0x00 };
        private Status _HID_Status = Status.STATUS_SUCCESS;
        public event EventHandler<HIDDataEventArgs> HID_DataReceived;


        /// <summary>
        /// The three device-info properties read slots 0, 1 and 2. Each shows "?" from the start of
        /// CFMS_GetDeviceInfo until a successful answer fills it, and slot 1 also takes the
        /// exception text when CFMS_Connect fails.
        /// </summary>
        public string CFMS_FirmwareVersion
        {
            get { return _CFMS_DeviceInfo[0]; }
        }
        public string CFMS_ModelNumber
        {
            get { return _CFMS_DeviceInfo[1]; }
        }
        public string CFMS_SerialNumber
        {
            get { return _CFMS_DeviceInfo[2]; }
        }
        /// <summary>
        /// Example: setting 200 stores 500, and setting 2000 stores 2000; commands sent afterwards
        /// use the stored value as their timeout.
        /// </summary>
        public int CFMS_CommandTimeoutDelay
        {
            get { return _TimeoutDelay; }
            set { _TimeoutDelay = value; if (_TimeoutDelay < 500) { _TimeoutDelay = 500; } }
        }

        /// <summary>
        /// Raw two-byte value from the last battery answer, high byte first.
        /// CFMS_GetHostBatteryLevel resets it to 0 before sending, so it stays 0 after a timeout or
        /// failure.
        /// </summary>
        public int CFMS_HostBatteryLevel
        {
            get { return _CFMS_HostBatteryLevel; }
        }
        /// <summary>
        /// Same value as the last command method returned, unless a later answer, a presence query
        /// or CFMS_Connect has changed it since.
        /// </summary>
        public Status CFMS_CommandStatus
        {
            get { return _CommandStatus; }
        }

        /// <summary>
        /// Emptied when SC_PowerOn or SC_PowerOff starts, and filled with the data of a successful
        /// power-on answer.
        /// </summary>
        public byte[] SC_ATR
        {
            get { return _SC_ATR; }
        }
        public byte[] SC_APDUResponse
        {
            get { return _SC_APDUResponse; }
        }
        public byte[] SC_ALPARResponse
        {
            get { return _SC_ALPARResponse; }
        }
        /// <summary>
        /// Set only by a successful card-presence answer; a failed or timed-out query leaves the
        /// previous value in place.
        /// </summary>
        public bool SC_CardPresence
        {
            get { return _SC_CardPresence; }
        }
        /// <summary>
        /// Error byte from the last failed smart card answer. It is 0 after success, because every
        /// smart card answer resets it first.
        /// </summary>
        public int SC_Error
        {
            get { return _SC_Error; }
        }
        public Status HID_Status
        {
            get { return _HID_Status; }
        }
        public byte[] HID_CommandResponse
        {
            get { return _HID_CommandResponse; }
        }
        /// <summary>
        /// Closes the port if open, then sets 115200 baud, 8 data bits, no parity, one stop bit and
        /// no handshake. It opens the port under the given name and sends the wake-up sequence. The
        /// returned status is that of the wake-up, or STATUS_FAILED_TO_OPEN_COM_ERROR when opening
        /// throws or leaves the port closed.
        /// </summary>
        public Status CFMS_Connect(string COMPortName)
        {
            try
            {
                if (_serialPort.IsOpen == true)
                {
                    lock (_serialPort)
                    _serialPort.Close();
                }
                _serialPort.BaudRate = 115200;
                _serialPort.DataBits = 8;
                _serialPort.Handshake = Handshake.None;
                _serialPort.Parity = Parity.None;
                _serialPort.PortName = COMPortName;
                _serialPort.StopBits = StopBits.One;

                // The handler is attached before Open so that no byte arriving right after opening
                // is missed, and once only, however often the port is connected.
                _serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                _serialPort.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);

                // SerialPort.Open throws for a missing or busy port; the catch below turns that
                // into a status.
                _serialPort.Open();

                if (_serialPort.IsOpen)
                {
                    // CFMS_WakeUp goes through SendCommand, so the port must already be open here;
                    // the in-progress flag is cleared afterwards so later commands start from 0.
                    _CommandStatus = CFMS_WakeUp();
                    _Command_In_Progress = 0;
                }
                else
                {
                    // Open returning without an exception but leaving the port closed also gives
                    // this status.
                    _CommandStatus = Status.STATUS_FAILED_TO_OPEN_COM_ERROR;
                }
            }
            catch (Exception ex)
            {
                _Command_In_Progress = 0;
                // The exception text goes into slot 1, so CFMS_ModelNumber returns it after a
                // failed connect.
                _CFMS_DeviceInfo[1] = ex.ToString();
                _CommandStatus = Status.STATUS_FAILED_TO_OPEN_COM_ERROR;
            }

            return _CommandStatus;
        }


        /// <summary>
        /// Closes the port under the lock so no receive pass is mid-read. It returns STATUS_SUCCESS
        /// in every case, including when the port was not open.
        /// </summary>
        public Status CFMS_Disconnect()
        {
            if (_serialPort.IsOpen)
            {
                lock (_serialPort)
                _serialPort.Close();
            }

            return Status.STATUS_SUCCESS;
        }

        /// <summary>
        /// The one port of this instance. The object also serves as the lock shared by the receive
        /// handler, SendCommand, CFMS_Connect and CFMS_Disconnect.
        /// </summary>
        private SerialPort _serialPort = new SerialPort();

        /// <summary>
        /// Class and command of the packet being waited for. Only a received packet with the same
        /// two bytes completes the wait; beside it, only notifications are dispatched.
        /// </summary>
        private byte[] _arrSentCommandPacket = { 0x00, 0x00 };
        /// <summary>
        /// Holds one packet at a time. The receive handler writes each byte at
        /// _AnswerOrNotificationIndex and decodes in place, and SendCommand zeroes the first six
        /// bytes before each send.
        /// </summary>
        private byte[] _arrAnswerOrNotification = new byte[arrAnswerBufferSize];

        /// <summary>
        /// Runs on the SerialPort's thread whenever bytes arrive. It reads one byte at a time and
        /// fixes the expected packet length once the header is in. When that length is reached, it
        /// decodes the packet by class and command into the result fields or raises an event, then
        /// resets the index for the next packet.
        /// </summary>
        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Held while bytes are read and parsed, so that SendCommand never drains the port or
            // resets the parse state, and the port is never closed, at the same time. Reading stops
            // once the port is closed, also by a caller's event handler on this thread.
            lock (_serialPort)
            while (_serialPort.IsOpen && _serialPort.BytesToRead > 0)
            {

                // A new packet starts with an expected length of 7, the five header bytes plus two
                // checksum bytes; the data length is added once the header is complete.
                if (_AnswerOrNotificationIndex == 0)
                {
                    _AnswerOrNotificationLength = _PACKET_DATA_START + 2;
                }

                // The index restarts at 0 before it could reach the buffer end, so writes stay
                // within the 2800 bytes; a longer packet overwrites its own start.
                if (_AnswerOrNotificationIndex >= arrAnswerBufferSize - 1)
                {
                    _AnswerOrNotificationIndex = 0;
                }

                _arrAnswerOrNotification[_AnswerOrNotificationIndex++] = (byte)_serialPort.ReadByte();

                if (_AnswerOrNotificationIndex == 4)
                {
                    // A notification can come while a command waits for its answer
                    // Example: an MSR has been swiped when a SmartCard command sent by the user is not answered -> this is possible since the emitter is busy
                    // with the MSR notification so not checking the answer immediately
                    // A notification is dispatched whatever is expected, and the command keeps waiting for its own answer.
                    _NotificationInProgress = false;
                    // The flag is decided once per packet, when the fourth byte has been read, so
                    // it holds until that packet ends.
                    if ((_arrAnswerOrNotification[_PACKET_CLASS] == _CMD_CLASS_MSR) && ((_arrAnswerOrNotification[_PACKET_COMMAND] == _CMD_CLASS_MSR_Notification_MSRSPIDataReceived) ||
                                                                         (_arrAnswerOrNotification[_PACKET_COMMAND] == _CMD_CLASS_MSR_Notification_MSRDataReceived)
                                                                        )
                        )
                    {
                        _NotificationInProgress = true;
                    }

                    // The HID notification has the class of the HID commands, but its own command
                    if ((_arrAnswerOrNotification[_PACKET_CLASS] == _CMD_CLASS_HID) && ((_arrAnswerOrNotification[_PACKET_COMMAND] == _CMD_HID_NOTIFICATION_DATA_RECEIVED)
                                                                        )
                        )
                    {
                        _NotificationInProgress = true;
                    }
                }

                if (_AnswerOrNotificationIndex == _PACKET_DATA_START)
                {
                    // Example: length bytes 0x01 and 0x02 give 0x0102 = 258 data bytes, so the
                    // packet ends at 7 + 258 = 265 bytes; length bytes 0x00 0x00 leave it at 7.
                    _AnswerOrNotificationLength += (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB];
                }

                // A packet whose length is reached but whose class or command differs, and which is
                // no notification, is not dispatched: it is dropped and the next byte starts a packet.
                if ((_AnswerOrNotificationLength == _AnswerOrNotificationIndex) && (_NotificationInProgress ||
                    ((_arrAnswerOrNotification[_PACKET_CLASS] == _arrSentCommandPacket[_PACKET_CLASS]) &&
                    (_arrAnswerOrNotification[_PACKET_COMMAND] == _arrSentCommandPacket[_PACKET_COMMAND])))
                    )
                {// All packet received - Force buffer clearing

                    // Only a notification or the awaited answer gets here, so the default branches
                    // are reached when the sent class or command has no case below.
                    switch (_arrAnswerOrNotification[_PACKET_CLASS])
                    {
                        case _CMD_CLASS_PIC_WakeUp:
                            switch (_arrAnswerOrNotification[_PACKET_COMMAND])
                            {
                                case _CMD_CLASS_PIC_WakeUp_WakeUp:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_WAKE_UP_ERROR;
                                    }
                                    break;
                                default:
                                    _CommandStatus = Status.STATUS_UNSUPPORTED_COMMAND;
                                    break;
                            }
                            break;

                        case _CMD_CLASS_PIC:
                            switch (_arrAnswerOrNotification[_PACKET_COMMAND])
                            {
                                case _CMD_CLASS_PIC_GetDeviceInfo:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        // The payload is decoded with Encoding.Default and split
                                        // at ';'. Example: "1.2;M;S" fills all three slots in
                                        // order.
                                        _CFMS_DeviceInfo = Encoding.Default.GetString(_arrAnswerOrNotification, _PACKET_DATA_START, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]).Split(';');
                                        // Example: "1.2;M" splits into two parts, and the resize
                                        // appends a null third slot, which becomes "?". With three
                                        // or more parts nothing is replaced, so an empty part
                                        // stays empty.
                                        if (_CFMS_DeviceInfo.Count() < 3)
                                        {
                                            Array.Resize(ref _CFMS_DeviceInfo, 3);
                                            if (String.IsNullOrEmpty(_CFMS_DeviceInfo[0]) == true)
                                            {
                                                _CFMS_DeviceInfo[0] = "?";
                                            }
                                            if (String.IsNullOrEmpty(_CFMS_DeviceInfo[1]) == true)
                                            {
                                                _CFMS_DeviceInfo[1] = "?";
                                            }
                                            if (String.IsNullOrEmpty(_CFMS_DeviceInfo[2]) == true)
                                            {
                                                _CFMS_DeviceInfo[2] = "?";
                                            }
                                        }
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                case _CMD_CLASS_PIC_GetVBat:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                        // The first two data bytes form the level, high byte
                                        // first. Example: 0x0F and 0xA0 give 0x0FA0 = 4000.
                                        _CFMS_HostBatteryLevel = (_arrAnswerOrNotification[_PACKET_DATA_START + 0] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_START + 1];
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                case _CMD_CLASS_PIC_GoToDeepSleep:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_GOTO_SLEEP_ERROR;
                                    }
                                    break;
                                case _CMD_PIC_Update_Firmware:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                default:
                                    _CommandStatus = Status.STATUS_UNSUPPORTED_COMMAND;
                                    break;
                            }
                            break;

                        case _CMD_CLASS_MSR:
                            switch (_arrAnswerOrNotification[_PACKET_COMMAND])
                            {
                                case _CMD_CLASS_MSR_Notification_MSRSPIDataReceived:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        // Nothing is copied or decoded when no handler is
                                        // subscribed, and a nonzero error byte drops the
                                        // notification without any status change.
                                        if (MSR_DataReceived != null)
                                        {
                                            Array.Clear(_CodedMSRData, 0, _CodedMSRData.Length);
                                            Array.Clear(_DecodedMSRData, 0, _DecodedMSRData.Length);
                                            // The payload, capped at the 264-byte work buffer, is
                                            // passed to MSRDecoder.decodeMSR, which writes through
                                            // its ref parameter into _DecodedMSRData.
                                            int CodedMSRDataLength = Math.Min((_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB], _CodedMSRData.Length);
                                            Array.Copy(_arrAnswerOrNotification, _PACKET_DATA_START, _CodedMSRData, 0, CodedMSRDataLength);
                                            MSRDecoder MSR_Decoder = new MSRDecoder();
                                            MSR_Decoder.decodeMSR(_CodedMSRData, ref _DecodedMSRData);
                                            // The event is raised only when the first two decoded
                                            // bytes are both nonzero; the string is then built
                                            // from all 300 bytes of the decoded buffer.
                                            if ((_DecodedMSRData[0] != 0) && (_DecodedMSRData[1] != 0))
                                            {
                                                MSR_DataReceived(this, new MSRDataEventArgs(Encoding.Default.GetString(_DecodedMSRData, 0, _DecodedMSRData.Length)));
                                            }
                                        }
                                    }
                                    break;
                                case _CMD_CLASS_MSR_Notification_MSRDataReceived:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        if (MSR_DataReceived != null)
                                        {
                                            // No decoder runs for this notification: the payload
                                            // bytes, as many as the length field gives, become the
                                            // event string through Encoding.Default.
                                            MSR_DataReceived(this, new MSRDataEventArgs(Encoding.Default.GetString(_arrAnswerOrNotification, _PACKET_DATA_START, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB])));
                                        }
                                    }
                                    break;
                                case _CMD_MSR_SET_READER_POWER:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                default:
                                    _CommandStatus = Status.STATUS_UNSUPPORTED_COMMAND;
                                    break;
                            }
                            break;

                        case _CMD_CLASS_SMART_CARD:
                            {
                                // Every answer of this class clears the error first; only the
                                // failing branches below set it again from the error byte.
                                _SC_Error = 0x00;
                                switch (_arrAnswerOrNotification[_PACKET_COMMAND])
                                {
                                    case _CMD_CLASS_SC_POWER_ON:
                                        if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                        {
                                            // The ATR takes exactly the data length. Example:
                                            // length bytes 0x00 0x0B yield an 11-byte array copied
                                            // from offset 5.
                                            Array.Resize(ref _SC_ATR, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]);
                                            Array.Copy(_arrAnswerOrNotification, _PACKET_DATA_START, _SC_ATR, 0, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]);
                                            _CommandStatus = Status.STATUS_SUCCESS;
                                        }
                                        else
                                        {
                                            _CommandStatus = Status.STATUS_SC_ERROR;
                                            // The device's error byte is kept for SC_Error, while
                                            // the status stays the general STATUS_SC_ERROR.
                                            _SC_Error = _arrAnswerOrNotification[_PACKET_ERROR_CODE];
                                        }
                                        break;
                                    case _CMD_CLASS_SC_POWER_OFF:
                                        if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                        {
                                            _CommandStatus = Status.STATUS_SUCCESS;
                                        }
                                        else
                                        {
                                            _CommandStatus = Status.STATUS_SC_ERROR;
                                            _SC_Error = _arrAnswerOrNotification[_PACKET_ERROR_CODE];
                                        }
                                        break;
                                    case _CMD_CLASS_GET_SMART_CARD_PRESENCE:
                                        if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                        {
                                            _CommandStatus = Status.STATUS_SUCCESS;
                                            // Data byte 0x01 means present; 0x00 and every other
                                            // value mean absent.
                                            switch (_arrAnswerOrNotification[_PACKET_DATA_START])
                                            {
                                                case 0x00:
                                                    _SC_CardPresence = false;
                                                    break;
                                                case 0x01:
                                                    _SC_CardPresence = true;
                                                    break;
                                                default:
                                                    _SC_CardPresence = false;
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            _CommandStatus = Status.STATUS_SC_ERROR;
                                            _SC_Error = _arrAnswerOrNotification[_PACKET_ERROR_CODE];
                                        }
                                        break;
                                    case _CMD_CLASS_SMART_CARD_SEND_APDU_COMMAND:
                                        if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                        {
                                            _CommandStatus = Status.STATUS_SUCCESS;
                                            // The response array is resized to the data length and
                                            // filled from offset 5, as for the ATR; a length of 0
                                            // leaves it empty.
                                            Array.Resize(ref _SC_APDUResponse, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]);
                                            Array.Copy(_arrAnswerOrNotification, _PACKET_DATA_START, _SC_APDUResponse, 0, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]);
                                        }
                                        else
                                        {
                                            _CommandStatus = Status.STATUS_SC_ERROR;
                                            _SC_Error = _arrAnswerOrNotification[_PACKET_ERROR_CODE];
                                        }
                                        break;
                                    case _CMD_CLASS_SMART_CARD_SEND_ALPAR_COMMAND:
                                        if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                        {
                                            _CommandStatus = Status.STATUS_SUCCESS;
                                            // Same handling as the APDU answer, into the ALPAR
                                            // buffer.
                                            Array.Resize(ref _SC_ALPARResponse, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]);
                                            Array.Copy(_arrAnswerOrNotification, _PACKET_DATA_START, _SC_ALPARResponse, 0, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]);
                                        }
                                        else
                                        {
                                            _CommandStatus = Status.STATUS_SC_ERROR;
                                            _SC_Error = _arrAnswerOrNotification[_PACKET_ERROR_CODE];
                                        }
                                        break;
                                    case _CMD_SC_SET_READER_POWER:
                                        if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                        {
                                            _CommandStatus = Status.STATUS_SUCCESS;
                                        }
                                        else
                                        {
                                            _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                        }
                                        break;
                                    default:
                                        _CommandStatus = Status.STATUS_UNSUPPORTED_COMMAND;
                                        break;
                                }
                            }
                            break;
                        case _CMD_CLASS_HID:
                            switch (_arrAnswerOrNotification[_PACKET_COMMAND])
                            {
                                case _CMD_HID_SET_READER_POWER:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                case _CMD_HID_SET_NHOLD_LINE:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                case _CMD_HID_SET_NRESET_LINE:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                // Like the MSR notifications, this case leaves _CommandStatus
                                // untouched, so it cannot alter the result of a command it
                                // interrupts.
                                case _CMD_HID_NOTIFICATION_DATA_RECEIVED:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        if (HID_DataReceived != null)
                                        {
                                            // The event gets a new array holding only the payload.
                                            HID_DataReceived(this, new HIDDataEventArgs(_arrAnswerOrNotification.Skip(_PACKET_DATA_START).Take((_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]).ToArray()));
                                        }
                                    }
                                    break;
                                case _CMD_HID_SEND_COMMAND:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                        // The response takes the data length, as the smart card
                                        // answers do.
                                        Array.Resize(ref _HID_CommandResponse, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]);
                                        Array.Copy(_arrAnswerOrNotification, _PACKET_DATA_START, _HID_CommandResponse, 0, (_arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] * 0x0100) + _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB]);
                                    }
                                    else
                                    {
                                        // Every nonzero error byte, 0x01 or any other, becomes
                                        // STATUS_COMMAND_TIMEOUT_ERROR.
                                        switch (_arrAnswerOrNotification[_PACKET_ERROR_CODE])
                                        {
                                            case 0x01:
                                                _CommandStatus = Status.STATUS_COMMAND_TIMEOUT_ERROR;
                                                break;
                                            default:
                                                _CommandStatus = Status.STATUS_COMMAND_TIMEOUT_ERROR;
                                                break;
                                        }
                                    }
                                    break;
                                default:
                                    _CommandStatus = Status.STATUS_UNSUPPORTED_COMMAND;
                                    break;
                            }
                            break;
                        // Both commands of this class report only success or STATUS_UNKNOW_ERROR
                        // and carry no data back.
                        case _ACC_CLASS_FP_COLUMBO:
                            switch (_arrAnswerOrNotification[_PACKET_COMMAND])
                            {
                                case _CMD_FP_COLUMBO_SET_WAKEUP_LINE:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                case _CMD_FP_COLUMBO_SET_READER_POWER:
                                    if (_arrAnswerOrNotification[_PACKET_ERROR_CODE] == 0x00)
                                    {
                                        _CommandStatus = Status.STATUS_SUCCESS;
                                    }
                                    else
                                    {
                                        _CommandStatus = Status.STATUS_UNKNOW_ERROR;
                                    }
                                    break;
                                default:
                                    _CommandStatus = Status.STATUS_UNSUPPORTED_COMMAND;
                                    break;
                            }
                            break;
                        default:
                            _CommandStatus = Status.STATUS_UNSUPPORTED_COMMAND;
                            break;
                    }

                    // Resetting the index makes the next byte start a new packet. Setting the flag
                    // releases the wait loop in SendCommand, for an answer only.
                    _AnswerOrNotificationIndex = 0;
                    // Notifications leave the flag unset, so SendCommand keeps waiting for its own
                    // answer or the timeout.
                    if (_NotificationInProgress == false)
                    {
                        _AnswerOrNotificationAvailable = 1;
                    }
                }
                else if (_AnswerOrNotificationLength == _AnswerOrNotificationIndex)
                {
                    _AnswerOrNotificationIndex = 0;
                }
            }
        }
        /// <summary>
        /// Timer callback on a thread-pool thread that sets the flag the wait loop in SendCommand
        /// polls. The timer repeats every 250 ms until SendCommand stops it, and the state argument
        /// is not read.
        /// </summary>
        private void OnTimeEvent(Object source)
        {
            _CommandTimedOut = 1;
        }
        /// <summary>
        /// Resets the three device-info slots to "?" and sends a zero-length request. A successful
        /// answer replaces them, so after a timeout or an error all three still read "?".
        /// </summary>
        public Status CFMS_GetDeviceInfo()
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_PIC, _CMD_CLASS_PIC_GetDeviceInfo, 0x00, 0x00 };

            _CFMS_DeviceInfo[0] = "?";
            _CFMS_DeviceInfo[1] = "?";
            _CFMS_DeviceInfo[2] = "?";

            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// Sends a zero-length request; the answer handler stores the level, which
        /// CFMS_HostBatteryLevel then returns.
        /// </summary>
        public Status CFMS_GetHostBatteryLevel()
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_PIC, _CMD_CLASS_PIC_GetVBat, 0x00, 0x00 };
            _CFMS_HostBatteryLevel = 0;
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// Sends command 0xF0 under class 0x01; a nonzero error byte in the answer gives
        /// STATUS_GOTO_SLEEP_ERROR.
        /// </summary>
        public Status CFMS_DeepSleep()
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_PIC, _CMD_CLASS_PIC_GoToDeepSleep, 0x00, 0x00 };
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }
        /// <summary>
        /// Sends the wake-up packet up to four times with growing timeouts of 100, 250, 350 and
        /// 1500 ms, and returns success at the first success. The status of the fourth try is
        /// returned as is. The worst case waits about 2.2 seconds plus the 5 ms pauses inside
        /// SendCommand.
        /// </summary>
        public Status CFMS_WakeUp()
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_PIC_WakeUp, _CMD_CLASS_PIC_WakeUp_WakeUp, 0x00, 0x00 };

            if (SendCommand(CommandPacketToSend, 100) != Status.STATUS_SUCCESS)
            {
                if (SendCommand(CommandPacketToSend, 250) != Status.STATUS_SUCCESS)
                {
                    if (SendCommand(CommandPacketToSend, 350) != Status.STATUS_SUCCESS)
                    {
                        return SendCommand(CommandPacketToSend, 1500);
                    }
                    else
                    {
                        return Status.STATUS_SUCCESS;
                    }
                }
                else
                {
                    return Status.STATUS_SUCCESS;
                }
            }
            else
            {
                return Status.STATUS_SUCCESS;
            }
        }

        /// <summary>
        /// Sends a one-byte payload holding the power-on mode. The ATR is emptied and the error
        /// cleared first, so after a failure or timeout SC_ATR stays empty.
        /// </summary>
        public Status SC_PowerOn(byte PowerOnMode)
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_SMART_CARD, _CMD_CLASS_SC_POWER_ON, 0x00, 0x01, 0x00 };

            CommandPacketToSend[4] = PowerOnMode;
            Array.Resize(ref _SC_ATR, 0);
            _SC_Error = 0;

            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// Also empties the ATR before sending, so it is empty whatever the answer.
        /// </summary>
        public Status SC_PowerOff()
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_SMART_CARD, _CMD_CLASS_SC_POWER_OFF, 0x00, 0x00 };

            Array.Resize(ref _SC_ATR, 0);
            _SC_Error = 0;

            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// Wraps the APDU bytes in a smart card packet with their length, high byte first. Example:
        /// a 5-byte APDU gives the header 0x20 0x03 0x00 0x05 and a 9-byte packet, to which
        /// SendCommand adds two checksum bytes. Lengths above 65535 do not fit the two length
        /// bytes, since each cast keeps only the low 8 bits.
        /// </summary>
        public Status SC_SendAPDUCommand(byte[] APDUCommand)
        {
            byte[] CommandPacketToSend = new byte[APDUCommand.Length + 4];

            Array.Resize(ref _SC_APDUResponse, 0);
            _SC_Error = 0;
            APDUCommand.CopyTo(CommandPacketToSend, 4);
            CommandPacketToSend[0] = _CMD_CLASS_SMART_CARD;
            CommandPacketToSend[1] = _CMD_CLASS_SMART_CARD_SEND_APDU_COMMAND;
            CommandPacketToSend[2] = (byte)(APDUCommand.Length / 256);
            CommandPacketToSend[3] = (byte)(APDUCommand.Length & 0xFF);
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// Presets success and clears the error, then sends a zero-length query whose answer sets
        /// SC_CardPresence.
        /// </summary>
        public Status SC_GetCardPresence()
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_SMART_CARD, _CMD_CLASS_GET_SMART_CARD_PRESENCE, 0x00, 0x00 };

            _CommandStatus = Status.STATUS_SUCCESS;
            _SC_Error = 0x00;

            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// This method and the other reader-power and line-setting methods each send a one-byte
        /// payload with the given state, under their class and the command named by the constant.
        /// The state value is passed on as given.
        /// </summary>
        public Status HID_SetHIDReaderPower(byte HIDReaderPowerState)
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_HID, _CMD_HID_SET_READER_POWER, 0x00, 0x01, 0x00 };
            CommandPacketToSend[4] = HIDReaderPowerState;
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }
        public Status SC_SetSCReaderPower(byte SCReaderPowerState)
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_SMART_CARD, _CMD_SC_SET_READER_POWER, 0x00, 0x01, 0x00 };
            CommandPacketToSend[4] = SCReaderPowerState;
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }
        public Status MSR_SetMSRReaderPower(byte MSRReaderPowerState)
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_MSR, _CMD_MSR_SET_READER_POWER, 0x00, 0x01, 0x00 };
            CommandPacketToSend[4] = MSRReaderPowerState;
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        public Status FP_SetFPReaderPower(byte FPReaderPowerState)
        {
            byte[] CommandPacketToSend = { _ACC_CLASS_FP_COLUMBO, _CMD_FP_COLUMBO_SET_READER_POWER, 0x00, 0x01, 0x00 };
            CommandPacketToSend[4] = FPReaderPowerState;
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// Same framing as SC_SendAPDUCommand, under the HID class. The response buffer is emptied
        /// first, so after a failure HID_CommandResponse is empty.
        /// </summary>
        public Status HID_SendCommand(byte[] HIDCommand)
        {
            byte[] CommandPacketToSend = new byte[HIDCommand.Length + 4];

            Array.Resize(ref _HID_CommandResponse, 0);
            HIDCommand.CopyTo(CommandPacketToSend, 4);
            CommandPacketToSend[0] = _CMD_CLASS_HID;
            CommandPacketToSend[1] = _CMD_HID_SEND_COMMAND;
            CommandPacketToSend[2] = (byte)(HIDCommand.Length / 256);
            CommandPacketToSend[3] = (byte)(HIDCommand.Length & 0xFF);
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        public Status HID_SetnHoldLine(byte HIDnHOLDLineState)
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_HID, _CMD_HID_SET_NHOLD_LINE, 0x00, 0x01, 0x00 };
            CommandPacketToSend[4] = HIDnHOLDLineState;
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        public Status FP_SetFPReaderWakeUpLine(byte FPWakeUpLineState)
        {
            byte[] CommandPacketToSend = { _ACC_CLASS_FP_COLUMBO, _CMD_FP_COLUMBO_SET_WAKEUP_LINE, 0x00, 0x01, 0x00 };
            CommandPacketToSend[4] = FPWakeUpLineState;
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        public Status HID_SetnResetLine(byte HIDnResetLineState)
        {
            byte[] CommandPacketToSend = { _CMD_CLASS_HID, _CMD_HID_SET_NRESET_LINE, 0x00, 0x01, 0x00 };
            CommandPacketToSend[4] = HIDnResetLineState;
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// The payload is the ALPAR command byte followed by the data, so the length field counts
        /// one more than the data. Example: a command byte plus 2 data bytes give length 0x0003 and
        /// a 7-byte packet before the checksum. SC_Error is reset by the answer handler, not here.
        /// </summary>
        public Status SC_SendALPARCommand(byte ALPARCommand, byte[] ALPARData)
        {
            byte[] CommandPacketToSend = new byte[5 + ALPARData.Length];

            Array.Resize(ref _SC_ALPARResponse, 0);
            CommandPacketToSend[4] = ALPARCommand;
            ALPARData.CopyTo(CommandPacketToSend, 5);
            CommandPacketToSend[0] = _CMD_CLASS_SMART_CARD;
            CommandPacketToSend[1] = _CMD_CLASS_SMART_CARD_SEND_ALPAR_COMMAND;
            CommandPacketToSend[2] = (byte)((1 + (ALPARData.Length)) / 256);
            CommandPacketToSend[3] = (byte)((1 + (ALPARData.Length)) & 0xFF);
            return SendCommand(CommandPacketToSend, _TimeoutDelay);
        }

        /// <summary>
        /// Sends one packet and waits for its answer. It appends two checksum bytes, records the
        /// awaited class and command for the receive handler, and drains stale input and resets the
        /// parse state under the port lock. Then it writes the packet and polls every 5 ms until
        /// the handler flags an answer or the timer flags a timeout. It returns _CommandStatus as
        /// the handler or this method left it.
        /// </summary>
        private Status SendCommand(byte[] CommandPacketToSend, int CommandTimeoutMs)
        {
            // Starts at success; the awaited answer overwrites it, and only the failing paths
            // below set it otherwise.
            _CommandStatus = Status.STATUS_SUCCESS;
            int PacketLength = 0;
            int Checksum = 0;

            byte[] PacketWithChecksum = new byte[CommandPacketToSend.Length + 2];

            CommandPacketToSend.CopyTo(PacketWithChecksum, 0);
            // PacketLength counts the two checksum bytes, and the checksum loop below stops two
            // bytes short of it.
            PacketLength = PacketWithChecksum.GetLength(0);

            if (_serialPort.IsOpen == false)
            {
                _Command_In_Progress = 0;
                _CommandStatus = Status.STATUS_COM_NOT_OPEN_ERROR;
            }
            else
            {
                // A second call while one waits returns at once with
                // STATUS_PREVIOUS_CMD_IN_PROGRESS_ERROR and sends nothing.
                if (_Command_In_Progress == 1)
                {
                    _CommandStatus = Status.STATUS_PREVIOUS_CMD_IN_PROGRESS_ERROR;
                }
                else
                {

                    _Command_In_Progress = 1;

                    // The receive handler compares each packet's first two bytes with these to
                    // find the answer; they stay set after the call returns.
                    _arrSentCommandPacket[_PACKET_CLASS] = PacketWithChecksum[_PACKET_CLASS];
                    _arrSentCommandPacket[_PACKET_COMMAND] = PacketWithChecksum[_PACKET_COMMAND];

                    // For the wake-up command only, the first byte is written alone and 5 ms pass
                    // before the full packet follows, so the device receives that byte twice.
                    // Anything it answers in between is drained below.
                    if ((_arrSentCommandPacket[_PACKET_CLASS] == _CMD_CLASS_PIC_WakeUp) && (_arrSentCommandPacket[_PACKET_COMMAND] == _CMD_CLASS_PIC_WakeUp_WakeUp))
                    {
                        _serialPort.Write(PacketWithChecksum, 0, 1);
                        Thread.Sleep(5);
                    }

                    // Zeroing the header keeps bytes of the previous packet from being read as the
                    // new packet's class, command or length.
                    _arrAnswerOrNotification[_PACKET_CLASS] = 0x00;
                    _arrAnswerOrNotification[_PACKET_COMMAND] = 0x00;
                    _arrAnswerOrNotification[_PACKET_ERROR_CODE] = 0x00;
                    _arrAnswerOrNotification[_PACKET_DATA_LENGTH_MSB] = 0x00;
                    _arrAnswerOrNotification[_PACKET_DATA_LENGTH_LSB] = 0x00;
                    _arrAnswerOrNotification[_PACKET_DATA_START] = 0x00;

                    int i = 0;

                    // The checksum is the plain sum of all bytes before it, stored high byte then
                    // low byte. Example: {0x01, 0x11, 0x00, 0x00} sums to 0x12, giving 0x00 0x12
                    // and the packet 01 11 00 00 00 12.
                    for (i = 0; i < (PacketLength - 2); i++)
                    {
                        Checksum = Checksum + PacketWithChecksum[i];
                    }
                    PacketWithChecksum[i++] = (byte)(Checksum / 256);
                    PacketWithChecksum[i] = (byte)(Checksum & 0xFF);

                    // Draining and resetting happen under the lock, so a receive pass cannot be
                    // mid-packet while the state is cleared, and no earlier byte is parsed as part
                    // of the answer.
                    lock (_serialPort)
                    {
                        while (_serialPort.BytesToRead > 0)
                        {
                            _serialPort.ReadByte();
                        }

                        _AnswerOrNotificationAvailable = 0;
                        _AnswerOrNotificationLength = 0;
                        _AnswerOrNotificationIndex = 0;
                        _CommandTimedOut = 0;
                    }

                    // Written outside the lock, so the receive handler can take the answer as it
                    // arrives.
                    _serialPort.Write(PacketWithChecksum, 0, PacketLength);

                    AutoResetEvent autoEvent = new AutoResetEvent(false);

                    // First fires after CommandTimeoutMs, then every 250 ms until stopped; its
                    // callback only sets _CommandTimedOut.
                    var TimeoutTimer = new Timer(OnTimeEvent, autoEvent, CommandTimeoutMs, 250);
                    // Busy wait with 5 ms sleeps; both flags are written on other threads.
                    while ((_AnswerOrNotificationAvailable == 0) && (_CommandTimedOut == 0))
                    {
                        Thread.Sleep(5);
                    }

                    // Stopped and disposed on both outcomes, together with the event handle passed
                    // as the timer's state.
                    TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    TimeoutTimer.Dispose();
                    autoEvent.Dispose();

                    // On timeout, any partial answer still in the port is discarded under the lock
                    // before the status is set.
                    if (_CommandTimedOut == 1)
                    {
                        lock (_serialPort)
                        while (_serialPort.BytesToRead > 0)
                        {
                            _serialPort.ReadByte();
                        }
                        _CommandStatus = Status.STATUS_COMMAND_TIMEOUT_ERROR;
                    }

                    // Cleared on every path that set it, timeout included, so the next command can
                    // run.
                    _Command_In_Progress = 0;
                }
            }

            return _CommandStatus;
        }

        #region Event arguments
        /// <summary>
        /// Carries the MSR string: decoded text for the SPI notification, and payload text for the
        /// other MSR notification.
        /// </summary>
        public class MSRDataEventArgs : EventArgs
        {
            public MSRDataEventArgs(String MSR_DataString)
            {
                MSR_Data = MSR_DataString;
            }

            public String MSR_Data { get; set; }
        }
        /// <summary>
        /// Carries a new array holding only the HID notification payload.
        /// </summary>
        public class HIDDataEventArgs : EventArgs
        {
            public HIDDataEventArgs(Byte[] HID_DataByteArray)
            {
                HID_Data = HID_DataByteArray;
            }

            public Byte[] HID_Data { get; set; }
        }
        #endregion
        /// <summary>
        /// Result codes returned by every command method and by CFMS_Connect. STATUS_SUCCESS is 0,
        /// and the smart card error detail is kept in SC_Error, not here.
        /// </summary>
        public enum Status
        {
            STATUS_SUCCESS = 0,
            STATUS_SC_ERROR = 1,
            STATUS_COMMAND_TIMEOUT_ERROR = 2,
            STATUS_FAILED_TO_OPEN_COM_ERROR = 3,
            STATUS_COM_NOT_OPEN_ERROR = 4,
            STATUS_GOTO_SLEEP_ERROR = 5,
            STATUS_WAKE_UP_ERROR = 6,
            STATUS_PREVIOUS_CMD_IN_PROGRESS_ERROR = 7,
            STATUS_UNSUPPORTED_COMMAND = 8,
            STATUS_UNKNOW_ERROR = 9,
        };

        /// <summary>
        /// Set to 1 by the timer callback and reset by SendCommand before each send.
        /// </summary>
        private int _CommandTimedOut = 0;
        /// <summary>
        /// 1 while SendCommand waits; a second command on the same instance is refused while it is
        /// set.
        /// </summary>
        private byte _Command_In_Progress = 0x00;
        /// <summary>
        /// Next write position in the receive buffer; 0 means a new packet starts.
        /// </summary>
        int _AnswerOrNotificationIndex = 0;
        /// <summary>
        /// Expected total length of the current packet: 7, plus the data length once the header is
        /// in.
        /// </summary>
        int _AnswerOrNotificationLength = 0;
        int _AnswerOrNotificationAvailable = 0; // This flags is set whenever an answer to last command is available to be treated
        /// <summary>
        /// Set by the receive handler when the packet being assembled is an MSR or HID
        /// notification, which is dispatched without ending the wait of a command.
        /// </summary>
        bool _NotificationInProgress = false;
    }
}
