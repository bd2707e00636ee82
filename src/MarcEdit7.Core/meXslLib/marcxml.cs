/*
 * Converts between binary MARC records, MARCXML and a line-based mnemonic text form ("=TAG  ..."),
 * and runs XSLT and XQuery transforms over files. sXMLFile parses one raw record's leader,
 * directory and data. It hands each field to ProcessRawMARC, which in turn uses ConvertUTF8,
 * RecognizeUTF8 and ReplaceEntities. ReadMARCXML goes the other way, streaming MARCXML into
 * mnemonic lines through the small Process* readers. TransformXSLT picks between
 * XslCompiledTransform and Saxon based on ty_Processor. Errors are not thrown to callers: methods
 * return a status code or empty string and leave the message in sXSLTError or sXQueryError.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ude;
using System.Text.RegularExpressions;
using System.Xml.Xsl;
using System.IO;
using System.Xml;
using System.Collections;
using System.Net;
using System.Reflection;


namespace mengine60
{
  /// <summary>
  /// One instance keeps shared state across calls: the chosen engine, the last error texts, the
  /// normalization form and flags that ReadMARCXML and ConvertUTF8 set but never clear.
  /// </summary>
  internal class marcxml
    {
        /// <summary>
        /// Set to true by ConvertUTF8 whenever it runs a MARC-8 conversion; nothing in this class
        /// resets it.
        /// </summary>
        public bool bool_AlreadyUTF8 = false;

        #region PrivateMembers

        /// <summary>
        /// Passed to every MARCDictionary that ConvertUTF8 creates, so it controls the Unicode
        /// normalization of converted text.
        /// </summary>
        private System.Text.NormalizationForm pUTFNormalization = System.Text.NormalizationForm.FormD;
        /// <summary>
        /// Backing field for TruncatedXMLRecord; ReadMARCXML only ever sets it to true.
        /// </summary>
        private bool pTruncatedXMLRecord = false;
        /// <summary>
        /// Backing field for GenericLeaderGenerated, set when ReadMARCXML has to supply
        /// GENERIC_LEADER for a record with no leader.
        /// </summary>
        private bool pGenericLeaderGenerated = false;
        /// <summary>
        /// Written in place of a leader for any record whose MARCXML has no usable leader element.
        /// </summary>
        private const string GENERIC_LEADER = "=LDR  00000nam a2200000Ia 4500";

        #endregion

        #region Properties
        public System.Text.NormalizationForm UTFNormalization
        {
            get { return pUTFNormalization; }
            set { pUTFNormalization = value; }
        }

        internal bool TruncatedXMLRecord
        {
            get { return pTruncatedXMLRecord; }
            set { pTruncatedXMLRecord = value; }
        }

        internal bool GenericLeaderGenerated
        {
            get { return pGenericLeaderGenerated; }
            set { pGenericLeaderGenerated = value; }
        }

        #endregion



        #region LocalVariables

        /// <summary>
        /// Selects the branch TransformXSLT takes; anything other than SAXON goes to the
        /// XslCompiledTransform branch.
        /// </summary>
        internal XSLT_ENGINE ty_Processor = XSLT_ENGINE.MSXML;

        /// <summary>
        /// Holds the text of the last failure from sXMLFile, ReadMARCXML and the XSLT methods;
        /// callers read it after a negative or empty return.
        /// </summary>
        internal string sXSLTError = "";
        /// <summary>
        /// Matches any character from 0x00 to 0x1F; ReplaceEntities turns each match into a space.
        /// </summary>
        internal System.Text.RegularExpressions.Regex staticReg = new System.Text.RegularExpressions.Regex(@"[\x00-\x1F]", RegexOptions.Compiled);
        /// <summary>
        /// Used by CatchEntities; the "chars" group is parsed as hexadecimal to produce a single
        /// character.
        /// </summary>
        internal System.Text.RegularExpressions.Regex staticReg2 = new System.Text.RegularExpressions.Regex("(?<start>" + (char)92 + "&" + (char)35 + (char)120 + ")(?<chars>[a-zA-Z0-9]" + (char)42 + ")(?<end>" + (char)59 + ")", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Year, month and day are concatenated without zero padding, so month 3 and day 5 add just
        /// the two digits 3 and 5 and the length varies; the value is fixed when the object is
        /// built.
        /// </summary>
        internal string staticDate = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString();

        /// <summary>
        /// Receives the full exception text when XQueryTransform fails.
        /// </summary>
        internal string sXQueryError = "";

        #endregion
        /// <summary>
        /// Defaults to the XslCompiledTransform engine.
        /// </summary>
        public marcxml()
        {
            // Referencing the type forces its assembly to load when the object is built.
            GC.KeepAlive(typeof(sun.nio.cs.ext.ExtendedCharsets));
            ty_Processor = XSLT_ENGINE.MSXML;
        }

        #region newargs

        /// <summary>
        /// Lets the caller choose the XSLT engine up front; ty_Processor can also be changed later.
        /// </summary>
        public marcxml(XSLT_ENGINE ty)
        {
            GC.KeepAlive(typeof(sun.nio.cs.ext.ExtendedCharsets));
            ty_Processor = ty;
        }

        #endregion

        /// <summary>
        /// Splits the absolute URI on "/" and replaces every segment containing "%20" followed by a
        /// digit with "."; for example a segment "My%201" becomes ".", and all other segments pass
        /// through unchanged.
        /// </summary>
        internal string FixLocalUri(Uri u)
        {
            string[] parts = u.AbsoluteUri.Split("/".ToCharArray());
            for (int i = 0; i < parts.Length; i++)
            {
                if (Regex.IsMatch(parts[i], "%20[0-9]"))
                {
                    parts[i] = ".";
                }
            }
            string str = String.Join("/", parts);

            return str;
        } 
        /// <summary>
        /// Compiles an XQuery with Saxon, binds optional external variables and serializes the
        /// result to sDest with indenting. Returns true on success. On any failure it returns
        /// false, with the exception text in sXQueryError.
        /// </summary>
        public bool XQueryTransform(string sSource, string sDest, string sXQuery, string sbaseUri, string sOutput, System.Collections.Hashtable hashvars)
        {
            try
            {

                // A null or blank output method falls back to "xml".
                if (sOutput == null || sOutput.Trim().Length == 0)
                    sOutput = "xml";

                Saxon.Api.Processor processor = new Saxon.Api.Processor(false);
                Saxon.Api.XQueryCompiler compiler = processor.NewXQueryCompiler();

                // sbaseUri must be absolute, or the Uri constructor throws and the method returns
                // false.
                Uri uri = new Uri(sbaseUri, UriKind.Absolute);
                compiler.BaseUri = uri.AbsoluteUri;

                Saxon.Api.XQueryExecutable expression = null;

                // A query path starting with "http" is downloaded through ReadURI, blocking on the
                // task; anything else is treated as a local file path.
                if (sXQuery.StartsWith("http"))
                {
                    //We're going to read the data from the URL given
                    string sData = ReadURI(sXQuery).Result;

                    expression = compiler.Compile(sData);
                }
                else
                {
                    // Reads the whole query file as text before compiling; the reader is closed
                    // only after a successful compile.
                    System.IO.StreamReader sr = new System.IO.StreamReader(sXQuery, false);
                    expression = compiler.Compile(sr.ReadToEnd());
                    sr.Close();
                }

                // The evaluator must exist before variables are bound, since SetExternalVariable
                // is called on it.
                Saxon.Api.XQueryEvaluator evaluator = expression.Load();


                if (hashvars != null && hashvars.Count > 0)
                {
                    Saxon.Api.QName[] qn = new Saxon.Api.QName[hashvars.Count];
                    int i = 0;
                    // Every key must be a string, because the foreach casts each key. Each value
                    // is passed as an atomic string built from its ToString.
                    foreach (string str in hashvars.Keys)
                    {
                        qn[i] = new Saxon.Api.QName(str);

                        evaluator.SetExternalVariable(qn[i], new Saxon.Api.XdmAtomicValue(hashvars[str].ToString()).Simplify);

                        i++;
                     }
                }


                // FileMode.Create overwrites any existing sDest. The serializer is closed only
                // after Run completes.
                Saxon.Api.Serializer serializer = processor.NewSerializer();
                serializer.SetOutputProperty(Saxon.Api.Serializer.METHOD, sOutput);
                serializer.SetOutputProperty(Saxon.Api.Serializer.INDENT, "yes");
                serializer.SetOutputStream(new FileStream(sDest, FileMode.Create, FileAccess.Write));
                evaluator.Run(serializer);
                serializer.Close();

                return true;
            }
            catch (Exception e)
            {
                // Any exception, including a failed download or a compile error, lands here.
                sXQueryError = e.ToString();
                return false;
            }

        }

        /// <summary>
        /// Changes process-wide ServicePointManager settings, so the effect outlasts the call and
        /// applies to every other request in the process.
        /// </summary>
        private void SetUp()
        {
            ServicePointManager.Expect100Continue = true;

            // ORs every SecurityProtocolType value except SystemDefault into the current set, so
            // previously enabled protocols stay enabled.
            foreach (SecurityProtocolType type in Enum.GetValues(typeof(SecurityProtocolType)))
            {
                if (type != SecurityProtocolType.SystemDefault)
                {
                    ServicePointManager.SecurityProtocol |= type;
                }
            }
        }

        /// <summary>
        /// Downloads a URL as a string with a fresh HttpClient each call. Redirects are followed,
        /// and the user-agent header defaults to the given value. HTTP or network errors surface as
        /// exceptions to whoever awaits the task.
        /// </summary>
        internal async System.Threading.Tasks.Task<string> ReadURI(string sURL, string str_useragent = "MarcEdit 7.2")
        {
            this.SetUp();

            var handler = new System.Net.Http.HttpClientHandler
            {
                AllowAutoRedirect = true,
                CheckCertificateRevocationList = false
            };

            // Accepts the server certificate only when the platform reports no SSL policy errors.
            handler.ServerCertificateCustomValidationCallback +=
                (msg, cert, chain, errors) => { return errors == System.Net.Security.SslPolicyErrors.None; };

            System.Net.Http.HttpClient hc = new System.Net.Http.HttpClient(handler);
            hc.DefaultRequestHeaders.UserAgent.TryParseAdd(str_useragent);
            
            // ConfigureAwait(false) lets the continuation run off the caller's context, which
            // matters because XQueryTransform blocks on .Result.
            string str = await hc.GetStringAsync(sURL).ConfigureAwait(false);

            return str;
        }

        /// <summary>
        /// Converts one binary MARC record into a MARCXML record element returned through
        /// ret_string. Returns 0 on success and -1 on failure, with the error in sXSLTError. An
        /// empty input returns 0 and leaves ret_string untouched.
        /// </summary>
        public int sXMLFile(string str_MARC, ref string ret_string, Encoding custom_encoding = null)
        {
            int IntDirectoryEnd=0;
            int IntFieldLength=0;
            int IntPos=0; 
            int IntFieldStart=0;
            string tmpTag="".PadRight(3);
            string tmp_ind ="".PadRight(2);
            string BlockLeader="".PadRight(24);
	        string BlockData="";
	        string tmpStr="";
	        int int_IndicatorCount=0;

            sXSLTError = "";
  	        System.Text.StringBuilder sb2 = new System.Text.StringBuilder(3500);
            System.Text.StringBuilder sb1 = new System.Text.StringBuilder(100000);

            try
            {
                // A record shorter than 24 characters makes Substring throw, which the catch turns
                // into -1.
                if (str_MARC.Length == 0)
                    return 0;

                sb2.Append(str_MARC);
               
                // The first 24 characters are the leader. Everything after it is directory, then
                // data.
                BlockLeader = sb2.ToString().Substring(0,24) ;

                // Leader position 9 is forced to "a" in the output whatever the input holds.
                BlockLeader = BlockLeader.Substring(0, 9) + "a" + BlockLeader.Substring(10);

                sb2.Remove(0, 24);

                // Leader position 10 gives the indicator count; a non-digit there falls back to 2.
                if (IsNumeric(BlockLeader.Substring(10, 1)) == false)
                    int_IndicatorCount = 2;
                else
                    int_IndicatorCount = Convert.ToInt32(BlockLeader.Substring(10, 1)); 

                // The first 0x1E character ends the directory. BlockData is everything after it,
                // and the directory is what remains in sb2.
                IntDirectoryEnd = sb2.ToString().IndexOf((char)0x1e);
                BlockData = sb2.ToString().Substring(IntDirectoryEnd + 1);

                sb2.Remove(IntDirectoryEnd, sb2.Length - IntDirectoryEnd);
 
               IntPos=0;
                // Each directory entry is 12 characters: a 3-character tag, a 4-digit length and a
                // 5-digit start offset. For example "245001500120" reads as tag 245, length 15 and
                // start 120.
                tmpTag=sb2.ToString(0,3);
                IntPos = IntPos + 3;
                IntFieldLength = Convert.ToInt32(sb2.ToString(IntPos, 4));
                IntPos = IntPos + 4;
                IntFieldStart = Convert.ToInt32(sb2.ToString(IntPos, 5));
                // The field is taken from BlockData at its start offset with length minus one,
                // dropping the field's final terminator character. In the example above, that is
                // 14 characters from offset 120.
                IntPos = IntPos + 5;
               //set string
                tmpStr = BlockData.Substring(IntFieldStart, IntFieldLength - 1);
              
                // For numeric tags 010 and up, blank indicator positions become backslashes so
                // ProcessRawMARC can read them as indicators. Tags below 010 are control fields
                // and are left as they are.
                if (IsNumeric(tmpTag))
                {
                    if(Convert.ToInt32(tmpTag) >= 10)
                    {
                    //have to fix tags that don't have 2 indicator positions
                    tmpStr = tmpStr.Substring(0, int_IndicatorCount).Replace(" ","\\") + tmpStr.Substring(int_IndicatorCount, tmpStr.Length - (int_IndicatorCount));
                    }
                }
                else
                {
                    // A non-numeric tag is treated as a data field only when its indicator slot
                    // has no character 31. Otherwise it is left alone, and ProcessRawMARC will
                    // make it a control field.
                    tmp_ind = tmpStr.Substring(0, int_IndicatorCount);
                    if (tmp_ind.IndexOf((char)31) < 0)
                    {
                        tmp_ind = tmp_ind.Replace(" ", "\\");
                        tmpStr = tmp_ind + tmpStr.Substring(int_IndicatorCount, tmpStr.Length - (int_IndicatorCount));
                    }
                }

                // The first field is converted before the loop so the record and leader elements
                // can be opened in front of it.
                tmpStr = ProcessRawMARC("=" + tmpTag + "  " + tmpStr, int_IndicatorCount); //This is done at a lower level
             
                // Every element name is prefixed with the gstem value, and the leader goes through
                // the same encoding and escaping as field data.
                sb1.Append("<" + mengine60.gstem + "record><" + mengine60.gstem + "leader>" + ReplaceEntities(ConvertUTF8(BlockLeader,custom_encoding)) + "</" + mengine60.gstem + "leader>\n" + tmpStr + "\n");
                

                // Loops over the remaining 12-character directory entries until the directory text
                // is used up.
                while (IntPos < sb2.Length) 
                {
                    tmpTag=sb2.ToString(IntPos, 3);
               		IntPos = IntPos + 3;
                	IntFieldLength = Convert.ToInt32(sb2.ToString(IntPos, 4));
                	IntPos = IntPos + 4;
                	IntFieldStart = Convert.ToInt32(sb2.ToString(IntPos, 5));
                	IntPos = IntPos + 5;

               //set string
                tmpStr = BlockData.Substring(IntFieldStart, IntFieldLength - 1);
 
                if (IsNumeric(tmpTag))
                {
                    if (Convert.ToInt32(tmpTag) >= 10)
                    {
                        //have to fix tags that don't have 2 indicator positions
                        tmpStr = tmpStr.Substring(0, int_IndicatorCount).Replace(" ", "\\") + tmpStr.Substring(int_IndicatorCount, tmpStr.Length - (int_IndicatorCount));
                    }
                }
                else
                {
                    tmp_ind = tmpStr.Substring(0, int_IndicatorCount);
                    if (tmp_ind.IndexOf((char)31) < 0)
                    {
                        tmp_ind = tmp_ind.Replace(" ", "\\");
                        tmpStr = tmp_ind + tmpStr.Substring(int_IndicatorCount, tmpStr.Length - (int_IndicatorCount));
                    }
                }
              
                    // Each field goes through the same indicator rewriting and conversion as the
                    // first one.
                    tmpStr = ProcessRawMARC("=" + tmpTag + "  " + tmpStr, int_IndicatorCount, custom_encoding); //This is done at a lower level
                    sb1.Append(tmpStr);
                    
                }
                // Turns every "{bsol}" placeholder in the built XML back into a backslash.
                sb1.Replace("{bsol}", "\\");

                ret_string= sb1.ToString() + "</" + mengine60.gstem + "record>\n";
                return 0;
            }
            catch (Exception e)
            {
                sXSLTError = e.ToString();
                return -1;
            }
        }
    
        /// <summary>
        /// Turns one mnemonic line ("=" + 3-character tag + two spaces + data) into a controlfield
        /// or datafield element. Data-field data starts with int_ind indicator characters, followed
        /// by subfields split on character 31.
        /// </summary>
        public string ProcessRawMARC(string tmp_Data, int int_ind, Encoding custom_encoding = null)
        {
            int IntPos = 0;
            int int_Part=0;
            StringBuilder strReturn = new StringBuilder(tmp_Data.Length * 3);
            string tmpDelimiter="";
            string tmpInd="";

            //some names have bad codes - these need to be handled   
            if (IsNumeric(tmp_Data.Substring(1, 3)) == true)
            {
                // IntPos serves two purposes. For numeric tags it holds the tag number, and later
                // it marks the field kind: values below 10 mean controlfield and 10 or more mean
                // datafield.
                IntPos = Convert.ToInt32(tmp_Data.Substring(1, 3));
                // The data from offset 6 onward is written as the control field's content.
                if (IntPos < 10)
                    strReturn.Append("<" + mengine60.gstem + "controlfield tag=\"" + ReplaceEntities(tmp_Data.Substring(1, 3)) + "\">" + ReplaceEntities(ConvertUTF8(tmp_Data.Substring(6), custom_encoding)));
                else
                    strReturn.Append("<" + mengine60.gstem + "datafield tag=\"" + ReplaceEntities(tmp_Data.Substring(1, 3)) + "\"");
            }
            else if (tmp_Data.Substring(6, 2).IndexOf((char)31) == 0)
            {
                    // A non-numeric tag whose data begins with a subfield delimiter becomes a
                    // control field; IntPos 9 routes it to the controlfield close.
                    strReturn.Append("<" + mengine60.gstem + "controlfield tag=\"" + ReplaceEntities(tmp_Data.Substring(1, 3)) + "\">" + ReplaceEntities(ConvertUTF8(tmp_Data.Substring(6),custom_encoding)));
                   IntPos = 9;               
            }
            else
            {
                // Any other non-numeric tag is a data field; IntPos 20 routes it to the indicator
                // and subfield branch.
                strReturn.Append("<" + mengine60.gstem + "datafield tag=\"" + ReplaceEntities((tmp_Data.Substring(1, 3))) + "\"");
                IntPos = 20;
            }

            // Part 0 holds the tag, spacing and indicators. Each later part is a one-character
            // subfield code followed by its value.
            string[] strParts = tmp_Data.Split((char)31);

    	
            // get indicators if present.
	        if (IntPos >= 10)
	        {
	            // Indicator i is read from offset 5+i, so with two indicators the characters at
	            // offsets 6 and 7 are read. A backslash becomes a blank attribute value.
	            for (int i = 1; i < int_ind+1; i++)
	            {
	                tmpInd = tmp_Data.Substring(5 + i, 1);
	                if (tmpInd != "\\")
	                {
	                    strReturn.Append(" ind" + i.ToString() + "=\"" + ReplaceEntities(tmpInd) + "\"");
	                }
	                else
	                {
	                    strReturn.Append(" ind" + i.ToString() + "=\" \"");
	                }	
	            }
                strReturn.Append(">");

	            //this builds the subfield codes
	            for (int_Part = 1; int_Part < strParts.Length; int_Part++)
	            {
	                // Empty parts, produced by two adjacent delimiters or a trailing delimiter,
	                // are skipped.
	                if (strParts[int_Part].Length > 0)
	                {
                	    // For a part "aTitle", the code is "a" and the subfield text is "Title",
                	    // after conversion and escaping.
                	    tmpDelimiter=ReplaceEntities(strParts[int_Part].Substring(0, 1));
                	    strReturn.Append("<" + mengine60.gstem + "subfield code=\"" + tmpDelimiter + "\">" + ReplaceEntities(ConvertUTF8(strParts[int_Part].Substring(1),custom_encoding)) + "</" + mengine60.gstem + "subfield>");
	                }
            	}

	            strReturn.Append("</" + mengine60.gstem + "datafield>");
	        }
	        else
                strReturn.Append("</" + mengine60.gstem + "controlfield>");

            return strReturn.ToString();        

        }

        #region supportingfunctions
        /// <summary>
        /// Returns the text unchanged if RecognizeUTF8 reports UTF-8. Otherwise it converts MARC-8
        /// to UTF-8 only when an escape character or a character above 128 is present. Plain ASCII
        /// passes through with only character 26 removed.
        /// </summary>
        private string ConvertUTF8(string s, Encoding custom_encoding = null)
        {
            if (RecognizeUTF8(s.ToCharArray()) == 1)
                return s;
               
            marc82utf8.MARCDictionary md=new marc82utf8.MARCDictionary();
            md.UTFNormalize = UTFNormalization;

            bool test8 = false;
            // Character 26 is stripped before the scan, so it never appears in converted output.
            s = s.Replace(((char)26).ToString(), "");

            // Stops at the first character 27 or the first character with a code above 128;
            // character 128 itself does not trigger conversion.
            for (int Count = 0; Count < s.Length; Count++)
            {
                if (Convert.ToInt32(s[Count]) == 27)
                {
                    test8 = true;
                    break;
                }
                else if (Convert.ToInt32(s[Count]) > 128)
                {
                    test8 = true;
                    break;
                }
            }
            if (test8)
            {
                if (md == null)
                    md = new marc82utf8.MARCDictionary();

                md.UTFNormalize = UTFNormalization;
                // The conversion is done by MARCDictionary, using the current normalization form.
                s = md.MARC8UTF8(s);
            //reevaluate
                byte[] b = System.Text.Encoding.UTF8.GetBytes(s);
            // The UTF-8 bytes of the converted text are re-read as code page 1252 characters. The
            // returned string therefore carries one character per UTF-8 byte.
            s = System.Text.Encoding.GetEncoding(1252).GetString(b);

            bool_AlreadyUTF8 = true;
        }

            return s;
    
        }
        /// <summary>
        /// Escapes the four XML-special characters and then replaces every control character (0x00
        /// to 0x1F, including tab and newline) with a space.
        /// </summary>
        public string ReplaceEntities(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            sb.Append(s);
            // "&" must be escaped first; otherwise the ampersands of the later entities would be
            // escaped again.
            sb = sb.Replace("&", "&amp;");
            sb = sb.Replace(">", "&gt;");
            sb = sb.Replace("<", "&lt;");
            sb = sb.Replace("\"", "&quot;");

            if (staticReg.IsMatch(sb.ToString()) == true)
                return staticReg.Replace(sb.ToString(), " ");
            else
                return sb.ToString();

        }
        /// <summary>
        /// Runs an XslCompiledTransform over a text reader and writes UTF-8 without a byte order
        /// mark to sDest. Returns sDest on success and an empty string on failure, with the error
        /// in sXSLTError.
        /// </summary>
        public string TransformXSLTStream(TextReader rSource, string sDest, string sXSLT, bool bRemote)
        {
            XmlTextReader xr = new XmlTextReader(rSource);
            // When remote access is off, the source reader's resolver is cleared so external
            // resources are not fetched.
            if (bRemote == false)
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.XmlResolver = null;
                xr.XmlResolver = null;
                System.Xml.XmlReader.Create(xr, settings);
            }

            System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding(false);

            System.IO.StreamWriter sw = new System.IO.StreamWriter(sDest, false, enc);

            XslCompiledTransform xd = new XslCompiledTransform();

            try
            {
                // Loading the stylesheet by path uses the default XslCompiledTransform settings.
                xd.Load(sXSLT);
                xd.Transform(xr, null, sw);
                xr.Close();
                sw.Close();
                return sDest;
            }
            catch (Exception e)
            {
                sXSLTError= e.ToString();
                xr.Close();
                sw.Close();
                xr.Close();
                return "";

            }
        }

        /// <summary>
        /// Streams a MARCXML file into mnemonic text, writing one block per record headed by its
        /// leader line. Returns the number of records written, or -1 on a reader or parse failure.
        /// Element names are matched by local name, so any namespace prefix is accepted.
        /// </summary>
        public int ReadMARCXML(string sSource, string sDest)
        {
            System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding(false);

            // The output file is created or overwritten before the source is opened, so a bad
            // source path still leaves an empty sDest.
            StreamWriter swMarc = new StreamWriter(sDest, false, utf);
            XmlTextReader xr;

            try
            {
                xr = new XmlTextReader(sSource);
            }
            catch (Exception e)
            {
                sXSLTError = e.ToString();
                return -1;
            }


            string tmpData = "";
            string tmpfield = "";
            int int_Count=0;
            bool truncate = false;
            string Offset06 = "";
            // Placeholder that stands in for one 008 character while the record is built; it is
            // swapped back just before the record is written.
            string largeCoding = "{ME008P38}";
            string TempLeader = "";
            try
            {
                while (xr.Read() == true)
                {
                    if (xr.NodeType == XmlNodeType.Element)
                    {
                        // Each record element is read child by child until the first end element,
                        // which closes the record.
                        if (xr.LocalName == "record")
                        {
                            while (xr.Read() && xr.NodeType != XmlNodeType.EndElement)
                            {
                                switch (xr.LocalName)
                                {
                                    case "leader":
                                        if (xr.IsEmptyElement == false)
                                        {
                                            // ProcessLeader leaves the reader past the leader
                                            // text. An empty leader element keeps the previous
                                            // TempLeader, which is cleared after every record.
                                            tmpfield = ProcessLeader(xr);
                                            TempLeader = tmpfield;
                                        }

                                        break;
                                    case "controlfield":
                                        if (xr.IsEmptyElement == false)
                                        {
                                            tmpfield = "";
                                            tmpfield = ProcessControlNumber(xr);
                                            // "=008  " is 6 characters, so index 44 is 008 data
                                            // position 38. That character is saved in Offset06 and
                                            // replaced by the placeholder.
                                            if (tmpfield.StartsWith("=008") == true && tmpfield.Length > 45)
                                            {
                                                Offset06 = tmpfield.Substring(44, 1);
                                                tmpfield = tmpfield.Substring(0, 44) + largeCoding + tmpfield.Substring(45);
                                            }
                                            tmpData += tmpfield;
                                        }
                                        break;
                                    case "datafield":
                                        // Once truncation starts, every further datafield in the
                                        // record is skipped, while controlfields are still added.
                                        if (truncate == false)
                                        {
                                            if (xr.IsEmptyElement == false)
                                            {

                                                tmpfield = "";
                                                // ProcessDataField returns "=TAG  " plus two
                                                // indicators, which is always 8 characters; the
                                                // split logic below relies on that length.
                                                tmpfield = ProcessDataField(xr);
                                           
                                                // Subfields are appended as "$" + code + value until
                                                // the datafield's end element.
                                                while (xr.Read() && xr.NodeType != XmlNodeType.EndElement)
                                                {
                                                    if (xr.LocalName == "subfield")
                                                    {                                                  
                                                        tmpfield += ProcessDataSubfield(xr);
                                                    }
                                                }

                                                try
                                                {
                                                    // A field over 8500 characters is broken into
                                                    // several lines carrying the same tag, indicators
                                                    // and current subfield code.
                                                    if (tmpfield.Length > 8500)
                                                    {
                                                        string tmpSplit = "";
                                                        //we have something too long.  Okay.  Lets grab 8500 bytes
                                                        int splitPoint = tmpfield.LastIndexOf(". ", 8500);
                                                        // Prefers the last ". " at or before index 8500, but
                                                        // only if it is at index 6000 or later; otherwise it
                                                        // breaks after the last space. For example, ". " at
                                                        // 7000 splits at 7002, while ". " at 5000 falls back
                                                        // to the last space.
                                                        if (splitPoint < 0 || splitPoint < 6000)
                                                        {
                                                            splitPoint = tmpfield.LastIndexOf(" ", 8500);
                                                            splitPoint = splitPoint + 1;
                                                        }
                                                        else
                                                        {
                                                            splitPoint = splitPoint + 2;
                                                        }


                                                        // tmpSplit collects the finished lines, and tmpfield
                                                        // keeps the unsplit rest.
                                                        tmpSplit = tmpfield.Substring(0, splitPoint);
                                                        tmpfield = tmpfield.Substring(splitPoint);

                                                        while (tmpfield.Length > 0)
                                                        {

                                                            if (tmpfield.Length > 8500)
                                                            {
                                                                //we have more - now we have to split and iterate
                                                                splitPoint = tmpfield.LastIndexOf(". ", 8500);
                                                                if (splitPoint < 0 || splitPoint < 6000)
                                                                {
                                                                    splitPoint = tmpfield.LastIndexOf(" ", 8500);
                                                                    splitPoint = splitPoint + 1;
                                                                }
                                                                else
                                                                {
                                                                    splitPoint = splitPoint + 2;
                                                                }

                                                                // The continuation line reuses the first 8
                                                                // characters of the field and the "$" plus code of
                                                                // the last subfield seen in the text collected so
                                                                // far. This lets a value broken mid-subfield
                                                                // continue under the same code.
                                                                int removePoint = tmpSplit.LastIndexOf("$");

                                                                //Add the field tag, indicators and subfield code back in
                                                                tmpSplit = tmpSplit + "\n" + tmpSplit.Substring(0, 8) + tmpSplit.Substring(removePoint, 2) +
                                                                    tmpfield.Substring(0, splitPoint).TrimStart(' ');

                                                                tmpfield = tmpfield.Substring(splitPoint);
                                                            }
                                                            else
                                                            {
                                                                int removePoint = tmpSplit.LastIndexOf("$");
                                                                tmpSplit = tmpSplit + "\n" + tmpSplit.Substring(0, 8) + tmpSplit.Substring(removePoint, 2) + tmpfield.TrimStart(' ');
                                                                tmpfield = "";
                                                            }
                                                        }

                                                        // The field becomes the joined multi-line text, with
                                                        // lines separated by "\n".
                                                        tmpfield = tmpSplit;

                                                    }
                                                }
                                                catch { }
                                                // Fields are added only while the record text stays
                                                // under 70000 characters. The first field that would
                                                // cross that limit starts truncation and sets
                                                // TruncatedXMLRecord.
                                                if (tmpData.Length + tmpfield.Length < 70000)
                                                {
                                                    tmpData = tmpData + tmpfield + '\n';
                                                }
                                                else
                                                {
                                                    truncate = true;
                                                    TruncatedXMLRecord = true;
                                                }


                                            }
                                        }
                                        break;
                                }
                            }

                        }

                        //Okay.  If there is anything in tmpData, then we should record this
                        if (tmpData.Trim().Length != 0)
                        {
                            // A record is counted only if it produced some non-blank field text; a
                            // record with only a leader is not written.
                            int_Count = int_Count + 1;
                            //Return the 008 to the proper content
                            if (truncate)
                            {
                                // A truncated record gets "s" at 008 position 38; otherwise the
                                // saved original character is restored.
                                tmpData = tmpData.Replace(largeCoding, "s");
                            }
                            else
                            {
                                tmpData = tmpData.Replace(largeCoding, Offset06);
                            }
                            //Load in leader/content and send to the file.
                            if (TempLeader.Trim().Length == 0)
                            {
                                // A missing or blank leader is replaced by GENERIC_LEADER, and the
                                // flag is raised for the caller.
                                TempLeader = GENERIC_LEADER;
                                GenericLeaderGenerated = true;
                            }

                            // Environment.NewLine separates the leader from the fields, while the
                            // fields themselves end with "\n".
                            tmpData = TempLeader + Environment.NewLine + tmpData;
                            swMarc.WriteLine(tmpData);
                            truncate = false;

                            Offset06 = "";
                        }
                        // Leader and data are cleared after every element start, so nothing
                        // carries over into the next record.
                        TempLeader = "";
                        tmpData = "";
                    }
                }
            }
            catch (XmlException xe)
            {
                //LineNumber and Position
                sXSLTError = "LineNumber: " + xe.LineNumber.ToString() + "\nLine Position: " + xe.LinePosition.ToString() + "\n\n";

                // For XML errors only the line and position are kept, not the exception text.
                swMarc.Close();
                xr.Close();
                return -1;
            }
            catch (Exception e)
            {
                // Other errors, such as a null indicator attribute, report the reader's current
                // line and position.
                sXSLTError = "LineNumber: " + xr.LineNumber.ToString() + "\nLine Position: " + xr.LinePosition.ToString() + "\n\n";
                swMarc.Close();
                xr.Close();
                return -1;
            }
                swMarc.Close();
                xr.Close();

            // On success, the count of records written.
            return int_Count;
        }

        /// <summary>
        /// Reads the code attribute and the element's text, returning "$" + code + value with
        /// MARC-sensitive characters normalized.
        /// </summary>
        private string ProcessDataSubfield(XmlTextReader rd)
        {
            //This function is hard, because these are xml nodes.  They don't come across the same way you'd expect.  Ugh
            string tmpAttribute = "";
            string tmpVal = "";
            tmpAttribute = rd.GetAttribute("code");
            tmpVal = rd.ReadString();
            tmpVal = NormalizeForMARC(tmpVal);
            return "$" + tmpAttribute + tmpVal;
        }

        /// <summary>
        /// Builds the "=TAG  " header with two indicators; a blank or space indicator becomes a
        /// backslash.
        /// </summary>
        private string ProcessDataField(XmlTextReader rd)
        {
            string tmpVal1 = "";
            string tmpVal2 = "";
            string tmpAttribute = "";
            tmpAttribute = rd.GetAttribute("tag");
            tmpVal1 = rd.GetAttribute("ind1");
            tmpVal2 = rd.GetAttribute("ind2");

            // Both ind1 and ind2 must be present. A missing attribute is null, so Trim throws, and
            // ReadMARCXML then returns -1.
            if (tmpVal1.Trim().Length == 0)
                tmpVal1 = "\\";

            if (tmpVal2.Trim().Length == 0)
                tmpVal2 = "\\";
            tmpVal1 = tmpVal1.Replace(" ", "\\");
            tmpVal2 = tmpVal2.Replace(" ", "\\");
            return "=" + tmpAttribute + "  " + tmpVal1 + tmpVal2;
        }

        /// <summary>
        /// Returns "=TAG  value" plus a newline. A blank value returns an empty string, so that
        /// control field is dropped.
        /// </summary>
        private string ProcessControlNumber(XmlTextReader rd)
        {
            string tmpVal1 = "";
            string tmpVal2 = "";
            string tmpReturn = "";

            tmpVal1 = rd.GetAttribute("tag");
            tmpVal2 = rd.ReadString();
            if (tmpVal2.Trim().Length != 0)
                tmpReturn = "=" + tmpVal1 + "  " + NormalizeForMARC(tmpVal2) + "\n";

            return tmpReturn;
        }

        private string NormalizeForMARC(string tmp)
        {
            // "$" becomes "{dollar}" so it cannot be read as a subfield delimiter. Line breaks,
            // tabs and the Unicode line and paragraph separators become spaces, keeping each field
            // on one line.
            tmp = tmp.Replace("$", "{dollar}").Replace("\n", " ").Replace("\r", " ").Replace("\t", " ").Replace((char)0x2028, ' ').Replace((char)0x2029, ' ');
            return tmp;
        }

        /// <summary>
        /// Returns the leader as an "=LDR  " line with position 9 replaced by character 97. A blank
        /// leader returns an empty string.
        /// </summary>
        private string ProcessLeader(XmlTextReader rd)
        {
            string tmpVal1 = "";
            string tmpReturn = "";
            tmpVal1 = rd.ReadString();

            if (tmpVal1.Trim().Length != 0)
            {
                // A non-blank leader shorter than 10 characters makes Substring throw.
                tmpReturn = "=LDR  " + tmpVal1.Substring(0, 9) + (char)97 + tmpVal1.Substring(10);
            }
            else
            {
                tmpReturn = "";
            }

            return tmpReturn;

        }

        /// <summary>
        /// Runs a local-only transform: no remote stylesheets and no DTD processing.
        /// </summary>
        internal int TransformXSLT(string sSource, string sDest, string sXSLT)
        {
            return TransformXSLT(sSource, sDest, sXSLT, false);
        }

        /// <summary>
        /// Transforms sSource with sXSLT into sDest using the engine in ty_Processor. Returns 0 on
        /// success and -6 on any failure, with details in sXSLTError.
        /// </summary>
        internal int TransformXSLT(string sSource, string sDest, string sXSLT, bool bRemote, Hashtable custom_vars = null)
        {
            // The source is opened with FileShare.ReadWrite, so another process may keep it open
            // for writing.
            XmlTextReader xr = new XmlTextReader(new System.IO.FileStream(sSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

            XmlReader xrd = null;
            XmlReaderSettings xrds = null;

            xrds = new XmlReaderSettings();
            xrds.ConformanceLevel = ConformanceLevel.Document;
            xrds.CloseInput = true;
            // DTDs are parsed only when bRemote is true; otherwise they are ignored and no
            // resolver is used.
            xrds.DtdProcessing = DtdProcessing.Parse;

            if (!bRemote)
            {
                xrds.DtdProcessing = DtdProcessing.Ignore;
                xrds.XmlResolver = null;
                xr.XmlResolver = null;
            }

            //Giving this approach the ability to use the DTD, if one is specified.  There is some odd behaviors here about how 
            //this can work - if someone is using the native transform engine, but is specifying a remote xslt - the remote
            //dtd might get used as the standard dtd - IE - the source file might not have one, but if we're running a remote xslt
            //then we are forced to use the native transforms - and the dtd might get into the system.  This is pretty much a "all
            //or nothing" thing - we enable remote requests, we enable dtd entity substitution.  I don't like it - but it's 
            //necessary.

            xrd = XmlReader.Create(xr, xrds);
            System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding(false);
            System.IO.StreamWriter sw = new System.IO.StreamWriter(sDest, false, utf);

            try
            {
                switch (ty_Processor)
                {
                    case XSLT_ENGINE.MSXML:
                    default:
                        {
                            // Built-in engine: the stylesheet is loaded with TrustedXslt and an
                            // XmlUrlResolver, so document() calls, scripts and imports are
                            // allowed.
                            XslCompiledTransform xd = new XslCompiledTransform();

                            if (bRemote == true)
                            {
                                // A remote stylesheet is read through the same reader settings as
                                // the source, so DTD parsing is enabled for it too.
                                XmlReader xr2 = XmlReader.Create(sXSLT, xrds);
                                xd.Load(xr2, XsltSettings.TrustedXslt, new XmlUrlResolver());

                            }
                            else
                            {
                                //Need to set the UrlResolver on MSXML - it is on by default.

                                xd.Load(sXSLT, XsltSettings.TrustedXslt, new XmlUrlResolver());
                            }

                            XsltArgumentList xm = new XsltArgumentList();

                            // With no custom variables, the three default parameters are passed.
                            // Custom variables replace those defaults rather than adding to them.
                            if (custom_vars == null)
                            {
                                xm.AddParam("destfile", "", sDest);
                                xm.AddParam("pdate", "", staticDate);
                                xm.AddParam("sourcefile", "", sSource);
                            }
                            else
                            {
                                foreach (string str in custom_vars.Keys)
                                {
                                    xm.AddParam(str, "", custom_vars[str].ToString());
                                }

                            }

                            // The writer and both readers are closed only on the success path
                            // here; the catch blocks close them on failure.
                            xd.Transform(xrd, xm, sw);

                            sw.Close();
                            xrd.Close();
                            xr.Close();

                            break;
                        }
                    case XSLT_ENGINE.SAXON:
                        {
                            if (bRemote==false)
                                xr.XmlResolver = null;

                            // Saxon engine: the source is fully built into an XdmNode before the
                            // stylesheet is compiled.
                            Saxon.Api.Processor proc = new Saxon.Api.Processor(false);

                            Saxon.Api.XsltCompiler compiler = proc.NewXsltCompiler();
                        
                            Saxon.Api.XdmNode sourceNode = proc.NewDocumentBuilder().Build(xrd);
                            Saxon.Api.XsltTransformer transformer = null;

                            // A path that exists as a file is compiled through CustomeResolver and
                            // SaxonUri; otherwise sXSLT must parse as an absolute URI.
                            if (File.Exists(sXSLT))
                            {
                                compiler.XmlResolver = new CustomeResolver();

                                transformer = compiler.Compile(new SaxonUri(new Uri(sXSLT, UriKind.Absolute))).Load();
                            }
                            else
                            {
                                transformer = proc.NewXsltCompiler().Compile(new Uri(sXSLT)).Load();
                            }

                            transformer.InitialContextNode = sourceNode;
                            Saxon.Api.Serializer sz = proc.NewSerializer();
                            StringWriter wr = new StringWriter();
                            sz.SetOutputWriter(wr);

                            // Parameters follow the same rule as in the built-in branch: the three
                            // defaults, or only the custom variables.
                            if (custom_vars == null)
                            {

                                transformer.SetParameter(new Saxon.Api.QName("", "", "destfile"), new Saxon.Api.XdmAtomicValue(sDest));
                                transformer.SetParameter(new Saxon.Api.QName("", "", "pdate"), new Saxon.Api.XdmAtomicValue(staticDate));
                                transformer.SetParameter(new Saxon.Api.QName("", "", "sourcefile"), new Saxon.Api.XdmAtomicValue(sSource));
                            }
                            else
                            {

                                foreach (string str in custom_vars.Keys)
                                {
                                    transformer.SetParameter(new Saxon.Api.QName("", "", str), new Saxon.Api.XdmAtomicValue(custom_vars[str].ToString()));
                                }
                            }
                            transformer.Run(sz);

                            //this was put in place because of the ordering of new lines in leader data
                            //with our process, leader data is being replaced instead of reordered. 
                            //The file is now being manipulated so that if the replacement results in a new 
                            //line being created but empty space with that new line, it will be stripped out
                    
                            string tmpFile = wr.ToString();
                            // Output is buffered in memory so that spaces between a newline and
                            // "=LDR " can be stripped before writing. For example "\n   =LDR "
                            // becomes "\n=LDR ".
                            Regex rr = new Regex(@"\n +=LDR ", RegexOptions.None);
                            tmpFile = rr.Replace(tmpFile, "\n=LDR ");
                            sw.Write(tmpFile);
                            sw.Close();
                            wr.Close();
                            xrd.Close();
                            xr.Close();
                            break;
                        }
                }
            }
            catch (XsltCompileException e)
            {
                // Compile and runtime XSLT errors record the stylesheet line and position ahead of
                // the exception text.
                sXSLTError = "LineNumber: " + e.LineNumber.ToString() + "\nLine Position: " + e.LinePosition.ToString() + "\n\n";
                sXSLTError += e.ToString();
                sw.Close();
                xrd.Close();
                xr.Close();
                return -6;
            }
            catch (XsltException e)
            {
                sXSLTError = "LineNumber: " + e.LineNumber.ToString() + "\nLine Position: " + e.LinePosition.ToString() + "\n\n";
                sXSLTError += e.ToString();
                sw.Close();
                xrd.Close();
                xr.Close();
                return -6;
            }
            catch (Exception e)
            {
                // Other exceptions append to whatever sXSLTError already held rather than
                // replacing it.
                sXSLTError += e.ToString();
                sw.Close();
                xrd.Close();
                xr.Close();
                return -6;
            }
            return 0;
        } 
        /// <summary>
        /// Uses reflection on UriParser internals for the http and https schemes. It returns early
        /// if the internal GetSyntax method or SetUpdatableFlags cannot be found.
        /// </summary>
        private void LeaveDotsAndSlashesEscaped()
        {
            var getSyntaxMethod =
                typeof(UriParser).GetMethod("GetSyntax", BindingFlags.Static | BindingFlags.NonPublic);
            if (getSyntaxMethod == null)
            {
                return;
            }

            // The flag bit is cleared only when the m_Flags field exists and the bit is currently
            // set on that scheme's parser.
            var fieldInfo = typeof(UriParser).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);

            if (fieldInfo != null)
            {
                foreach (string scheme in new[] { "http", "https" })
                {
                    UriParser parser = (UriParser)getSyntaxMethod.Invoke(null, new object[] { scheme });
                    if (parser != null)
                    {
                        int flagsValue = (int)fieldInfo.GetValue(parser);
                        // Clear the CanonicalizeAsFilePath attribute
                        if ((flagsValue & 0x1000000) != 0)
                            fieldInfo.SetValue(parser, flagsValue & ~0x1000000);
                    }
                }
            }

            var uriParser = getSyntaxMethod.Invoke(null, new object[] { "http" });

            var setUpdatableFlagsMethod = uriParser.GetType().GetMethod("SetUpdatableFlags", BindingFlags.Instance | BindingFlags.NonPublic);
            if (setUpdatableFlagsMethod == null)
            {
                return;
            }

            // Finally calls SetUpdatableFlags on the http parser with 0.
            setUpdatableFlagsMethod.Invoke(uriParser, new object[] { 0 });
        }

        #endregion

        /// <summary>
        /// Encodes the characters to bytes, using code page 1252 unless another encoding is given,
        /// and applies the byte-level check. ConvertUTF8 treats only a result of 1 as UTF-8.
        /// </summary>
        public int RecognizeUTF8(char[] p, Encoding encoding = null)
        {
            // convert from UNICODE to UTF-8
            if (encoding == null)
                encoding = Encoding.GetEncoding(1252);

            byte[] bytes1 = encoding.GetBytes(p, 0,
                                                p.Length);
          
            return RecognizeUTF8(bytes1);
        }

        /// <summary>
        /// Returns 1 for UTF-8 and 0 when no verdict is reached, for example for pure ASCII.
        /// Returns 3 for an invalid lead byte and 4 for a bad or missing continuation byte. The Ude
        /// detector is tried first, and the manual scan runs only if the detector did not answer
        /// UTF-8.
        /// </summary>
        public int RecognizeUTF8(byte[] p)
        {

            int retVal = 0;
            int i = 0;

            try
            {
                CharsetDetector cse = new CharsetDetector();
    
                MemoryStream ms = new MemoryStream(p);
                cse.Feed(ms);
                cse.DataEnd();
                
                // A charset other than utf-8 leaves retVal at 0, so the manual scan below still
                // runs.
                if (cse.Charset != null)
                {
                    if (cse.Charset.ToLower() == "utf-8")
                    {
                        retVal = 1;
                    }
                }
                else
                {
                    retVal = 0;
                }
            }
            catch { }

            if (retVal == 0)
            {
                int nBytes = 0;
                try
                {

                    // ASCII bytes are skipped. Each lead byte's high bits give the expected
                    // sequence length, from 2 to 6 bytes.
                    for (i = 0; i < p.Length; )
                    {
                        if (p[i] <= 0x7F)
                        {
                            i++;
                            continue; /* 0xxxxxxx */
                        }

                        // Example: byte C3 masked with E0 gives C0, so a 2-byte sequence is
                        // expected; if the next byte is A9, masking with C0 gives 80, which is
                        // valid.
                        if ((p[i] & 0xE0) == 0xC0)
                        {
                            nBytes = 2; /* 110XXXXx 10xxxxxx */
                        }
                        else if ((p[i] & 0xF0) == 0xE0)
                        {
                            nBytes = 3; /*  1110XXXX 10Xxxxxx 10xxxxxx */
                        }
                        else if ((p[i] & 0xF8) == 0xF0)
                        {
                            nBytes = 4; /* 11110XXX 10XXxxxx 10xxxxxx 10xxxxxx; */
                        }
                        else if ((p[i] & 0xFC) == 0xF8)
                        {
                            nBytes = 5; /* 111110XX 10XXXxxx 10xxxxxx 10xxxxxx 10xxxxxx */
                        }
                        else if ((p[i] & 0xFE) == 0xFC)
                        {
                            nBytes = 6; /* 1111110X 10XXXXxx 10xxxxxx 10xxxxxx 10xxxxxx 10xxxxxx */
                        }
                        else
                        {
                            // A byte such as 0x80 on its own matches no lead pattern, so the input
                            // is rejected as not UTF-8.
                            return 3; /* Not UTF-8*/
                        }

                        // Every continuation byte must have its top two bits equal to 10. Running
                        // past the end of the array also counts as failure.
                        for (; nBytes > 1; nBytes--)
                        {
                            i++;
                            if (i >= p.Length || ((p[i] & 0xC0) != 0x80))
                            {
                                return 4; /* Not UTF-8*/
                            }
                        }
                        // One valid multi-byte sequence is enough to make the result 1, unless a
                        // later byte fails.
                        retVal = 1;
                        i++;
                    }
                }
                catch { }
            }

            return retVal;
            }

        /// <summary>
        /// Empty strings are not numeric. Char.IsNumber also accepts non-ASCII numeric characters,
        /// which Convert.ToInt32 at the call sites may not parse.
        /// </summary>
        private bool IsNumeric(string s)
        {
            if (s.Length == 0)
                return false;
            else
            {
                for (int i = 0; i < s.Length; i++)
                {
                    if (!Char.IsNumber(s[i]))
                        return false;
                }
                return true;
                
            }
        }

        /// <summary>
        /// Replaces each staticReg2 match with the single character whose code is the "chars" group
        /// read as hexadecimal. A match whose group does not parse is left in place.
        /// </summary>
        internal string CatchEntities(string str, int lFlag)
            {
                MatchCollection mc = staticReg2.Matches(str, 0);
                if (mc.Count > 0)
                {
                    foreach (Match m in mc)
                    {
                        try
                        {
                            // Each Replace covers every occurrence of that match text, so later
                            // duplicate matches find nothing more to replace.
                            str = str.Replace(m.Value, ((char)System.Convert.ToInt32(m.Groups["chars"].Value, 16)).ToString());
                        }
                        catch { }

                }
                // The lFlag check runs only when there was at least one match; with no matches the
                // string comes back as is.
                if (lFlag == 1)
                {

                    byte[] s = System.Text.Encoding.UTF8.GetBytes(str);
                    System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(1252), s);
                    // With lFlag 1, the UTF-8 bytes of the string are read back as code page 1252
                    // characters, giving one character per byte.
                    return System.Text.Encoding.GetEncoding(1252).GetString(s);
                }
                else
                    return str;
                }
                else
                    return str;

            }
    }
}
