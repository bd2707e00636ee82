// Stand-in for Saxon-HE's .NET API (namespace Saxon.Api), which no registry here serves: only the members
// that marcxml calls. XSLT is handed on to System.Xml.Xsl.XslCompiledTransform (XSLT 1.0), XQuery to the
// XPath2 package (XPath 2.0, the expression part of XQuery); the prolog is read here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Wmhelp.XPath2;
using Wmhelp.XPath2.MS;

namespace Saxon.Api
{
    public class Processor
    {
        /// <summary>
        /// The licensed flag is ignored here; in Saxon it requests a licensed edition's
        /// configuration instead of Saxon-HE.
        /// </summary>
        public Processor(bool licensed)
        {
        }

        public XQueryCompiler NewXQueryCompiler()
        {
            return new XQueryCompiler();
        }

        public XsltCompiler NewXsltCompiler()
        {
            return new XsltCompiler();
        }

        public DocumentBuilder NewDocumentBuilder()
        {
            return new DocumentBuilder();
        }

        public Serializer NewSerializer()
        {
            return new Serializer();
        }
    }

    public class QName
    {
        internal string Uri;
        internal string LocalName;

        public QName(string local) : this("", "", local)
        {
        }

        /// <summary>
        /// The prefix is dropped here, whereas Saxon's QName keeps it.
        /// </summary>
        public QName(string prefix, string uri, string local)
        {
            Uri = uri;
            LocalName = local;
        }
    }

    public class XdmValue
    {
        internal object Value;

        public XdmValue Simplify
        {
            // Returns this object unchanged; Saxon's Simplify can return another object, such as
            // the single item of a one-item sequence.
            get { return this; }
        }
    }

    public class XdmAtomicValue : XdmValue
    {
        public XdmAtomicValue(string s)
        {
            Value = s;
        }
    }

    public class XdmNode : XdmValue
    {
        internal XdmNode(XPathDocument doc)
        {
            Value = doc;
        }
    }

    public class DocumentBuilder
    {
        public XdmNode Build(XmlReader reader)
        {
            return new XdmNode(new XPathDocument(reader));
        }
    }

    public class Serializer
    {
        public static readonly QName METHOD = new QName("method");
        public static readonly QName INDENT = new QName("indent");

        private Dictionary<string, string> pProperties = new Dictionary<string, string>();
        private TextWriter pWriter;

        public void SetOutputProperty(QName name, string value)
        {
            pProperties[name.LocalName] = value;
        }

        public void SetOutputStream(Stream s)
        {
            pWriter = new StreamWriter(s, new UTF8Encoding(false));
        }

        public void SetOutputWriter(TextWriter w)
        {
            pWriter = w;
        }

        public void Close()
        {
            pWriter.Close();
        }

        internal string Property(QName name)
        {
            string value;
            return pProperties.TryGetValue(name.LocalName, out value) ? value : "";
        }

        internal void Write(string s)
        {
            pWriter.Write(s);
            pWriter.Flush();
        }
    }

    #region XSLT

    public class XsltCompiler
    {
        public XmlResolver XmlResolver { get; set; }

        public XsltExecutable Compile(Uri uri)
        {
            XslCompiledTransform xsl = new XslCompiledTransform();
            xsl.Load(uri.AbsoluteUri, XsltSettings.TrustedXslt, XmlResolver ?? new XmlUrlResolver());
            return new XsltExecutable(xsl);
        }
    }

    public class XsltExecutable
    {
        private XslCompiledTransform pTransform;

        internal XsltExecutable(XslCompiledTransform xsl)
        {
            pTransform = xsl;
        }

        public XsltTransformer Load()
        {
            return new XsltTransformer(pTransform);
        }
    }

    public class XsltTransformer
    {
        private XslCompiledTransform pTransform;
        private XsltArgumentList pArguments = new XsltArgumentList();

        internal XsltTransformer(XslCompiledTransform xsl)
        {
            pTransform = xsl;
        }

        public XdmNode InitialContextNode { get; set; }

        public void SetParameter(QName name, XdmValue value)
        {
            // Setting the same parameter twice throws here, because XsltArgumentList.AddParam
            // rejects a name that was already added, whereas Saxon replaces the earlier value.
            pArguments.AddParam(name.LocalName, name.Uri, value.Value);
        }

