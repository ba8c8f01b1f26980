using System.Text;

namespace JalreNex.SmartCardAndMSR
{
    /// <summary>
    /// Decodes the raw stripe bits of a card swipe (MSR notification 0x10/0xFD) into the text of
    /// its tracks. The reader records each track into a block of 704 bits (88 bytes), starting at
    /// the first one-bit it saw: block 1 is track 1, block 2 track 2, block 3 track 3. The first
    /// recorded bit is the most significant bit of the block's first byte.
    /// </summary>
    public class MSRDecoder
    {
        private const int _TRACK_BLOCK_BYTES = 88;

        /// <summary>
        /// ISO 7811 character sets, by track: data bits a character (a parity bit follows them),
        /// the character that the value 0 stands for, and the start sentinel. All end with '?'.
        /// </summary>
        private static readonly int[] _DataBits = { 6, 4, 4 };
        private static readonly char[] _CharacterOffset = { ' ', '0', '0' };
        private static readonly char[] _StartSentinel = { '%', ';', ';' };
        private const char _EndSentinel = '?';

        /// <summary>
        /// Writes the text of each track that passes its parity and LRC checks, track 1 then 2
        /// then 3, each from its start sentinel through its end sentinel, as ASCII from index 0 of
        /// DecodedMSRData on. A failed or empty track adds nothing. Never writes past the end.
        /// </summary>
        public void decodeMSR(byte[] CodedMSRData, ref byte[] DecodedMSRData)
        {
            int DecodedIndex = 0;

            for (int Track = 0; Track < _DataBits.Length; Track++)
            {
                string TrackText = DecodeTrack(CodedMSRData, Track);
                for (int i = 0; (i < TrackText.Length) && (DecodedIndex < DecodedMSRData.Length); i++)
                {
                    DecodedMSRData[DecodedIndex++] = (byte)TrackText[i];
                }
            }
        }

        /// <summary>
        /// Reads a track from where its start sentinel first stands in its block (a stray one-bit
        /// may come before it) up to the end sentinel, then checks the LRC that follows: each of
        /// its data bits is the XOR of that bit over all characters read. Returns "" when a
        /// character has even parity, the end sentinel or LRC is missing, or the LRC differs.
        /// </summary>
        private string DecodeTrack(byte[] CodedMSRData, int Track)
        {
            int DataBits = _DataBits[Track];
            int CharacterBits = DataBits + 1;
            int BlockEnd = (Track + 1) * _TRACK_BLOCK_BYTES * 8;
            int StartValue = _StartSentinel[Track] - _CharacterOffset[Track];
            int EndValue = _EndSentinel - _CharacterOffset[Track];
            int Position = Track * _TRACK_BLOCK_BYTES * 8;

            while ((Position + CharacterBits <= BlockEnd) && (ReadCharacter(CodedMSRData, Position, DataBits) != StartValue))
            {
                Position++;
            }

            StringBuilder TrackText = new StringBuilder();
            int LRC = 0;
            int Value = -1;
            while (Value != EndValue)
            {
                if (Position + CharacterBits > BlockEnd)
                {
                    return "";
                }
                Value = ReadCharacter(CodedMSRData, Position, DataBits);
                if (Value < 0)
                {
                    return "";
                }
                LRC ^= Value;
                TrackText.Append((char)(Value + _CharacterOffset[Track]));
                Position += CharacterBits;
            }

            if ((Position + CharacterBits > BlockEnd) || (ReadCharacter(CodedMSRData, Position, DataBits) != LRC))
            {
                return "";
            }
            return TrackText.ToString();
        }

        /// <summary>
        /// Reads the character at bit Position: DataBits data bits, least significant first, then
        /// its parity bit. Returns its value, or -1 when the parity is not odd.
        /// </summary>
        private int ReadCharacter(byte[] CodedMSRData, int Position, int DataBits)
        {
            int Value = 0;
            int Ones = 0;

            for (int Bit = 0; Bit <= DataBits; Bit++)
            {
                int BitPosition = Position + Bit;
                if ((CodedMSRData[BitPosition / 8] & (0x80 >> (BitPosition % 8))) != 0)
                {
                    Ones++;
                    if (Bit < DataBits)
                    {
                        Value |= 1 << Bit;
                    }
                }
            }

            return ((Ones % 2) == 1) ? Value : -1;
        }
    }
}
