using System;
using System.Xml;

namespace mengine60
{
    internal enum XSLT_ENGINE
    {
        MSXML,
        SAXON
    }

    internal class mengine60
    {
        //MARCXML is written with the prefix marc bound to http://www.loc.gov/MARC21/slim
        internal static string gstem = "marc:";
    }

    internal class CustomeResolver : XmlUrlResolver
    {
        //xsl:include and xsl:import resolve next to the stylesheet's own Uri
    }

    internal class SaxonUri : Uri
    {
        public SaxonUri(Uri u) : base(u.AbsoluteUri)
        {
        }
    }
}