        public void Run(Serializer destination)
        {
            //written in xsl:output's encoding, so that the XML declaration names it
            MemoryStream ms = new MemoryStream();
            pTransform.Transform((XPathDocument)InitialContextNode.Value, pArguments, ms);
            ms.Position = 0;
            destination.Write(new StreamReader(ms, pTransform.OutputSettings.Encoding).ReadToEnd());
        }
    }

    #endregion

    #region XQuery

    public class XQueryCompiler
    {
        private static readonly Regex prolog = new Regex(@"^\s*(?:xquery\s+version\s+(?:""[^""]*""|'[^']*')(?:\s+encoding\s+(?:""[^""]*""|'[^']*'))?" +
            @"|declare\s+namespace\s+(?<prefix>[\w.-]+)\s*=\s*(?:""(?<uri>[^""]*)""|'(?<uri>[^']*)')" +
            @"|declare\s+variable\s+\$[\w.-]+(?:\s+as\s+[^;]+?)?\s+external)\s*;");

        //fn:doc(uri), which XPath2 lacks, resolved against the compiler's BaseUri
        [ThreadStatic]
        internal static string DocBaseUri;

        static XQueryCompiler()
        {
            FunctionTable.Inst.Add(XmlReservedNs.NsXQueryFunc, "doc", 1, XPath2ResultType.Navigator, (context, provider, args) =>
            {
                string href = args[0] is XPathItem ? ((XPathItem)args[0]).Value : args[0].ToString();
                return new XPathDocument(new Uri(new Uri(DocBaseUri), href).AbsoluteUri).CreateNavigator();
            }, true);
        }

        public string BaseUri { get; set; }

        public XQueryExecutable Compile(string query)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            Match m;
            while ((m = prolog.Match(query)).Success)
            {
                if (m.Groups["prefix"].Success)
                    ns.AddNamespace(m.Groups["prefix"].Value, m.Groups["uri"].Value);
                query = query.Substring(m.Length);
            }

            return new XQueryExecutable(XPath2Expression.Compile(query, ns), BaseUri);
        }
    }

    public class XQueryExecutable
    {
        private XPath2Expression pExpression;
        private string pBaseUri;

        internal XQueryExecutable(XPath2Expression expression, string baseUri)
        {
            pExpression = expression;
            pBaseUri = baseUri;
        }

        public XQueryEvaluator Load()
        {
            return new XQueryEvaluator(pExpression, pBaseUri);
        }
    }

    public class XQueryEvaluator
    {
        private XPath2Expression pExpression;
        private string pBaseUri;
        private Dictionary<XmlQualifiedName, object> pVariables = new Dictionary<XmlQualifiedName, object>();

        internal XQueryEvaluator(XPath2Expression expression, string baseUri)
        {
            pExpression = expression;
            pBaseUri = baseUri;
        }

        public void SetExternalVariable(QName name, XdmValue value)
        {
            pVariables[new XmlQualifiedName(name.LocalName, name.Uri)] = value.Value;
        }

        public void Run(Serializer destination)
        {
            // Only the method and indent properties are read here; Saxon's serializer honours the
            // other output properties as well.
            bool text = destination.Property(Serializer.METHOD) == "text";
            XmlWriterSettings ws = new XmlWriterSettings();
            ws.OmitXmlDeclaration = true;
            ws.ConformanceLevel = ConformanceLevel.Fragment;
            ws.Indent = destination.Property(Serializer.INDENT) == "yes";

            StringBuilder sb = new StringBuilder();
            bool atomic = false;
            XQueryCompiler.DocBaseUri = pBaseUri;
            foreach (XPathItem item in XPath2NodeIterator.Create(pExpression.Evaluate(null, pVariables)))
            {
                if (item.IsNode && !text)
                {
                    using (XmlWriter xw = XmlWriter.Create(sb, ws))
                        xw.WriteNode((XPathNavigator)item, false);
                }
                else
                {
                    //one space between neighbouring atomic values
                    if (atomic && !item.IsNode)
                        sb.Append(' ');
                    sb.Append(item.Value);
                }
                atomic = !item.IsNode;
            }

            destination.Write(sb.ToString());
        }
    }

    #endregion
}
