/*
 * Checks how printer byte streams are read, both end to end through the /parse command of the
 * built program and by calling Receipts.ReadText and Receipts.FindNumber directly. Raw joins
 * command byte arrays and UTF-8 text into one stream. That lets each test put printer commands
 * between lines and check that only the text and the receipt number remain.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Seltano.Tests
{
    public class ReceiptTests
    {
        /// <summary>
        /// Byte arrays pass through unchanged. Every other part is cast to string and UTF-8
        /// encoded, so an argument of any other type throws InvalidCastException.
        /// </summary>
        static byte[] Raw(params object[] parts)
        {
            return parts.SelectMany(p => p as byte[] ?? Encoding.UTF8.GetBytes((string)p)).ToArray();
        }

        static readonly byte[] Init = { 0x1B, 0x40 }, Center = { 0x1B, 0x61, 1 }, Big = { 0x1D, 0x21, 0x11 },
            Cut = { 0x1D, 0x56, 0x41, 3 };

        [Fact]
        public void ParseWritesTheTextAndTheNumber()
        {
            string dir = Run.Temp(), raw = Path.Combine(dir, "r.raw"), output = Path.Combine(dir, "out.txt");
            File.WriteAllBytes(raw, Raw(Init, Center, "مطعم السلام\n", Big, "Total 12.50\n", "فاتورة رقم: ١٢٣٤\n", Cut));
            // Exit code 0 means a number was found. The output holds the text lines without the
            // commands, then NUMBER= with the Arabic-Indic digits ١٢٣٤ written as 1234.
            Assert.Equal(0, Run.Seltano("/parse \"" + raw + "\" \"" + output + "\""));
            Assert.Equal("مطعم السلام\nTotal 12.50\nفاتورة رقم: ١٢٣٤\nNUMBER=1234\n", File.ReadAllText(output));

            File.WriteAllBytes(raw, Raw(Init, "Thank you\n", Cut));
            // With no labelled number the run exits 1 and writes NUMBER=- in place of a number.
            Assert.Equal(1, Run.Seltano("/parse \"" + raw + "\" \"" + output + "\""));
            Assert.Equal("Thank you\nNUMBER=-\n", File.ReadAllText(output));
        }

        [Fact]
        public void CommandsImagesAndBarcodesAreStripped()
        {
            byte[] bitImage = { 0x1B, 0x2A, 0x21, 2, 0, 0x41, 0x42, 0x43, 0x0A, 0x44, 0x45 };   // 24-dot, 2 columns
            byte[] raster = { 0x1D, 0x76, 0x30, 0, 2, 0, 2, 0, 0x0A, 0x41, 0x0A, 0x42 };       // 2 bytes x 2 rows
            byte[] graphics = { 0x1D, 0x28, 0x4C, 4, 0, 0x30, 0x70, 0x41, 0x0A };
            byte[] qr = { 0x1D, 0x28, 0x6B, 5, 0, 0x31, 0x50, 0x30, 0x51, 0x52 };
            byte[] barcode = { 0x1D, 0x6B, 0x04, 0x41, 0x31, 0x00 }, barcodeB = { 0x1D, 0x6B, 0x49, 3, 0x7B, 0x42, 0x31 };
            byte[] font = { 0x1B, 0x26, 3, 0x41, 0x41, 2, 1, 2, 3, 4, 5, 6 };
            byte[] pulse = { 0x1B, 0x70, 0, 0x19, 0xFA }, status = { 0x10, 0x04, 1 };
            // The payloads of the images, graphics, QR code, barcodes and font definition must all
            // be skipped. The expected text also shows a tab read as a space, CR LF read as one
            // break, and trailing blank lines dropped.
            string text = Receipts.ReadText(Raw(Init, bitImage, "Order\tNo. 42", raster, graphics, "\r\n",
                qr, barcode, barcodeB, font, pulse, status, "طلب #٧\n\n\n", Cut));
            Assert.Equal("Order No. 42\nطلب #٧", text);
            Assert.Equal("42", Receipts.FindNumber(text));
        }

        [Fact]
        public void TextThatIsNotUtf8IsReadInTheArabicCodePage()
        {
            byte[] cp1256 = Encoding.GetEncoding(1256).GetBytes("رقم الطلب: 88\n");
            Assert.Equal("رقم الطلب: 88", Receipts.ReadText(Raw(Init, cp1256)));
        }

        [Fact]
        public void NumbersFollowALabel()
        {
            Assert.Equal("5521", Receipts.FindNumber("الفاتورة: ٥٥٢١"));
            Assert.Equal("9", Receipts.FindNumber("Receipt #: 9"));
            Assert.Equal("31", Receipts.FindNumber("Total 12.50\nNo 31"));
            // Notes must not count as the No label, and Total 12.50 is not a label, so nothing is
            // found.
            Assert.Null(Receipts.FindNumber("Total 12.50\nNotes 3"));
        }
    }
}
