using System.Text;
using JalreNex.SmartCardAndMSR.Stubs;
using Xunit;

namespace JalreNex.SmartCardAndMSR.Tests
{
    /// <summary>
    /// The decoder's checks, on bits from the stand-in's encoder: a track that fails its parity or
    /// LRC check is left out and the other track is still decoded.
    /// </summary>
    public class MSRDecoderTests
    {
        private const string Track1 = "%B4111111111111111^DOE/JANE^2812101?";
        private const string Track2 = ";4111111111111111=2812101?";

        private static string Decode(byte[] CodedMSRData)
        {
            byte[] DecodedMSRData = new byte[300];
            new MSRDecoder().decodeMSR(CodedMSRData, ref DecodedMSRData);
            return Encoding.ASCII.GetString(DecodedMSRData).TrimEnd('\0');
        }

        private static void FlipBit(byte[] CodedMSRData, int Position)
        {
            CodedMSRData[Position / 8] ^= (byte)(0x80 >> (Position % 8));
        }

        [Fact]
        public void TrackWithFlippedBitIsLeftOut()
        {
            // The parity bit of track 1's 11th character of 7 bits: the LRC covers data bits only,
            // so only the parity check sees it.
            byte[] CodedMSRData = AccessoryStandIn.EncodeSwipe(Track1 + Track2);
            FlipBit(CodedMSRData, (7 * 10) + 6);
            Assert.Equal(Track2, Decode(CodedMSRData));
        }

        [Fact]
        public void TrackWithWrongLRCIsLeftOut()
        {
            // Track 2's LRC follows its 26 characters of 5 bits in block 2 (bit 704 on). Flipping
            // a data bit and the parity bit keeps the parity odd and makes the LRC wrong.
            byte[] CodedMSRData = AccessoryStandIn.EncodeSwipe(Track1 + Track2);
            FlipBit(CodedMSRData, 704 + (26 * 5));
            FlipBit(CodedMSRData, 704 + (26 * 5) + 4);
            Assert.Equal(Track1, Decode(CodedMSRData));
        }
    }
}
