using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Seltano
{
    // يقرأ الإيصال من بايتات RAW التي يرسلها برنامج الكاشير إلى الطابعة (ESC/POS).
    internal static class Receipts
    {
        const byte ESC = 0x1B, GS = 0x1D, FS = 0x1C, DLE = 0x10;

        public static string ReadText(byte[] raw)
        {
            var text = new MemoryStream();
            int i = 0;
            while (i < raw.Length)
            {
                byte b = raw[i];
                if (b == ESC || b == GS || b == FS || b == DLE) { i = (int)Math.Min(Skip(raw, i), raw.Length); continue; }
                if (b == 0x0A || b == 0x0C) text.WriteByte(0x0A);
                else if (b == 0x09) text.WriteByte(0x20);
                else if (b >= 0x20 && b != 0x7F) text.WriteByte(b);
                i++;
            }
            byte[] t = text.ToArray();
            string s;
            // UTF-8 first; a receipt that isn't valid UTF-8 was printed in the Windows Arabic code page.
            try { s = new UTF8Encoding(false, true).GetString(t); }
            catch (DecoderFallbackException) { s = Encoding.GetEncoding(1256).GetString(t); }
            return string.Join("\n", s.Split('\n').Select(l => l.TrimEnd()).ToArray()).Trim('\n');
        }

        // Returns the index just past the command that starts at i, with its parameters and data.
        static long Skip(byte[] r, int i)
        {
            byte lead = r[i];
            if (i + 1 >= r.Length) return r.Length;
            char c = (char)r[i + 1];
            int p = i + 2;  // first parameter
            if (lead == DLE) return c == 0x14 ? p + 3 : p + 1;
            if (lead == ESC)
            {
                if ("@2<im\f".IndexOf(c) >= 0) return p;
                if (c == '$' || c == '\\' || c == 'c') return p + 2;
                if (c == 'p') return p + 3;
                if (c == '*') return p + 3 + (long)Word(r, p + 1) * (At(r, p) < 2 ? 1 : 3);  // bit image
                if (c == '(') return p + 3 + Word(r, p + 1);
                if (c == '&') return SkipFont(r, p);
                if (c == 'D') return UntilNul(r, p);  // tab positions
                return p + 1;
            }
            if (lead == GS)
            {
                if (c == 'V') return At(r, p) >= 65 ? p + 2 : p + 1;
                if (c == 'v') return p + 6 + (long)Word(r, p + 2) * Word(r, p + 4);  // GS v 0 m xL xH yL yH
                if (c == '(') return p + 3 + Word(r, p + 1);
                if (c == '8') return p + 5 + At(r, p + 1) + (At(r, p + 2) << 8) + (At(r, p + 3) << 16) + ((long)At(r, p + 4) << 24);
                if (c == '*') return p + 2 + At(r, p) * At(r, p + 1) * 8;
                if (c == 'k') return At(r, p) >= 65 ? p + 2 + At(r, p + 1) : UntilNul(r, p + 1);  // barcode
                if (c == 'L' || c == 'W' || c == '$' || c == '\\' || c == 'P') return p + 2;
                if (c == '^') return p + 3;
                return p + 1;
            }
            // FS
            if (c == '&' || c == '.') return p;
            if (c == 'p' || c == 'S') return p + 2;
            if (c == '(') return p + 3 + Word(r, p + 1);
            return p + 1;
        }

        // ESC & y c1 c2 [x d1...d(y*x)]...: user-defined characters.
        static long SkipFont(byte[] r, int p)
        {
            int y = At(r, p);
            long q = p + 3;
            for (int n = At(r, p + 2) - At(r, p + 1) + 1; n > 0 && q < r.Length; n--) q += 1 + y * At(r, (int)q);
            return q;
        }

        static int UntilNul(byte[] r, int i)
        {
            int end = i < r.Length ? Array.IndexOf(r, (byte)0, i) : -1;
            return end < 0 ? r.Length : end + 1;
        }
        static int At(byte[] r, int i) { return i < r.Length ? r[i] : 0; }
        static int Word(byte[] r, int i) { return At(r, i) | At(r, i + 1) << 8; }

        static readonly Regex Number = new Regex(@"(?:#|\bNo\b\.?|رقم|فاتورة|طلب)\s*[:#.\-]*\s*(\d+)",
            RegexOptions.IgnoreCase);

        // The digits after the first label, in ASCII; Arabic-Indic digits are read as well.
        public static string FindNumber(string text)
        {
            Match m = Number.Match(text ?? "");
            if (!m.Success) return null;
            return new string(m.Groups[1].Value.Select(d => (char)('0' + (int)char.GetNumericValue(d))).ToArray());
        }
    }
}
