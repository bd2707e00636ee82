/*
 * Tests the Saxon side of marcxml. One test runs XSLT through the SAXON engine with an included
 * stylesheet. Others run XQueryTransform with the query read from a file or an HTTP URL, binding
 * an external variable and resolving doc() against a base URI. The last checks that a query syntax
 * error comes back as false with a message.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using mengine60;
using Xunit;

namespace MarcEdit7.Core.Tests
{
    public class SaxonTests
    {
        [Fact]
        public void TransformXSLTWithSaxonIncludesAndStripsLeaderIndent()
        {
            string dir = MarcXmlTests.TempDir();
            string src = Path.Combine(dir, "in.xml"), dest = Path.Combine(dir, "out.mrk");
            File.WriteAllText(src, "<r><l>00000nam a2200000 a 4500</l></r>");
            // leader.xsl is named by a relative href, so it has to be resolved next to main.xsl.
            File.WriteAllText(Path.Combine(dir, "main.xsl"), "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                "<xsl:include href=\"leader.xsl\"/><xsl:output method=\"text\"/><xsl:param name=\"sourcefile\"/>" +
                "<xsl:template match=\"/\"><xsl:value-of select=\"$sourcefile\"/><xsl:text>&#10;   </xsl:text><xsl:apply-templates select=\"r/l\"/></xsl:template></xsl:stylesheet>");
            File.WriteAllText(Path.Combine(dir, "leader.xsl"), "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                "<xsl:template match=\"l\">=LDR  <xsl:value-of select=\".\"/></xsl:template></xsl:stylesheet>");

            marcxml mx = new marcxml(XSLT_ENGINE.SAXON);
            Assert.Equal(0, mx.TransformXSLT(src, dest, Path.Combine(dir, "main.xsl")));
            // The expected text keeps the newline from xsl:text but not the three spaces after it,
            // which are dropped before =LDR.
            Assert.Equal(src + "\n=LDR  00000nam a2200000 a 4500", File.ReadAllText(dest));
        }

        /// <summary>
        /// $tag is supplied from the parameter table, and doc('data.xml') is resolved against the
        /// base URI given to the call.
        /// </summary>
        private const string Query = "xquery version \"1.0\";\ndeclare namespace m = \"http://www.loc.gov/MARC21/slim\";\ndeclare variable $tag external;\n" +
            "for $f in doc('data.xml')//m:datafield[@tag = $tag] return string($f/m:subfield)";

        private static string Data(string dir)
        {
            File.WriteAllText(Path.Combine(dir, "data.xml"), "<collection xmlns=\"http://www.loc.gov/MARC21/slim\"><record>" +
                "<datafield tag=\"245\"><subfield>One</subfield></datafield><datafield tag=\"500\"><subfield>No</subfield></datafield>" +
                "<datafield tag=\"245\"><subfield>Two</subfield></datafield></record></collection>");
            // The trailing slash makes the directory itself the base, so data.xml resolves inside
            // it.
            return new Uri(dir + "/").AbsoluteUri;
        }

        [Fact]
        public void XQueryTransformReadsDocAndExternalVariable()
        {
            string dir = MarcXmlTests.TempDir();
            string query = Path.Combine(dir, "q.xq"), dest = Path.Combine(dir, "out.txt");
            File.WriteAllText(query, Query);
            Hashtable vars = new Hashtable();
            vars["tag"] = "245";

            marcxml mx = new marcxml();
            Assert.True(mx.XQueryTransform("", dest, query, Data(dir), "text", vars), mx.sXQueryError);
            // Both 245 matches are returned, and the text method joins them with a space.
            Assert.Equal("One Two", File.ReadAllText(dest));
        }

        [Fact]
        public void XQueryTransformReadsQueryFromUrl()
        {
            string dir = MarcXmlTests.TempDir();
            string dest = Path.Combine(dir, "out.txt");
            // Binding port 0 gets a free port from the system. The listener is stopped at once so
            // that HttpListener can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();

            HttpListener http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            // Serves a single request with the query text, then closes the response.
            Task serve = Task.Run(() =>
            {
                HttpListenerContext ctx = http.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(Query);
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            Hashtable vars = new Hashtable();
            vars["tag"] = "500";

            marcxml mx = new marcxml();
            bool ok = mx.XQueryTransform("", dest, url + "q.xq", Data(dir), "text", vars);
            // The listener is stopped only after the call, because the query is fetched during it.
            // The data file still comes from the local base URI.
            http.Stop();
            Assert.True(ok, mx.sXQueryError);
            Assert.Equal("No", File.ReadAllText(dest));
        }

        [Fact]
        public void XQueryTransformReportsSyntaxError()
        {
            string dir = MarcXmlTests.TempDir();
            string query = Path.Combine(dir, "bad.xq");
            File.WriteAllText(query, "for $x in (1, 2 return $x");

            marcxml mx = new marcxml();
            // The unclosed parenthesis makes compilation fail. This case passes null for both the
            // method and the parameters.
            Assert.False(mx.XQueryTransform("", Path.Combine(dir, "out.txt"), query, Data(dir), null, null));
            Assert.NotEqual("", mx.sXQueryError);
        }
    }
}
