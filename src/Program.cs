/*
 * Validates one XML file against XSD schemas embedded in the assembly and appends each warning and
 * error to a log file written in code page 932. Main opens the log from the second argument and
 * reads an optional schema selector and schema-location flag. DoExec then runs _DoExec and turns
 * any exception into -1. _DoExec compiles the schema set and streams the document through a
 * validating reader, whose callback writes to the shared static writer and bumps the static
 * counters. Main turns those counters into the exit code.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Schema;
using System.Xml;
using System.Reflection;

namespace FgdVal
{
    class Program
    {
        /// <summary>
        /// Shared log writer; it must be open before DoExec runs, because both _DoExec and
        /// ValidationCallBack write to it.
        /// </summary>
        static StreamWriter sw = null;

        /// <summary>
        /// Incremented only by ValidationCallBack and read by Main after validation ends.
        /// </summary>
        static int nWarn = 0;
        static int nError = 0;

        /// <summary>
        /// The twelve schemas added next to the CDB schema whenever the selector is not 1.
        /// </summary>
        public static string[] jpxsds = {
        "jpsBasic.xsd", "jpsCatalogue.xsd", "jpsCoverage.xsd", "jpsDictionary.xsd",
        "jpsExtraction.xsd", "jpsFeaturePortrayal.xsd", "jpsGrid.xsd", "jpsLocation.xsd",
        "jpsRoot.xsd", "jpsRS.xsd", "jpsSpatial.xsd", "jpsTemporal.xsd" };

        public static string cdbxsd = "FGD_CDB_Schema2.0.xsd";
        public static string dmxsd = "FGD_CDB_DM_Schema.xsd";
        public static string jmp20xsd = "JMP20.xsd";

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                // Returns -2 for fewer than two arguments, before any log is opened.
                return -2;
            }

            sw = null;
            try
            {
                // Code page 932 needs this provider on .NET Core; the true argument appends to an
                // existing log rather than overwriting it.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                sw = new StreamWriter(args[1], true, Encoding.GetEncoding(932));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return -1;
            }

            Program pg = new Program();
            // Only 1 selects JMP20; 0 or any other number selects the CDB schema plus the jps
            // schemas.
            int schType = 0;
            if (args.Length > 2)
            {
                schType = int.Parse(args[2]);
            }

            bool bSchemaLocation = false;
            if (args.Length > 3)
            {
                // Any nonzero number, not just 1, enables schema-location processing.
                bSchemaLocation = int.Parse(args[3]) != 0;
            }

            int rc = pg.DoExec(args[0], schType, bSchemaLocation);

            // The summary is written only when validation completed; after an abort (-1) the abort
            // message is the last entry.
            if( rc >= 0 )
            {
                Console.WriteLine(string.Format(" エラー {0} 件   警告 {1} 件 \r\n",
                    nError, nWarn));
                sw.WriteLine(string.Format(" エラー {0} 件   警告 {1} 件 \r\n",
                    nError, nWarn));
            }

            sw.Close();
            sw = null;

            // Exit codes: 0 means clean, 1 means warnings only, 2 means at least one error, -1
            // means aborted and -2 means a usage error. For example, 3 warnings and 0 errors
            // return 1.
            if (rc == 0)
            {
                if (nError > 0)
                {
                    return 2;
                }
                else if (nWarn > 0)
                {
                    return 1;
                }
            }

            return rc;
        }

        int DoExec(string sfn, int iSchemaType, bool bSchemaLoc)
        {
            try
            {
                _DoExec(sfn, iSchemaType, bSchemaLoc);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Validation aborted.  {0}",
                    e.Message));
                // Schema compile failures, missing resources and malformed XML all end here, and
                // the counters gathered so far are not summarised.
                sw.WriteLine(string.Format(" XML妥当性検査 中断しました  (問題箇所の回復・修正措置が必要です） \r\n {0}",
                    e.Message));
                return -1;
            }
            return 0;
        }


        void _DoExec(string sfn, int iSchemaType, bool bSchemaLoc )
        {
            XmlSchemaSet objSchemaSet = new XmlSchemaSet();
            if (iSchemaType == 1)
            {
                objSchemaSet.Add(null, XmlReader.Create(getResStream(jmp20xsd, false)));
            
            }
            else
            {
                objSchemaSet.Add(null, XmlReader.Create(getResStream(cdbxsd, true)));

                for (int i = 0; i < jpxsds.Length; i++)
                {
                    objSchemaSet.Add(null, XmlReader.Create(getResStream(jpxsds[i], false)));
                }

            }

            // Compile resolves references across the added schemas, so a conflict or a missing
            // type among them throws here and aborts the run.
            objSchemaSet.Compile();

            XmlReaderSettings settings = new XmlReaderSettings();
            // スキーマで検証を行います
            settings.ValidationType = ValidationType.Schema;
            // スキーマを登録します
            settings.Schemas = objSchemaSet;
            // スキーマの<xs:key>、<xs:keyref>、<xs:unique>を処理します
            settings.ValidationFlags |=
                XmlSchemaValidationFlags.ProcessIdentityConstraints;

            // Lets xsi:schemaLocation hints in the document load further schemas through a URL
            // resolver.
            if (bSchemaLoc) 
            {
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                settings.XmlResolver = new XmlUrlResolver();
            }

            // Without this flag warnings would not reach the callback and nWarn would stay 0.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            // 検証エラー時のイベントハンドラを登録します
            settings.ValidationEventHandler +=
                new ValidationEventHandler(ValidationCallBack);

            using (XmlReader reader = XmlReader.Create(sfn, settings))
            {
                DateTime timeStart = DateTime.Now;
                Console.WriteLine(string.Format("Validation start '{0}' ", sfn));
                sw.WriteLine(string.Format("{0:D} {0:T} XML妥当性検査開始 '{1}' ", timeStart, sfn) );

                // The cast holds because readers from XmlReader.Create implement IXmlLineInfo.
                IXmlLineInfo lineInfo = (IXmlLineInfo)reader;

                int prevLines = 0;
                while (reader.Read())
                {
                    if (lineInfo.LineNumber % 10000 == 0 && lineInfo.LineNumber > prevLines)
                    {
                        Console.WriteLine(string.Format(" {0:D} lines. ", lineInfo.LineNumber));
                        prevLines = lineInfo.LineNumber;
                    }
                }

                DateTime timeEnd = DateTime.Now;
                long timeElapsed = timeEnd.Ticks - timeStart.Ticks;
                // Integer division by TicksPerSecond gives whole seconds;
                // 35,000,000 ticks prints 3.
                Console.WriteLine("XML妥当性検査 完了 " + timeElapsed / TimeSpan.TicksPerSecond + " 秒");
                sw.WriteLine(string.Format("{0:D} {0:T} XML妥当性検査 完了 \r\n",
                     timeEnd));
            }
        }


        static void ValidationCallBack
            (object sender, ValidationEventArgs args)
        {

            // Position comes from the exception's line and column.
            string serr = "Line: " + args.Exception.LineNumber
                + "   Pos: " + args.Exception.LinePosition + "\r\n   ";

            // Every severity other than Warning is counted as an error.
            if( args.Severity == XmlSeverityType.Warning ) 
            {
                sw.WriteLine( "[警告] " + serr + args.Message);
                nWarn++;
            }
            else
            {
                sw.WriteLine("[エラー] " + serr + args.Message); 
                nError++;
            }
        }



        public static StreamReader getResStream(string resName, bool bsjis)
        {

            Assembly myAssembly = Assembly.GetExecutingAssembly();

            // Resource names are the file name with the FgdVal.schema. prefix, so jpsRS.xsd
            // becomes FgdVal.schema.jpsRS.xsd.
            Stream stream = myAssembly.GetManifestResourceStream("FgdVal.schema." + resName);
            // Only the main CDB schema is read as code page 932 (Shift-JIS); the others are read
            // as UTF-8.
            Encoding enc = bsjis ? Encoding.GetEncoding(932) : Encoding.UTF8;

            return new StreamReader(stream, enc);
        }


    }
}
