/*
 * Command-line front end that picks one of four conversions from the first argument and reports
 * the outcome as an exit code: 0 on success, 1 when the engine reports an error, 2 for bad usage
 * or an unknown command. marc2xml splits a binary MARC file into records and wraps each converted
 * record in one MARC21 slim collection. xml2mrk, xslt and xquery each hand their paths to a new
 * marcxml and print its error text on failure. Trailing name=value arguments become a Hashtable of
 * parameters through ReadPairs.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using mengine60;

namespace MarcXmlExample
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            // && binds tighter than ||, so every command needs three arguments, and xslt and
            // xquery need a fourth.
            if (args.Length < 3 || (args[0] == "xslt" || args[0] == "xquery") && args.Length < 4)
            {
                Console.Error.WriteLine("usage: marc2xml IN.mrc OUT.xml | xml2mrk IN.xml OUT.mrk | xslt IN.xml OUT STYLE.xsl [saxon] [name=value ...] | xquery QUERY OUT BASEURI [METHOD] [name=value ...]");
                return 2;
            }

            switch (args[0])
            {
                case "marc2xml":
                    return Marc2Xml(args[1], args[2]);
                case "xml2mrk":
                    {
                        marcxml mx = new marcxml();
                        // A count of -1 signals failure, and the reason is left in sXSLTError.
                        int count = mx.ReadMARCXML(args[1], args[2]);
                        if (count == -1)
                        {
                            Console.Error.WriteLine(mx.sXSLTError);
                            return 1;
                        }
                        Console.WriteLine(count + " records");
                        return 0;
                    }
                case "xslt":
                    {
                        // The optional engine word sits at index 4, so parameter pairs start one
                        // place later when it is present: xslt a.xml out s.xsl saxon x=1 reads its
                        // pairs from index 5.
                        bool saxon = args.Length > 4 && args[4] == "saxon";
                        marcxml mx = new marcxml(saxon ? XSLT_ENGINE.SAXON : XSLT_ENGINE.MSXML);
                        Hashtable vars = ReadPairs(args, saxon ? 5 : 4);
                        bool ok;
                        // With - as the input, the XML comes from standard input. The stream call
                        // returns a string, and an empty one counts as failure, while the file
                        // call reports success as 0.
                        if (args[1] == "-")
                            ok = mx.TransformXSLTStream(Console.In, args[2], args[3], false).Length > 0;
                        else
                            ok = mx.TransformXSLT(args[1], args[2], args[3], false, vars) == 0;
                        if (!ok)
                        {
                            Console.Error.WriteLine(mx.sXSLTError);
                            return 1;
                        }
                        return 0;
                    }
                case "xquery":
                    {
                        // A fifth argument without '=' is taken as the output method. So xquery
                        // q.xq out base text x=1 passes text and reads pairs from index 5, whereas
                        // xquery q.xq out base x=1 passes null.
                        bool method = args.Length > 4 && args[4].IndexOf('=') < 0;
                        marcxml mx = new marcxml();
                        // The order differs from the command line: args[2] is the output, args[1]
                        // the query and args[3] the base URI.
                        if (!mx.XQueryTransform("", args[2], args[1], args[3], method ? args[4] : null, ReadPairs(args, method ? 5 : 4)))
                        {
                            Console.Error.WriteLine(mx.sXQueryError);
                            return 1;
                        }
                        return 0;
                    }
            }

            Console.Error.WriteLine("unknown command: " + args[0]);
            return 2;
        }

        //the records' bytes one char a byte, as RecognizeUTF8 and ConvertUTF8 expect
        private static int Marc2Xml(string sSource, string sDest)
        {
            // Code page 1252 is used both to read and to write, so each char written out becomes
            // the byte it was read from. The converted XML is UTF-8 bytes held one per char, which
            // is why the header declares UTF-8.
            Encoding bytes = Encoding.GetEncoding(1252);
            marcxml mx = new marcxml();
            int count = 0, failed = 0;

            using (StreamWriter sw = new StreamWriter(sDest, false, bytes))
            {
                sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<marc:collection xmlns:marc=\"http://www.loc.gov/MARC21/slim\">\n");
                // 0x1D ends each MARC record. Split removes it from each piece and leaves one more
                // piece after the last record.
                foreach (string record in File.ReadAllText(sSource, bytes).Split((char)0x1D))
                {
                    // Blank pieces, such as the one after the final terminator or a trailing
                    // newline, are skipped and not counted.
                    if (record.Trim().Length == 0)
                        continue;

                    string xml = "";
                    if (mx.sXMLFile(record, ref xml) != 0)
                    {
                        failed++;
                        // count + failed is the 1-based position of this record among the
                        // non-blank ones.
                        Console.Error.WriteLine("record " + (count + failed) + " left out: " + mx.sXSLTError);
                        continue;
                    }
                    sw.Write(xml);
                    count++;
                }
                sw.Write("</marc:collection>\n");
            }

            Console.WriteLine(count + " records");
            // Any record that was left out makes the exit code 1, even though the others were
            // written.
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Returns null when no arguments follow start. Otherwise each argument is split at its
        /// first '=', so a=b=c gives a -&gt; b=c, and a repeated name keeps its last value.
        /// </summary>
        private static Hashtable ReadPairs(string[] args, int start)
        {
            if (args.Length <= start)
                return null;

            Hashtable vars = new Hashtable();
            for (int i = start; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                vars[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }
            return vars;
        }
    }
}
