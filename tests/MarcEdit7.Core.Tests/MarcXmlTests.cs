/*
 * Tests marcxml's file-level operations: ReadMARCXML from MARCXML to mnemonic text, TransformXSLT
 * with and without a parameter table, TransformXSLTStream from a reader, CatchEntities, and the
 * error codes and messages for malformed input. Each test works in its own new directory from
 * TempDir.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using mengine60;
using Xunit;

namespace MarcEdit7.Core.Tests
{
    public class MarcXmlTests
    {
        internal static string TempDir()
        {
            // The directory name contains a space, so every path passed to the engine contains one
            // too.
            string dir = Path.Combine(Path.GetTempPath(), "me7 " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private const string Slim = "<collection xmlns=\"http://www.loc.gov/MARC21/slim\">";

        [Fact]
        public void ReadMARCXMLWritesMnemonicRecords()
        {
            string dir = TempDir();
            string src = Path.Combine(dir, "in.xml"), dest = Path.Combine(dir, "out.mrk");
            File.WriteAllText(src, Slim +
                "<record><leader>00000cam  2200000 a 4500</leader>" +
                "<controlfield tag=\"001\">12345</controlfield>" +
                "<controlfield tag=\"008\">200101s2020    xxu           000 0 eng d</controlfield>" +
                "<datafield tag=\"245\" ind1=\"1\" ind2=\" \"><subfield code=\"a\">Price $5</subfield><subfield code=\"c\">Me.</subfield></datafield></record>" +
                "<record><datafield tag=\"500\" ind1=\"\" ind2=\"\"><subfield code=\"a\">No leader</subfield></datafield></record></collection>");

            marcxml mx = new marcxml();
            Assert.Equal(2, mx.ReadMARCXML(src, dest));
            // The blank leader position 9 becomes a, and blank or empty indicators become
            // backslashes. A $ in the data is written as {dollar`, a blank line follows each
            // record, and the record without a leader gets a generated one, which sets
            // GenericLeaderGenerated.
            Assert.Equal("=LDR  00000cam a2200000 a 4500\n=001  12345\n=008  200101s2020    xxu           000 0 eng d\n" +
                "=245  1\\$aPrice {dollar}5$cMe.\n\n" +
                "=LDR  00000nam a2200000Ia 4500\n=500  \\\\$aNo leader\n\n", File.ReadAllText(dest));
            Assert.True(mx.GenericLeaderGenerated);

            string words = "";
            // 1700 words of six chars make a 10200-char field. The output breaks it at a space
            // into a second 520 that starts with w1415.
            for (int i = 0; i < 1700; i++)
                words += "w" + i.ToString("0000") + " ";
            File.WriteAllText(src, Slim + "<record><datafield tag=\"520\" ind1=\" \" ind2=\" \"><subfield code=\"a\">" + words + "</subfield></datafield></record></collection>");
            Assert.Equal(1, mx.ReadMARCXML(src, dest));
            Assert.Contains(" w1414 \n=520  \\\\$aw1415 ", File.ReadAllText(dest));
        }

        [Fact]
        public void ReadMARCXMLReportsMalformedXml()
        {
            string dir = TempDir();
            string src = Path.Combine(dir, "bad.xml");
            File.WriteAllText(src, Slim + "<record><leader>00000cam a2200000 a 4500</leader>");

            marcxml mx = new marcxml();
            Assert.Equal(-1, mx.ReadMARCXML(src, Path.Combine(dir, "out.mrk")));
            // An unclosed record makes the XML reader fail, so the count is -1 and the message
            // begins with the line position.
            Assert.StartsWith("LineNumber: 1", mx.sXSLTError);
        }

        /// <summary>
        /// Prints the four parameters and the root's a element, separated by |, so the output shows
        /// which parameters the engine set.
        /// </summary>
        private const string Params = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
            "<xsl:output method=\"text\"/><xsl:param name=\"destfile\"/><xsl:param name=\"pdate\"/><xsl:param name=\"sourcefile\"/><xsl:param name=\"who\"/>" +
            "<xsl:template match=\"/\"><xsl:value-of select=\"concat($destfile, '|', $pdate, '|', $sourcefile, '|', $who, '|', a)\"/></xsl:template></xsl:stylesheet>";

        [Fact]
        public void TransformXSLTPassesParameters()
        {
            string dir = TempDir();
            string src = Path.Combine(dir, "in.xml"), dest = Path.Combine(dir, "out.txt"), xsl = Path.Combine(dir, "p.xsl");
            File.WriteAllText(src, "<a>x</a>");
            File.WriteAllText(xsl, Params);

            marcxml mx = new marcxml();
            Assert.Equal(0, mx.TransformXSLT(src, dest, xsl));
            // Without a table, the engine fills destfile, pdate (its staticDate) and sourcefile
            // itself, while who stays empty.
            Assert.Equal(dest + "|" + mx.staticDate + "|" + src + "||x", File.ReadAllText(dest));

            Hashtable vars = new Hashtable();
            vars["who"] = "me";
            // Another handle holds the source open for reading during the call, so the transform
            // has to open it with read sharing. With a table only its entries are passed, and the
            // three default parameters come out empty.
            using (new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(0, mx.TransformXSLT(src, dest, xsl, false, vars));
            Assert.Equal("|||me|x", File.ReadAllText(dest));
        }

        [Fact]
        public void TransformXSLTReportsBrokenStylesheet()
        {
            string dir = TempDir();
            string src = Path.Combine(dir, "in.xml"), xsl = Path.Combine(dir, "broken.xsl");
            File.WriteAllText(src, "<a>x</a>");
            File.WriteAllText(xsl, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><xsl:value-of select=\"(\"/></xsl:template></xsl:stylesheet>");

            marcxml mx = new marcxml();
            // A stylesheet that fails to compile gives -6 and a LineNumber message.
            Assert.Equal(-6, mx.TransformXSLT(src, Path.Combine(dir, "out.txt"), xsl));
            Assert.StartsWith("LineNumber: ", mx.sXSLTError);
        }

        [Fact]
        public void TransformXSLTStreamWritesOutput()
        {
            string dir = TempDir();
            string dest = Path.Combine(dir, "out.txt"), xsl = Path.Combine(dir, "p.xsl");
            File.WriteAllText(xsl, Params);

            marcxml mx = new marcxml();
            // The stream form returns the output path and sets none of the parameters, so all four
            // come out empty.
            Assert.Equal(dest, mx.TransformXSLTStream(new StringReader("<a>y</a>"), dest, xsl, false));
            Assert.Equal("||||y", File.ReadAllText(dest));
        }

        [Fact]
        public void CatchEntities()
        {
            marcxml mx = new marcxml();
            // Mode 0 gives the character itself; mode 1 gives its UTF-8 bytes C3 A9, held one per
            // char.
            Assert.Equal("caf\u00E9", mx.CatchEntities("caf&#x00E9;", 0));
            Assert.Equal("caf\u00C3\u00A9", mx.CatchEntities("caf&#x00E9;", 1));
        }
    }
}
