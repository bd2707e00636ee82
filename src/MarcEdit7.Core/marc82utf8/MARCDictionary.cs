/*
 * Decodes MARC-8 text into a normalized Unicode string, using code tables loaded once from an
 * embedded tab-separated resource into two static lookups. MARC8UTF8 walks the bytes and tracks
 * which sets sit in G0 and G1 and how many bytes each character takes; ReadEscape changes these at
 * each escape byte. Combining marks are held until the next base character so that they follow it,
 * and the result is normalized to the form in UTFNormalize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace marc82utf8
{
    internal class MARCDictionary
    {
        #region PrivateMembers

        private const int BASIC_LATIN = 0x42;
        private const int ANSEL = 0x45;

        //key: the set's final character << 8 | the code's low seven bits; "" where Unicode has no character
        private static readonly Dictionary<int, string> pUnicode = new Dictionary<int, string>();
        private static readonly HashSet<int> pCombining = new HashSet<int>();

        private System.Text.NormalizationForm pUTFNormalize = System.Text.NormalizationForm.FormD;

        #endregion

        #region Properties
        public System.Text.NormalizationForm UTFNormalize
        {
            get { return pUTFNormalize; }
            set { pUTFNormalize = value; }
        }

        #endregion

        static MARCDictionary()
        {
            //the Library of Congress code tables: set, MARC-8 code, Unicode code point, combining
            using (StreamReader sr = new StreamReader(typeof(MARCDictionary).Assembly.GetManifestResourceStream("marc82utf8.marc8.tsv")))
            {
                // The first row is read and discarded, so the table data starts on the second row;
                // a row with an empty third column maps to "", and its code then yields no
                // character.
                string line = sr.ReadLine();
                while ((line = sr.ReadLine()) != null)
                {
                    string[] parts = line.Split('\t');
                    // G0 and G1 codes share one key: with set 0x45, byte 0xE1 and byte 0x61 both
                    // give (0x45 << 8) | 0x61 = 0x4561.
                    int key = (Convert.ToInt32(parts[0], 16) << 8) | (Convert.ToInt32(parts[1], 16) & 0x7F);
                    pUnicode[key] = parts[2].Length == 0 ? "" : Char.ConvertFromUtf32(Convert.ToInt32(parts[2], 16));
                    if (parts[3] == "1")
                        pCombining.Add(key);
                }
            }
        }

        public string MARC8UTF8(string s)
        {
            byte[] b = Encoding.GetEncoding(1252).GetBytes(s);
            StringBuilder sb = new StringBuilder(b.Length);
            StringBuilder marks = new StringBuilder();
            int[] g = { BASIC_LATIN, ANSEL };
            int[] width = { 1, 1 };

            for (int i = 0; i < b.Length; i++)
            {
                int c = b[i];
                // gi picks the graphic set by byte range: 0 for G0, 1 for G1, and -1 for space,
                // controls and all other bytes.
                int gi = (c >= 0x21 && c <= 0x7E) ? 0 : ((c >= 0xA1 && c <= 0xFE) ? 1 : -1);
                string ch;

                if (c == 0x1B)
                {
                    // ReadEscape returns the last byte it consumed; for an unrecognized sequence
                    // that is i itself, so only the escape byte is dropped and the bytes after it
                    // are read as data.
                    i = ReadEscape(b, i, g, width);
                    continue;
                }
                else if (gi >= 0 && width[gi] == 3)
                {
                    //EACC: three bytes a character, no table
                    i += 2;
                    ch = "\uFFFD";
                }
                else if (gi >= 0 || c == 0x88 || c == 0x89 || c == 0x8D || c == 0x8E)
                {
                    // The four listed bytes lie outside both ranges and are always looked up in
                    // ANSEL, so 0x88 gives key 0x4508; a key missing from the table yields U+FFFD.
                    int key = ((gi >= 0 ? g[gi] : ANSEL) << 8) | (c & 0x7F);
                    if (pUnicode.TryGetValue(key, out ch) == false)
                        ch = "\uFFFD";
                    else if (pCombining.Contains(key))
                    {
                        //MARC-8 writes the mark before its base character, Unicode after it
                        marks.Append(ch);
                        continue;
                    }
                }
                else
                {
                    // Any other byte outside both graphic ranges passes through as the character
                    // with the same code.
                    ch = ((char)c).ToString();
                }

                sb.Append(ch).Append(marks);
                marks.Length = 0;
            }

            // Marks that have no following base character are kept at the end rather than lost.
            sb.Append(marks);
            return sb.ToString().Normalize(UTFNormalize);
        }

        //Reads the escape sequence that starts at b[i]; returns the index of its last byte
        private int ReadEscape(byte[] b, int i, int[] g, int[] width)
        {
            int n = i + 1;
            if (n >= b.Length)
                return i;

            switch ((char)b[n])
            {
                case 'g': g[0] = 0x67; width[0] = 1; return n;
                case 'b': g[0] = 0x62; width[0] = 1; return n;
                case 'p': g[0] = 0x70; width[0] = 1; return n;
                case 's': g[0] = BASIC_LATIN; width[0] = 1; return n;
            }

            int w = 1;
            int gi = 0;
            if (b[n] == '$')
            {
                w = 3;
                n++;
            }

            if (n < b.Length && (b[n] == '(' || b[n] == ','))
                n++;
            else if (n < b.Length && (b[n] == ')' || b[n] == '-'))
            {
                gi = 1;
                n++;
            }
            else if (w == 1)
                return i;

            if (n < b.Length && b[n] == '!')
                n++;
            if (n >= b.Length)
                return i;

            // For ESC ) E the final byte 0x45 goes to g[1] with width 1; ESC $ 1 has no
            // intermediate, so 0x31 goes to g[0] with width 3.
            g[gi] = b[n];
            width[gi] = w;
            return n;
        }
    }
}
