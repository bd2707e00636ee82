/*
 * Tests the MARC-8 handling. sXMLFile is fed a hand-built binary record and checked against exact
 * MARCXML, and MARC8UTF8 is checked against a set of inputs under a chosen Unicode normalization.
 * Inputs pass through Bytes so they reach the code the way Marc2Xml reads a file.
 */
using System;
using System.Text;
using mengine60;
using Xunit;

namespace MarcEdit7.Core.Tests
{
    public class Marc8Tests
    {
        //chars up to FF stand for bytes; the result is the bytes one char a byte, as a record is read
        private static string Bytes(string s)
        {
            return Encoding.GetEncoding(1252).GetString(Encoding.GetEncoding(28591).GetBytes(s));
        }

        /// <summary>
        /// Builds a two-field record. Each directory entry is a tag, a 4-digit length that counts
        /// the 0x1E terminator, and a 5-digit start offset. With f001 12345 and the 20-char 245
        /// below, the directory is 25 chars, the base address is 24+25=49 and the total is
        /// 49+28=77, matching 00077 and 00049 in the expected leader.
        /// </summary>
        private static string Record(string f001, string f245)
        {
            string dir = "001" + (f001.Length + 1).ToString("0000") + "00000" +
                "245" + (f245.Length + 1).ToString("0000") + (f001.Length + 1).ToString("00000") + "\u001E";
            string data = f001 + "\u001E" + f245 + "\u001E\u001D";
            return (24 + dir.Length + data.Length).ToString("00000") + "nam  22" + (24 + dir.Length).ToString("00000") + " a 4500" + dir + data;
        }

        [Fact]
        public void SXMLFileConvertsMarc8Records()
        {
            string f245 = "10\u001FaCaf\u00E2e & <b>\u001FcMe.";
            marcxml mx = new marcxml();
            string xml = "";
            Assert.Equal(0, mx.sXMLFile(Bytes(Record("12345", f245)), ref xml));
            // The blank leader position 9 comes out as a, the MARC-8 mark becomes a base letter
            // followed by a combining mark, and & < > are escaped. The result is UTF-8 bytes held
            // one per char, so it is turned back into bytes and decoded as UTF-8 before the
            // comparison.
            Assert.Equal("<marc:record><marc:leader>00077nam a2200049 a 4500</marc:leader>\n" +
                "<marc:controlfield tag=\"001\">12345</marc:controlfield>\n" +
                "<marc:datafield tag=\"245\" ind1=\"1\" ind2=\"0\"><marc:subfield code=\"a\">Cafe\u0301 &amp; &lt;b&gt;</marc:subfield>" +
                "<marc:subfield code=\"c\">Me.</marc:subfield></marc:datafield></marc:record>\n",
                Encoding.UTF8.GetString(Encoding.GetEncoding(1252).GetBytes(xml)));

            // The bytes C3 A9 already form UTF-8, and they come through unchanged rather than
            // being read as MARC-8.
            string utf8 = Bytes(Record("12345", "10\u001FaCaf\u00C3\u00A9"));
            Assert.Equal(0, mx.sXMLFile(utf8, ref xml));
            Assert.Contains("<marc:subfield code=\"a\">Caf\u00C3\u00A9</marc:subfield>", xml);

            string truncated = Record("12345", f245);
            // Dropping the last 20 chars leaves the leader length and the directory pointing past
            // the end. This gives -1, with a message in sXSLTError.
            Assert.Equal(-1, mx.sXMLFile(truncated.Substring(0, truncated.Length - 20), ref xml));
            Assert.NotEqual("", mx.sXSLTError);
        }

        /// <summary>
        /// The cases cover combining marks, which MARC-8 puts before their base letter and the
        /// output puts after it. They also cover the chosen normalization form, escape sequences
        /// that switch character sets, and bytes in the 0x80-0x9F range.
        /// </summary>
        [Theory]
        [InlineData("\u00E2\u00E3a", NormalizationForm.FormD, "a\u0301\u0302")]
        [InlineData("Caf\u00E2e", NormalizationForm.FormC, "Caf\u00E9")]
        [InlineData("\u001B(NPRI\u001B(BA", NormalizationForm.FormD, "\u043F\u0440\u0438A")]
        [InlineData("\u001B)Q\u00C0\u001B)!E\u00E2e", NormalizationForm.FormD, "\u0491e\u0301")]
        [InlineData("H\u001Bb2\u001BsO", NormalizationForm.FormD, "H\u2082O")]
        [InlineData("\u0088The \u0089end", NormalizationForm.FormD, "\u0098The \u009Cend")]
        [InlineData("\u001B$1!0!\u001B(BA", NormalizationForm.FormD, "\uFFFDA")]
        public void MARC8UTF8FollowsTheCodeTables(string marc8, NormalizationForm form, string expected)
        {
            marc82utf8.MARCDictionary md = new marc82utf8.MARCDictionary();
            md.UTFNormalize = form;
            Assert.Equal(expected, md.MARC8UTF8(Bytes(marc8)));
        }
    }
}
