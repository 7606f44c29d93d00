/*
 * Runs a command-line front end that reads switches, or with no arguments prompts for a source, a
 * destination and break or make. It then picks one mode and hands the work to an engine object, a
 * validator object or an editing object, and prints counts and elapsed time. Main parses every
 * switch into local strings and flags first, so later switches overwrite earlier ones, and the
 * mode is chosen only after the loop ends. Each mode branch remaps the shared encoding flag to the
 * numbering its call expects, times the call, and judges failure by the out error code. Static
 * helpers test whether a file looks like binary MARC, quote child-process arguments, resolve
 * application and user data folders, and print validator logs. A static counter shared with an
 * event handler numbers the progress messages printed during link building.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;



namespace cmarcedit
{
    /// <summary>
    /// Everything is static: Main is the only entry point, and the helpers below keep no state
    /// except the progress counter.
    /// </summary>
    class MarcEditConsole
    {
        /// <summary>
        /// Progress counter raised by objE_UpdateStatus once per record event; Main sets it to zero
        /// just before link building, so numbering starts at 1 for that run.
        /// </summary>
        static int icount;
        /// <summary>
        /// Tests whether a file looks like binary MARC by checking that its first five characters
        /// are digits, as a MARC leader opens with a five-digit record length. A file starting
        /// "01234nam" returns true, and a text file starting "=LDR" fails at the first character. A
        /// file shorter than five characters leaves the rest of the buffer as '\0', which is not a
        /// digit, so it returns false, as does an empty file. A missing file makes the FileStream
        /// constructor throw.
        /// </summary>
        private static bool IsMARC(string sSource)
        {
            char[] cArr = new char[1024];
            Stream file = new FileStream(sSource, FileMode.Open, FileAccess.Read);
            // Code page 1252 is available only because Main registers the code-page provider
            // first; a single-byte decoding keeps each byte of the leader as one character.
            StreamReader reader = new StreamReader(file,Encoding.GetEncoding(1252));
            // Reads up to 1024 characters, but only indexes 0 to 4 are inspected afterwards.
            reader.Read(cArr, 0, 1024);
            reader.Close();
            file.Close();
            for (int i = 0; i < 5; i++)
            {
                if(!Char.IsNumber(cArr[i]))
                {
                    return false;                                  
                }
            }
            return true;
        }


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Must run before any Encoding.GetEncoding call, including the 1252 lookups in IsMARC,
            // ReadMnemonicFile and the validate branch, and the user's -encoding name; without the
            // provider, runtimes that ship only the Unicode encodings throw on those lookups.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Records per output file for -split; -records replaces it.
            int recordcount = 1000;
            System.IO.FileInfo fi = new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Year/month/day stamp taken from the assembly file's last write time, without zero
            // padding, shown in the banner.
            string sVersion = fi.LastWriteTime.Year.ToString() + "/" + fi.LastWriteTime.Month.ToString() + "/" + fi.LastWriteTime.Day.ToString();
            string sSource = "";
            // sDest holds the destination for single-file modes, but the batch folder modes below
            // read it as a ';'-separated list of file-name endings.
            string sDest = "";
            string sRules = "";
            string sXSLT = "";
            string sMXSLT = "";
            string sTask = "";
            // "marc8" serves as the marker for no user encoding: each branch that uses it calls
            // Encoding.GetEncoding only when the value differs from this text.
            string sEncoding = "marc8";
            // Filled by the last mode switch seen; if no mode switch is given, the final else
            // reports that the type could not be discerned.
            string sMode = "";
            string sLinking = "";
            string sHeader = "***************************************************************\n* MarcEdit 6.2 Console Application                         \n* By Jordan Hale                                                \n* email: author@mail.example\t\t\t\t\t\t\n* Modified: " + sVersion + "                                \n***************************************************************\n";
            DateTime dStart;
            DateTime dEnd;
            TimeSpan sTime;
            // isBatch switches several modes from a single file to a folder or batch call; bclean
            // is passed to the validator as its clean or print flag.
            bool isBatch = false;
            bool bclean = false;

            // One engine instance serves every mode except link building, which creates its own;
            // -pd sets PanicDump on this instance during parsing, before any mode branch calls it.
            mengine60.mengine60 objEngine = new mengine60.mengine60();
            objEngine.IsCOM = true;
            
            // retVal receives the count an engine call returns; iRetVal receives the call's error
            // number through out, and most branches treat a value above zero as failure.
            int retVal = 0;
            int iRetVal = 0;

            // Encoding switch as parsed: 1 by default, 2 for -raw, 3 for -marc8, 4 for -utf8. Each
            // mode branch rewrites it before use because the engine methods number encodings
            // differently.
            int iEncoding = 1;

            //Let's figure out what we're doing here
            if (args.Length > 0)
            {
                // Single pass over the switches. Value-taking switches read args[i + 1], so if one
                // is the last argument that read throws IndexOutOfRangeException. Unknown
                // arguments are skipped silently, and mode switches simply overwrite sMode, so
                // "-break -make" runs make.
                for (int i = 0; i < args.Length; i++)
                {
                    // Switches are compared by exact, case-sensitive equality, so "-PD" or "/pd"
                    // is ignored.
                    if (args[i] == "-pd")
                    {
                        objEngine.PanicDump = true;
                    }
                    else if (args[i] == "-validate")
                    {
                        sMode = "validate";
                    }
                    else if (args[i] == "-batch")
                    {
                        isBatch = true;
                    }
                    else if (args[i] == "-ext")
                    {
                        // -ext writes into the same variable as -d, which is where the batch
                        // folder modes read their filename filters.
                        sDest = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-clean")
                    {
                        bclean = true;
                    }
                    else if(args[i] == "-rules")
                    {
                        // If the path as given is not found, it is retried under the current
                        // directory; when neither exists the raw value is kept, and the validate
                        // branch stops on it later.
                        sRules = args[i + 1];

                        if (!File.Exists(sRules))
                        {
                            // For example, "-rules my.rules" becomes the current directory joined
                            // with "my.rules", but only if that joined file exists.
                            if (File.Exists(String.Concat(Environment.CurrentDirectory, Path.DirectorySeparatorChar, sRules)))
                            {
                                sRules = String.Concat(Environment.CurrentDirectory, Path.DirectorySeparatorChar, sRules);
                            }
                        }

                        i++;
                    }
                    else if(args[i] == "-s")
                    {
                        // Same lookup as -rules: an unresolved source is kept as given, and each
                        // mode reacts to a missing file in its own way.
                        sSource = args[i + 1];
                        if (!File.Exists(sSource))
                        {
                            if (File.Exists(String.Concat(Environment.CurrentDirectory, Path.DirectorySeparatorChar, sSource)))
                            {
                                sSource = String.Concat(Environment.CurrentDirectory, Path.DirectorySeparatorChar, sSource);
                            }
                        }
                        i++;
                    }
                    else if (args[i] == "-mxslt")
                    {
                        sMXSLT = args[i + 1];

                        if (!File.Exists(sMXSLT))
                        {
                            if (File.Exists(String.Concat(Environment.CurrentDirectory, Path.DirectorySeparatorChar, sMXSLT)))
                            {
                                sMXSLT = String.Concat(Environment.CurrentDirectory, Path.DirectorySeparatorChar, sMXSLT);
                            }
                            else
                            {
                                // Unlike -s and -rules, an XSLT path that cannot be found under
                                // either form ends the program here, before any mode runs.
                                Console.WriteLine(sMXSLT + " was unable to be located.  Stopping.");
                                return;
                            }

                            i++;
                        }

                    }
                    else if (args[i] == "-xslt")
                    {
                        sXSLT = args[i + 1];

                        if (!File.Exists(sXSLT))
                        {
                            if (File.Exists(String.Concat(Environment.CurrentDirectory, Path.DirectorySeparatorChar, sXSLT)))
                            {
                                sXSLT = String.Concat(Environment.CurrentDirectory, Path.DirectorySeparatorChar, sXSLT);
                            }
                            else
                            {
                                // Same stop rule as -mxslt, applied to the XML stylesheet used by
                                // the xml, marctoxml and xmltomarc modes.
                                Console.WriteLine(sXSLT + " was unable to be located.  Stopping.");
                                return;
                            }

                            i++;

                        }

                    }
                    else if (args[i] == "-d")
                    {
                        // -d also creates or truncates the destination file at once, so it exists
                        // and is empty before the mode runs; any exception from that is swallowed
                        // and the value is kept as given.
                        sDest = args[i + 1];

                        try
                        {
                            FileStream f = File.Create(sDest);
                            f.Close();
                        }
                        catch { };
                        
                        i++;
                    }
                    else if (args[i] == "-task")
                    {
                        // -task both selects the mode and takes the task file path from the next
                        // argument.
                        sMode = "task";
                        sTask = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-buildlinks")
                    {
                        sMode = "buildlinks";                      
                    }
                    else if (args[i] == "-options")
                    {
                        // Comma-separated linking options that the buildlinks branch splits and
                        // maps to settings.
                        sLinking = args[i + 1];                      
                    }                    
                    else if (args[i] == "-break")
                    {
                        sMode = "break";
                    }
                    else if (args[i] == "-encoding")
                    {
                        // Encoding name handed later to Encoding.GetEncoding; in the branches that
                        // use it, an unknown name stops the program.
                        sEncoding = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-make")
                    {
                        sMode = "make";
                    }
                    else if (args[i] == "-marcxml")
                    {
                        sMode = "marcxml";
                    }
                    else if (args[i] == "-xmlmarc")
                    {
                        sMode = "xmlmarc";
                    }
                    else if (args[i] == "-marctoxml")
                    {
                        sMode = "marctoxml";
                    }
                    else if (args[i] == "-xmltomarc")
                    {
                        sMode = "xmltomarc";
                    }
                    else if (args[i] == "-xml")
                    {
                        sMode = "xml";
                    }
                    else if (args[i] == "-split")
                    {
                        sMode = "split";
                    }
                    else if (args[i] == "-join")
                    {
                        sMode = "join";

                    }
                    else if (args[i] == "-character")
                    {
                        sMode = "character";
                    }
                    else if (args[i] == "-raw")
                    {
                        // The three encoding switches share one variable, so when several are
                        // given the last one wins.
                        iEncoding = 2;
                    }
                    else if (args[i] == "-utf8")
                    {
                        iEncoding = 4;
                    }
                    else if(args[i] == "-marc8")
                    {
                        iEncoding = 3;
                    }
                    else if (args[i] == "-records")
                    {
                        // Convert.ToInt32 throws FormatException on non-numeric text, which ends
                        // the program before any work; the value reaches the split call unchanged.
                        recordcount = Convert.ToInt32(args[i + 1]);
                        i++;
                    }                   
                    else if ((args[i] == "-help") || (args[i] == "-h"))
                    {
                        //We're going to run the help file extension

                        Console.Write(sHeader);
                        // Prints the usage text and returns at once, so -help ends the run
                        // whatever switches came before it.
                        Console.WriteLine("Arguments:");
                        Console.WriteLine("\t-s:\tPath to file to be processed.\n\t\t\tIf calling the join utility, source must be files \n\t\t\tdelimited by the \";\" character");
                        Console.WriteLine("\t-d:\tPath to destination file.\n\t\t\t  If call the split utility, dest should specify a folder \n\t\t\twhere split files will be saved.\n\t\t\tIf this folder doesn't exist, one will be created.");

                        Console.WriteLine("\t-rules:\tRules file for the MARC Validator.");
                        Console.WriteLine("\t-mxslt:\tPath to the MARCXML XSLT file.");
                        Console.WriteLine("\t-xslt:\tPath to the XML XSLT file.");
                        Console.WriteLine("\t-batch:\tSpecifies Batch Processing Mode");
                        Console.WriteLine("\t-encoding:\tSpecifies the file encoding when translating to UTF8 or XML.  Must be a windows codepage");
                        Console.WriteLine("\t-character:\tSpecifies character conversion mode.");
                        Console.WriteLine("\t-break:\tSpecifies MarcBreaker algorithm");
                        Console.WriteLine("\t-make:\tSpecifies MarcMaker algorithm");
                        Console.WriteLine("\t-marcxml:\tSpecifies MARCXML algorithm");
                        Console.WriteLine("\t-xmlmarc:\tSpecifics the MARCXML to MARC algorithm");
                        Console.WriteLine("\t-marctoxml:\tSpecifies MARC to XML algorithm");
                        Console.WriteLine("\t-xmltomarc:\tSpecifies XML to MARC algorithm");
                        Console.WriteLine("\t-xml:\tSpecifies the XML to XML algorithm");
                        Console.WriteLine("\t-validate:\tSpecifies the MARCValidator algorithm.  If -rules options is present, validation validates against rules.  Without, it validates structure");
                        Console.WriteLine("\t-clean:\tIf present with the -validate option, the program will clean invalid records from the file.  If not set, the program will just return structure errors.");
                        Console.WriteLine("\t-task:\tPath of a task file to run.  Must have a -s and -d values defined");                        
                        Console.WriteLine("\t-join:\tSpecifies join MARC File algorithm");
                        Console.WriteLine("\t-split:\tSpecifies split MARC File algorithm");
                        Console.WriteLine("\t-records:\tSpecifies number of records per file [used with split command].");
                        Console.WriteLine("\t-raw:\t[Optional] Turns of mnemonic processing (returns raw data)");
                        Console.WriteLine("\t-utf8:\t[Optional] Turns on UTF-8 processing");
                        Console.WriteLine("\t-marc8:\t[Optional] Turns on MARC-8 processing");
                        Console.WriteLine("\t-pd:\t[Optional] When a Malformed record is encountered, it will modify the process from a stop process to one where an error is simply noted and a stub note is added to the result file.");
                        Console.WriteLine("\t-buildlinks:\tSpecifies the Semantic Linking algorithm\nThis function needs to be paired with the -options parameter");
                        Console.WriteLine("\t-options\tSpecifies linking options to use: example: lcid,viaf:lc,oclcworkid:001,autodetect,3xx\t\tlcid: utilizes id.loc.gov to link 1xx/7xx data\n\t\tautodetect: autodetects subjects and links to know values\n\t\toclcworkid: inserts link to oclc work id if present\n\t\t3xx: autodetects values in 3xx fields and links to known values\n\t\tviaf: linking 1xx/7xx using viaf.  Specify index after colon. If no index is provided, lc is assumed.\n\t\t\tVIAF Index Values:\n\t\t\tall -- all of viaf\n\t\t\tnla -- Australia's national index\n\t\t\tvlacc -- Belgium's Flemish file\n\t\t\tlac -- Canadian national file\n\t\t\tbnc -- Catalunya\n\t\t\tnsk -- Croatia\n\t\t\tnkc -- Czech.\n\t\t\tdbc -- Denmark (dbc)\n\t\t\tegaxa -- Egypt\n\t\t\tbnf -- France (BNF) \n\t\t\tsudoc -- France (SUDOC)\n\t\t\tdnb -- Germany\n\t\t\tjpg -- Getty (ULAN)\n\t\t\tbnc+bne -- Hispanica\n\t\t\tnszl -- Hungary\n\t\t\tisni -- ISNI\n\t\t\tndl -- Japan (NDL) \n\t\t\tnli -- Israel \n\t\t\ticcu -- Italy \n\t\t\tLNB -- Latvia \n\t\t\tLNL -- Lebannon \n\t\t\tlc -- LC (NACO)\n\t\t\tnta -- Netherlands\n\t\t\tbibsys -- Norway\n\t\t\tperseus -- Perseus\n\t\t\tnlp -- Polish National Library\n\t\t\tnukat -- Poland (Nukat)\n\t\t\tptbnp -- Portugal\n\t\t\tnlb -- Singapore\n\t\t\tbne -- Spain\n\t\t\tselibr -- Sweden\n\t\t\tswnl -- Swiss National Library\n\t\t\tsrp -- Syriac\n\t\t\trero -- Swiss RERO\n\t\t\trsl -- Russian \n\t\t\tbav -- Vatican\n\t\t\twkp -- Wikipedia\n");
                        Console.WriteLine("\t-help:\tReturns usage information");
                        return;
                    }               
                }
            }
            else
            {
                // With no arguments the program runs interactively and offers only break and make;
                // the loop asks again until the trimmed answer is exactly one of them.
                System.Console.Write(sHeader);
                System.Console.Write("Source File: ");
                sSource = System.Console.ReadLine();
                System.Console.Write("Destination File: ");
                sDest = System.Console.ReadLine();
                while(sMode.Length ==0)
                {
                    System.Console.Write("Type of operation: (break/make): ");
                    // If input ends, ReadLine returns null and Trim throws NullReferenceException.
                    sMode = System.Console.ReadLine().Trim();
                    if((sMode != "break") && (sMode != "make"))
                    {
                        System.Console.WriteLine("You must enter \"make\" or \"break\"...\n");
                        sMode = "";
                    }
                }

            }

            // Dispatch on sMode. Each branch times only its own work with DateTime.Now and prints
            // seconds with six decimals, so 1.5 seconds prints as 1.500000.
            System.Console.WriteLine("Beginning Process...");
            if (sMode == "break")
            {
                dStart = System.DateTime.Now;

                if (isBatch)
                {
                    // In batch break, retVal counts generated files, so success is judged by
                    // retVal > 0 and iRetVal is printed only on failure.
                    retVal = objEngine.BatchProcess(ref sSource, ref sDest, mengine60.mengine60.BATCH_FUNCTIONS.batchbreak, out iRetVal, false);

                    dEnd = System.DateTime.Now;

                    if (retVal > 0)
                    {
                        sTime = dEnd.Subtract(dStart);
                        // COMOutput is printed only when it is not empty, and only in the branches
                        // that check it.
                        if (objEngine.COMOutput != "")
                        {
                            Console.WriteLine(objEngine.COMOutput);
                        }
                        Console.WriteLine(retVal.ToString() + " files have been generated in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                    }
                    else
                    {
                        Console.WriteLine("An error occurred during the batch process.\nError Number: " + iRetVal.ToString());
                        Console.WriteLine("You can use the -pd switch to force output of malformed data");
                    }
                }
                else
                {
                    // Remap for the break call: -utf8 (4) stays 4, -marc8 (3) becomes 5, and the
                    // default or -raw (1 or 2) becomes 1.
                    switch (iEncoding)
                    {
                        case 4:
                            iEncoding = 4;
                            break;
                        case 3:
                            iEncoding = 5;
                            break;
                        default:
                            iEncoding = 1;
                            break;
                    }
                    
                    // The user encoding is applied only when the remapped flag is 4, so in this
                    // branch -encoding has no effect without -utf8.
                    if (iEncoding == 4)
                    {
                        if (sEncoding != "marc8")
                        {
                            try
                            {
                                objEngine.UserDefined_Encoding = System.Text.Encoding.GetEncoding(sEncoding);
                            }
                            catch
                            {
                                Console.WriteLine("Provided encoding: " + sEncoding + " is not valid.  Valid codepages are found in the Windows Knowledge-Base...stopping");                                
                                return;
                            }
                        }
                    }


                    // Single-file break: iRetVal > 0 means failure whatever retVal is; otherwise
                    // retVal is the record count, and a count of zero is still reported as an
                    // error.
                    retVal = objEngine.ReadMarc(ref sSource, ref sDest, out iRetVal, iEncoding);
                    dEnd = System.DateTime.Now;

                    if (iRetVal > 0)
                    {
                        Console.WriteLine("An error occurred during the breaking process.\nError Number: " + iRetVal.ToString());
                        Console.WriteLine("You can use the -pd switch to force output of malformed data");
                    }
                    else
                    {
                        sTime = dEnd.Subtract(dStart);
                        if (objEngine.COMOutput != "")
                        {
                            Console.WriteLine(objEngine.COMOutput);
                        }

                        if (retVal > 0)
                        {
                            Console.WriteLine(retVal.ToString() + " records have been processed in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                        }
                        else
                        {
                            Console.WriteLine("An error has occurred while processing your file.\nYou can use the -pd switch to force output of malformed data");
                        }
                    }
                }

            }
            else if (sMode == "marcxml")
            {
                dStart = System.DateTime.Now;

                if (isBatch)
                {
                    // Both marcxml paths apply the user encoding on their own and never read the
                    // -utf8, -marc8 or -raw flags.
                    if (sEncoding != "marc8")
                    {
                        try
                        {
                            objEngine.UserDefined_Encoding = System.Text.Encoding.GetEncoding(sEncoding);
                        }
                        catch
                        {
                            Console.WriteLine("Provided encoding: " + sEncoding + " is not valid.  Valid codepages are found in the Windows Knowledge-Base...stopping");                            
                            return;
                        }
                    }

                    
                    // Same batch call shape as batch break, with the XML batch function value.
                    retVal = objEngine.BatchProcess(ref sSource, ref sDest, mengine60.mengine60.BATCH_FUNCTIONS.batchxml, out iRetVal, false);

                    dEnd = System.DateTime.Now;

                    if (retVal > 0)
                    {
                        sTime = dEnd.Subtract(dStart);
                        Console.WriteLine(retVal.ToString() + " files have been generated in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                    }
                    else
                    {
                        Console.WriteLine("An error occurred during the batch process.\nError Number: " + iRetVal.ToString());
                    }
                }
                else
                {
                    if (sEncoding != "marc8")
                    {
                        try
                        {
                            objEngine.UserDefined_Encoding = System.Text.Encoding.GetEncoding(sEncoding);
                        }
                        catch
                        {
                            Console.WriteLine("Provided encoding: " + sEncoding + " is not valid.  Valid codepages are found in the Windows Knowledge-Base...stopping");
                            return;
                        }
                    }


                    // Single-file marcxml: an error code above zero prints the error; otherwise
                    // any COMOutput is printed, followed by the record count.
                    retVal = objEngine.ReadMARCXML(ref sSource, ref sDest, true, out iRetVal);

                    dEnd = System.DateTime.Now;
                    if (iRetVal > 0)
                    {
                        Console.WriteLine("An error occurred during the breaking process.\nError Number: " + iRetVal.ToString());
                    }
                    else
                    {
                        sTime = dEnd.Subtract(dStart);
                        if (objEngine.COMOutput != "")
                        {
                            Console.WriteLine(objEngine.COMOutput);
                        }
                        Console.WriteLine(retVal.ToString() + " records have been processed in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                    }
                }


            }
            else if (sMode == "xmlmarc")
            {
                dStart =System.DateTime.Now;

                if (isBatch)
                {
                    // Batch XML-to-MARC uses the BatchProcess overload that also takes the MARCXML
                    // stylesheet path, with the same batch function value as marcxml.
                    retVal = objEngine.BatchProcess(ref sSource, ref sDest, ref sMXSLT, mengine60.mengine60.BATCH_FUNCTIONS.batchxml, out iRetVal, false);

                    dEnd = System.DateTime.Now;

                    if (retVal > 0)
                    {
                        sTime = dEnd.Subtract(dStart);
                        Console.WriteLine(retVal.ToString() + " files have been generated in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                    }
                    else
                    {
                        Console.WriteLine("An error occurred during the batch process.\nError Number: " + iRetVal.ToString());
                    }
                }
                else
                {
                    // Remap shared by xmlmarc, marctoxml, xmltomarc and make: -utf8 (4) becomes 2,
                    // -marc8 (3) stays 3, and anything else becomes 1. This differs from the break
                    // remap, where 3 becomes 5.
                    switch (iEncoding)
                    {
                        case 4:
                            iEncoding = 2;
                            break;
                        case 3:
                            iEncoding = 3;
                            break;
                        default:
                            iEncoding = 1;
                            break;
                    }

                    retVal = objEngine.ReadMARCXMLtoMARC(ref sSource, ref sDest, ref sMXSLT, false, out iRetVal, iEncoding);

                    dEnd = System.DateTime.Now;
                    if (iRetVal > 0)
                    {
                        Console.WriteLine("An error occurred during the breaking process.\nError Number: " + iRetVal.ToString());
                    }
                    else
                    {
                        sTime = dEnd.Subtract(dStart);
                        Console.WriteLine(retVal.ToString() + " records have been processed in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                    }
                }
            }
            else if (sMode == "xml")
            {
                dStart = System.DateTime.Now;
                // XML-to-XML reads neither the encoding flags nor -batch; it passes only the
                // source, destination and -xslt stylesheet.
                retVal = objEngine.ReadXMLtoXML(ref sSource, ref sDest, ref sXSLT, out iRetVal);

                dEnd = System.DateTime.Now;

                if (iRetVal > 0)
                {
                    Console.WriteLine("An error occurred during the breaking process.\nError Number: " + iRetVal.ToString());
                }
                else
                {
                    sTime = dEnd.Subtract(dStart);
                    Console.WriteLine(retVal.ToString() + " records have been processed in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                }


            }
            else if (sMode == "marctoxml")
            {
                dStart = System.DateTime.Now;
                switch (iEncoding)
                {
                    case 4:
                        iEncoding = 2;
                        break;
                    case 3:
                        iEncoding = 3;
                        break;
                    default:
                        iEncoding = 1;
                        break;
                }

                // The user encoding is set on the shared engine before either path runs, so the
                // batch loop uses it for every file.
                if (sEncoding != "marc8")
                {
                    try
                    {
                        objEngine.UserDefined_Encoding = System.Text.Encoding.GetEncoding(sEncoding);
                    }
                    catch
                    {
                        Console.WriteLine("Provided encoding: " + sEncoding + " is not valid.  Valid codepages are found in the Windows Knowledge-Base...stopping");                        
                        return;
                    }
                }
                
                // In batch mode -s names a folder and -d becomes a filter list rather than a
                // destination; results go to a processed_files subfolder of the source folder.
                if (isBatch)
                {
                    retVal = 0;
                    string sCurrentFile = "";
                    iRetVal = 0;

                    // A missing source folder ends the program silently, as in the XML to MARC
                    // batch branch.
                    if (!System.IO.Directory.Exists(sSource))
                    {
                        retVal = -1;                     
                        return;
                    }

                    //Create the output folder if it does not exist
                    string sDelim = Path.DirectorySeparatorChar.ToString();
                    try
                    {
                        // The trailing separator lets the concatenations below form paths such as
                        // source folder + "processed_files" + separator + name; CreateDirectory
                        // does nothing if the folder already exists.
                        if (!sSource.EndsWith(sDelim))
                        {
                            sSource += sDelim;
                        }
                        Directory.CreateDirectory(sSource + "processed_files");
                    }
                    catch (Exception ex)
                    {
                        retVal = -1;
                        System.Console.WriteLine(ex.ToString());
                        return;
                    }


                    //Iterate through files in the folder          
                    string[] sFilter = sDest.Split(';');

                    // GetFiles lists only the top level of the folder, and processed_files is a
                    // directory, so earlier outputs are not picked up as inputs.
                    foreach (string f in System.IO.Directory.GetFiles(sSource))
                    {
                        // Cleared for each file so that a match from the previous file does not
                        // carry over.
                        sCurrentFile = "";
                        // The empty-filter case is tested first; the suffix loop runs only when no
                        // file has been chosen yet.
                        if ((sFilter.Length == 1) && (sFilter[0] == ""))
                        {
                            sCurrentFile = f;
                        }
                        
                        if(sCurrentFile.Length == 0)
                        { 
                            foreach(string sFile in sFilter)
                            {
                                if (f.ToLower().EndsWith(sFile.ToLower()))
                                {
                                    sCurrentFile = f;
                                    break;
                                }
                            }
                        }

                        string sDestFile = "";

                        if (sCurrentFile != "")
                        {
                            // The output keeps only the base name and takes the .xml extension, so
                            // "recs.mrc" becomes processed_files/recs.xml, and two inputs that
                            // differ only in extension write to the same output.
                            sDestFile = sSource + "processed_files" + sDelim + System.IO.Path.GetFileNameWithoutExtension(f) + ".xml";
                            // retVal adds up record counts across files, while each call
                            // overwrites iRetVal, so the error check after the loop sees only the
                            // last processed file's code.
                            retVal += objEngine.ReadMARCtoXML(ref sCurrentFile, ref sDestFile, ref sXSLT, false, out iRetVal);
                        }
                    }
                }
                else
                {
                    retVal = objEngine.ReadMARCtoXML(ref sSource, ref sDest, ref sXSLT, false, out iRetVal);
                }
                
                // Reporting shared by the batch and single paths: an error code above zero prints
                // the error, otherwise the summed or single record count is printed.
                dEnd = System.DateTime.Now;

                if (iRetVal > 0)
                {
                    Console.WriteLine("An error occurred during the breaking process.\nError Number: " + iRetVal.ToString());
                }
                else
                {
                    sTime = dEnd.Subtract(dStart);
                    Console.WriteLine(retVal.ToString() + " records have been processed in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                }


            }
            else if (sMode == "xmltomarc")
            {
                string sCurrentFile = "";
                dStart = System.DateTime.Now;

                switch (iEncoding)
                {
                    case 4:
                        iEncoding = 2;
                        break;
                    case 3:
                        iEncoding = 3;
                        break;
                    default:
                        iEncoding = 1;
                        break;
                }

                if (isBatch)
                {
                    retVal = 0;
                    // Same filter rule as the marctoxml batch: [""] takes every file; otherwise a
                    // path is taken when it ends, ignoring case, with any ';' entry.
                    string[] sFilter = sDest.Split(';');

                    iRetVal = 0;
                    // A missing folder ends the program silently.
                    if (!System.IO.Directory.Exists(sSource))
                    {
                        retVal = -1;                        
                        return;
                    }

                    //Create the output folder if it does not exist
                    string sDelim = Path.DirectorySeparatorChar.ToString();
                    try
                    {
                        if (!sSource.EndsWith(sDelim))
                        {
                            sSource += sDelim;
                        }
                        Directory.CreateDirectory(sSource + "processed_files");
                    }
                    catch (Exception ex)
                    {
                        retVal = -1;
                        System.Console.WriteLine(ex.ToString());
                        return;
                    }

                    //Iterate through files in the folder                    

                    foreach (string f in System.IO.Directory.GetFiles(sSource))
                    {
                        sCurrentFile = "";
                        if ((sFilter.Length == 1) && (sFilter[0] == ""))
                        {
                            sCurrentFile = f;
                        }

                        if (sCurrentFile.Length == 0)
                        {
                            foreach(string sfile in sFilter)
                            {
                                if ((f.ToLower().EndsWith(sfile.ToLower())))
                                {
                                    sCurrentFile = f;
                                    break;
                                }
                            }
                        }

                        if (sCurrentFile != "")
                        {
                            // Outputs go to processed_files with a .mrc extension; each file's
                            // call receives both stylesheet paths and the remapped encoding flag.
                            string sDestFile = sSource + "processed_files" + sDelim + System.IO.Path.GetFileNameWithoutExtension(f) + ".mrc";
                            retVal += objEngine.ReadXMLtoMARC(ref sCurrentFile, ref sDestFile, ref sXSLT, ref sMXSLT, false, out iRetVal, iEncoding);
                        }
                    }                    
                }
                else
                {
                    retVal = objEngine.ReadXMLtoMARC(ref sSource, ref sDest, ref sXSLT, ref sMXSLT, false, out iRetVal, iEncoding);

                }

                dEnd = System.DateTime.Now;

                if (iRetVal > 0)
                {
                    Console.WriteLine("An error occurred during the breaking process.\nError Number: " + iRetVal.ToString());
                }
                else
                {
                    sTime = dEnd.Subtract(dStart);
                    Console.WriteLine(retVal.ToString() + " records have been processed in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                }

            }
            else if (sMode == "make")
            {
                dStart = System.DateTime.Now;


                if (isBatch)
                {
                    // Batch make follows the batch break pattern: retVal counts generated files
                    // and iRetVal is shown only when that count is not positive.
                    retVal = objEngine.BatchProcess(ref sSource, ref sDest, mengine60.mengine60.BATCH_FUNCTIONS.batchmake, out iRetVal, false);

                    dEnd = System.DateTime.Now;

                    if (retVal > 0)
                    {
                        sTime = dEnd.Subtract(dStart);
                        Console.WriteLine(retVal.ToString() + " files have been generated in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                    }
                    else
                    {
                        Console.WriteLine("An error occurred during the batch process.\nError Number: " + iRetVal.ToString());
                    }
                }
                else
                {

                    switch (iEncoding)
                    {
                        case 4:
                            iEncoding = 2;
                            break;
                        case 3:
                            iEncoding = 3;
                            break;
                        default:
                            iEncoding = 1;
                            break;
                    }

                    // Single-file make compiles text to records with the remapped flag, using the
                    // same success rule as the other single-file calls.
                    retVal = objEngine.ReadMnemonic(ref sSource, ref sDest, out iRetVal, iEncoding);
                    dEnd = System.DateTime.Now;

                    if (iRetVal > 0)
                    {
                        Console.WriteLine("An error occurred during the breaking process.\nError Number: " + iRetVal.ToString());
                    }
                    else
                    {
                        sTime = dEnd.Subtract(dStart);
                        Console.WriteLine(retVal.ToString() + " records have been processed in " + sTime.TotalSeconds.ToString("0.000000") + " seconds.");
                    }
                
                }
            }
            else if (sMode == "split")
            {
                dStart = System.DateTime.Now;


                // Echoes the inputs before splitting; -d names the folder that receives the
                // pieces.
                Console.WriteLine("Source: " + sSource + "\nDest: " + sDest + "\nrecords: " +
                    recordcount.ToString());

                retVal = objEngine.Split_MARCFile(ref sSource, ref sDest, recordcount);
                dEnd = System.DateTime.Now;

                sTime = dEnd.Subtract(dStart);
                // The printed file count is the engine's return value plus one, so a return of 4
                // prints "5 files".
                retVal += 1;
                Console.WriteLine(retVal.ToString() + " files have been generated in " + sTime.TotalSeconds.ToString("0.000000") + " seconds");

            }
            else if (sMode == "join")
            {
                dStart = System.DateTime.Now;


                // Sources are given on the command line separated by ';' but reach the engine
                // separated by '|': "a.mrc;b.mrc" becomes "a.mrc|b.mrc". The join result is not
                // checked, and the completion message prints whatever happened.
                sSource = sSource.Replace(";", "|");
                objEngine.Join_MARCFile(ref sSource, ref sDest);

                dEnd = System.DateTime.Now;
                sTime = dEnd.Subtract(dStart);
                Console.WriteLine("Files have been joined in " + sTime.TotalSeconds.ToString("0.000000") + " seconds");
            }
            else if (sMode == "task")
            {
                dStart = System.DateTime.Now;


                // Task mode hands the work to a separate executable and only relays its output;
                // GetTempFileName creates an empty file whose path is passed as the fourth
                // argument.
                ProcessStartInfo sInfo = new ProcessStartInfo();
                string tempFile = System.IO.Path.GetTempFileName();

                // Each value goes through QuoteArgument, so paths with spaces, quotes or trailing
                // backslashes arrive as single arguments.
                sInfo.Arguments = "/task " + QuoteArgument(sTask) + " " + QuoteArgument(sSource) + " " + QuoteArgument(sDest) + " " + QuoteArgument(tempFile);
                // The executable is looked up in the current working directory, not in this
                // assembly's folder as AppPath would give.
                sInfo.FileName =  System.IO.Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar.ToString() + "MarcEdit.exe";

                Console.WriteLine(sInfo.FileName);
                Console.WriteLine(sInfo.Arguments);


                // UseShellExecute = false starts the file directly; WaitForExit blocks until the
                // child exits, so its writes to the temp file are finished before the file is
                // read.
                sInfo.UseShellExecute = false;
                Process proc = new Process();
                proc.StartInfo = sInfo;
                proc.Start();
                proc.WaitForExit();

                // The file normally still exists because GetTempFileName created it; its text is
                // printed, and a failed delete is ignored.
                if (System.IO.File.Exists(tempFile))
                {
                    StreamReader objR = new StreamReader(tempFile);
                    Console.WriteLine(objR.ReadToEnd());
                    objR.Close();
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch
                    {

                    }
                }

            }
            else if (sMode == "validate")
            {
                // Validation checks the source file up front, unlike most other modes, which pass
                // missing paths straight to the engine.
                if (!(File.Exists(sSource)))
                {
                    Console.WriteLine("Source File does not exist...Stopping.");
                    return;
                }

                // A rules path that was given but cannot be found stops the run, whatever the
                // message says; an empty rules value selects structure-only checking instead.
                if (!string.IsNullOrEmpty(sRules) && (!(File.Exists(sRules))))
                {
                    Console.WriteLine("Rules file cannot be left blank....Stopping.");
                    return;
                }

                if (!string.IsNullOrEmpty(sRules))
                {
                    // Rules validation is told whether the source looks binary; the report path it
                    // returns is copied over the -d destination, replacing it.
                    bool bIsMARC = IsMARC(sSource);
                    marcvalidator.Validator objM = new marcvalidator.Validator();
                    int iReturn = 0;
                    string sResult = objM.Validate_Tags(sRules, sSource, bIsMARC, ref iReturn);
                    // If no report file exists at the returned path, nothing is printed and the
                    // branch falls through to the final newline.
                    if (File.Exists(sResult))
                    {
                        try
                        {
                            File.Copy(sResult, sDest, true);
                            Console.WriteLine("Validation has been completed.  Report has been saved to: " + sDest);
                        }
                        catch
                        {
                            Console.WriteLine("Validation could not be completed...stopping.");
                        }
                        return;
                    }

                }
                else
                {
                    bool isMarc = IsMARC(sSource);

                    if (isMarc)
                    {
                        marcvalidator.Validator objV = new marcvalidator.Validator();
                        // CheckFile returns an array of paths. The code prints the array's length,
                        // prints the text of sCheck[0], and when three entries come back it
                        // reports sCheck[2] as the cleaned file and sCheck[1] as the error file.
                        string[] sCheck = objV.CheckFile(sSource, bclean);
                        System.Console.WriteLine(sCheck.Length.ToString());

                        if (File.Exists(sCheck[0]))
                        {
                            // sCheck0 is the file without errors
                            // sCheck1 is the file errors 

                            if (sCheck.Length == 3)
                            {
                                Console.WriteLine("File has been cleaned." + Environment.NewLine
                                    + "Cleaned File: " + sCheck[2] + Environment.NewLine + "Error File: " + sCheck[1] 
                                    + Environment.NewLine + Environment.NewLine);                           
                            }

                            // Read with code page 1252 and without byte-order-mark detection.
                            StreamReader objR = new StreamReader(sCheck[0], System.Text.Encoding.GetEncoding(1252), false);
                            Console.WriteLine(objR.ReadToEnd());
                            objR.Close();
                        }
                    }
                    else
                    {
                        // Sources that do not look binary are checked as text by the helper below,
                        // and bclean decides whether cleaned and error files are announced.
                        ReadMnemonicFile(sSource, bclean);
                    }
                }

            }
            else if (sMode == "character")
            {
                // Binary input makes a round trip: it is broken to text in a temp file, then
                // compiled into the destination. Text input is compiled directly. GetTempFileName
                // creates the temp file at once, so both the early return and the normal end
                // delete it.
                string sSaveFile = System.IO.Path.GetTempFileName();

                if (sSource == sDest)
                {
                    Console.WriteLine("The Source file and Destination file cannot be identical.");
                    // The temp file already exists at this point, so it is removed before
                    // returning.
                    File.Delete(sSaveFile);
                    return;
                }

                if (IsMARC(sSource))
                {
                    // The flags are remapped as in the break mode.
                    switch (iEncoding)
                    {
                        case 4:
                            iEncoding = 4;
                            break;
                        case 3:
                            iEncoding = 5;
                            break;
                        default:
                            iEncoding = 1;
                            break;
                    }

                    // Error codes are discarded with out _, so each step succeeds only when its
                    // returned count is above zero; the second call uses the ReadMnemonic overload
                    // without an encoding argument.
                    retVal = objEngine.ReadMarc(ref sSource, ref sSaveFile, out _, iEncoding);
                    if (retVal > 0)
                    {
                        retVal = objEngine.ReadMnemonic(ref sSaveFile, ref sDest, out _);
                        if (retVal > 0)
                        {
                            Console.WriteLine("Records have been processed.");
                        }
                        else
                        {
                            Console.WriteLine("Error processing data files.");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Error processing data files.");
                    }
                }
                else
                {
                    // The flags are remapped as in the make mode.
                    switch (iEncoding)
                    {
                        case 4:
                            iEncoding = 2;
                            break;
                        case 3:
                            iEncoding = 3;
                            break;
                        default:
                            iEncoding = 1;
                            break;
                    }

                    // Text input is compiled straight into the destination with the make-style
                    // flag; the temp file stays unused and is deleted below.
                    retVal = objEngine.ReadMnemonic(ref sSource, ref sDest, out _, iEncoding);
                    if (retVal > 0)
                    {
                        Console.WriteLine("Records have been processed.");
                    }
                    else
                    {
                        Console.WriteLine("Error processing the data file.");
                    }
                }
                File.Delete(sSaveFile);
            }
            else if (sMode == "buildlinks")
            {
                 // Options arrive as one comma-separated string such as
                 // "lcid,viaf:bnf,oclcworkid:035"; without -options the branch prints usage and
                 // stops.
                 string[] linkData = null;
                 if (sLinking != "")
                 {
                     linkData = sLinking.Split(",".ToCharArray());
                 }
                 else
                 {
                     Console.WriteLine("Usage: cmarcedit.exe -s [source] -d [dest] -buildlinks -options [options]\nYou must define linking options.  Type -help for linking option values.");
                     Console.WriteLine("\n");
                     return;                 }                 
                 System.Collections.Hashtable linkSettings = new System.Collections.Hashtable();
                 // Exact, case-sensitive tokens set their flag in the switch and continue to the
                 // next token; any other token falls through to the prefix tests, and a token that
                 // no test matches is ignored.
                 foreach (string s in linkData)
                 {
                     switch (s)
                     {

                         case "lcid":
                             linkSettings["LCID"] = true;
                             continue;
                         case "autodetect":      
                             linkSettings["AUTOSUBJECT"] = true;
                             continue;
                         // A bare "oclcworkid" sets the field to 001; "oclcworkid:035" misses this
                         // case, and the prefix test below stores "035".
                         case "oclcworkid":
                             linkSettings["OCLCWORKID"] = true;
                             linkSettings["OCLCFIELD"] = "001";
                             continue;
                         case "3xx":
                             linkSettings["F3xx"] = true;
                             continue;
                         default:
                             break;
                     }
                     if (s.StartsWith("oclcworkid"))
                     {
                         linkSettings["OCLCWORKID"] = true;
                         // Keeps the text between the first colon and any second colon.
                         string oclc_field = (s.Split(":".ToCharArray()))[1];
                         linkSettings["OCLCFIELD"] = oclc_field;
                     }
                     // "viaf" alone stores the library's VIAF_INDEX_LC_NACO constant, "viaf:all"
                     // stores an empty index, and "viaf:bnf" stores "bnf" as given.
                     if (s.StartsWith("viaf"))
                     {
                         linkSettings["VIAF"] = true;
                         if (s.IndexOf(":") > -1)
                         {
                             string viaf_index = (s.Split(":".ToCharArray()))[1];
                             if (viaf_index == "all")
                             {
                                 linkSettings["VIAFINDEX"] = "";
                             }
                             else
                             {
                                 linkSettings["VIAFINDEX"] = viaf_index;
                             }
                         }
                         else
                         {
                             linkSettings["VIAFINDEX"] = melinked_data.KnownValues.VIAF_INDEX_LC_NACO;
                         }
                     }                       
                 }
                
                 //Time to process
                 mengine60.mengine60 objLinkEngine = new mengine60.mengine60();

                 // Inputs are checked in this order: destination not blank, source not blank,
                 // source exists; each failure prints a message and returns.
                 if (sDest.Trim().Length == 0)
                 {
                     Console.WriteLine("Save File cannot be left blank.");
                     Console.WriteLine("\n");
                     return;
                 }
                 
                 if (sSource.Trim().Length == 0)
                 {
                     Console.WriteLine("Source file cannot be left blank.");
                     Console.WriteLine("\n");
                     return;                     
                 }

                 if (!(File.Exists(sSource)))
                 {
                     Console.WriteLine("Source file doesn't appear to exist.");
                     Console.WriteLine("\n");
                     return;
                 }

                 // temp_file starts as the destination and is passed to BuildLinks as the output
                 // path; for binary input it is replaced by a temp path.
                 string temp_file = sDest;
                 bool isMARC = false;
                 string newData = "";
                 // Binary input is first broken to text with flag 4 into newData; only when that
                 // returns a positive count does the source switch to the text copy, otherwise the
                 // original path goes to BuildLinks.
                 if (IsMARC(sSource))
                 {
                     isMARC = true;
                     newData = System.IO.Path.GetTempFileName();
                     temp_file = System.IO.Path.GetTempFileName();
                     retVal = objLinkEngine.ReadMarc(ref sSource, ref newData, out _, 4);
                     if (retVal > 0)
                     {
                       sSource = newData;
                     }                     
                 }

                 //Update the profile file, if required...
                 try
                 {
                     // Keeps the user's linked_data_profile.xml in step with the copy under the
                     // shadow configs folder. The copy is made when the user's file is missing, or
                     // when the two byte lengths differ, and any IO error, including a missing
                     // shipped copy, is swallowed.
                     if (!File.Exists(ConfigDataPath() + "linked_data_profile.xml"))
                     {
                         if (File.Exists(ShadowPath() + "configs" + Path.DirectorySeparatorChar + "linked_data_profile.xml"))
                         {
                             File.Copy(ShadowPath() + "configs" + Path.DirectorySeparatorChar + "linked_data_profile.xml", ConfigDataPath() + "linked_data_profile.xml", true);
                         }
                     }
                     else
                     {
                         long nFileSize = new FileInfo(ConfigDataPath() + "linked_data_profile.xml").Length;
                         if (nFileSize != new FileInfo(ShadowPath() + "configs" + Path.DirectorySeparatorChar + "linked_data_profile.xml").Length)
                         {
                             File.Copy(ShadowPath() + "configs" + Path.DirectorySeparatorChar + "linked_data_profile.xml", ConfigDataPath() + "linked_data_profile.xml", true);
                         }
                     }
                 }
                 catch
                 {
                 }


                 // Reset before subscribing so that the progress lines number from 1.
                 icount = 0;
                 meedit60.meedit60 objE = new meedit60.meedit60(); 
                 objE.UpdateStatus += new meedit60.ProcessedRecord(objE_UpdateStatus);
                 // The path BuildLinks returns replaces temp_file; an empty string is treated as
                 // failure, and nothing further is written.
                 temp_file = objE.BuildLinks(sSource, temp_file, linkSettings);
                 if (temp_file == "")
                 {
                     Console.WriteLine("Linked data process could not be completed..No changes were made.");
                     Console.WriteLine("\n");
                     return;
                 }

                 
                 // For binary input the linked text is compiled back to binary unless the
                 // destination ends in .mrk (ignoring case); in that case the text is copied as
                 // is. The BuildLinks output file is deleted either way.
                 if (isMARC)
                 {
                     if (!(sDest.ToLower().EndsWith(".mrk")))
                     {                       
                         //Convert back to mrc
                         retVal = objLinkEngine.ReadMnemonic(ref temp_file, ref sDest, out _);                       
                         File.Delete(temp_file);
                     }
                     else
                     {
                         try
                         {
                             // Copy and delete share one try, so if the copy fails the temp output
                             // is left in place and no error is shown.
                             File.Copy(temp_file, sDest, true);
                             File.Delete(temp_file); 
                         }
                         catch
                         {

                         }

                     }
                     // Removes the text copy of the source made before linking.
                     File.Delete(newData);

                 }
                 else
                 {
                     // Text input with a .mrc destination: whatever was written at sDest is copied
                     // to a temp file and then compiled back over sDest, so the final file is
                     // binary.
                     if (sDest.ToLower().EndsWith(".mrc"))
                     {
                         temp_file = System.IO.Path.GetTempFileName();
                         File.Copy(sDest, temp_file, true);
                         retVal = objLinkEngine.ReadMnemonic(ref temp_file, ref sDest, out _);
                         try
                         {
                             File.Delete(temp_file);
                         }
                         catch
                         {
 
                         }
                     }
                 }

                 Console.WriteLine("Linked Data Process has been completed.");
            }
            else
            {
                // Reached when no mode switch was given, for example only -s and -d.
                Console.WriteLine("Error: Couldn't discern break type.\n\n");
            }


            Console.Write("\n");
        }

        /// <summary>
        /// Wraps a value in double quotes using the Windows command-line escaping rules. A run of
        /// backslashes is copied as is, unless it comes before a quote (then doubled plus one,
        /// which escapes the quote) or before the closing quote (then doubled). Examples: a"b gives
        /// "a\"b"; C:\dir\ gives "C:\dir\\"; a\"b gives "a\\\"b"; null gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                value = "";
            }

            StringBuilder sb = new StringBuilder("\"");
            // Backslashes are counted rather than appended at once, because how many to write
            // depends on the character that follows them.
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // n backslashes before a quote become 2n+1: the doubled ones read back as n
                    // literal backslashes, and the extra one escapes the quote.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that the closing quote is not read as escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        
        /// <summary>
        /// Folder of the running assembly, ending in a separator so callers can append names
        /// directly.
        /// </summary>
        private static string AppPath()
        {
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                path += Path.DirectorySeparatorChar;
            }

            return path;
        }

        /// <summary>
        /// User data folder plus "configs"; the link-building branch keeps its profile here.
        /// </summary>
        private static string ConfigDataPath()
        {
            return UserDataPath() + "configs" + Path.DirectorySeparatorChar;
        }


        /// <summary>
        /// "shadow" folder under the application folder; it holds the shipped configs used to
        /// refresh the user's copy, and it is also the fallback for UserDataPath.
        /// </summary>
        private static string ShadowPath()
        {
            return AppPath() + "shadow" + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Starts from the roaming application data folder; when that path lacks a trailing
        /// separator, a fixed subfolder and a separator are appended. If the resulting folder does
        /// not exist, the shadow folder under the application directory is used instead, so
        /// ConfigDataPath can point inside the install folder.
        /// </summary>
        private static string UserDataPath()
        {
            string sPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            if (!sPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                sPath = sPath + Path.DirectorySeparatorChar + "marcedit" + Path.DirectorySeparatorChar;
            }

            if (!Directory.Exists(sPath))
            {
                //Uh oh, something is off...Use App directory...
                sPath = AppPath() + "shadow" + Path.DirectorySeparatorChar;
            }
            return sPath;
        }

        /// <summary>
        /// Validates a text-form file and prints the result: short logs are printed inline, while
        /// long ones are moved to the user data folder and only their path is printed. With bprint
        /// true, a header is added naming the cleaned and error files derived from the source name,
        /// so source x.mrk gives x.mrk_clean_rev.mrk and x.mrk_errors_rev.mrk.
        /// </summary>
        private static void ReadMnemonicFile(string sSource, bool bprint=false)
        {
            if (!(File.Exists(sSource)))
            {
                System.Console.WriteLine("Unable to check file.");
                return;
            }

 
            marcvalidator.Validator objM = new marcvalidator.Validator();

            string sLogPath = objM.ValidateMnemonic(sSource, bprint);
            string sResult = "";
            if (bprint)
            {
                sResult = "File has been cleaned." + Environment.NewLine + "Cleaned File: "
                + sSource + "_clean_rev.mrk" + Environment.NewLine + "Error File: " + sSource + "_errors_rev.mrk" + Environment.NewLine + Environment.NewLine;
            }

            // Length is first read before any move, and FileInfo caches it, so the size printed
            // afterwards is still that of the original log.
            System.IO.FileInfo fi = new System.IO.FileInfo(sLogPath);

            // The threshold is 10260 bytes: a 12000-byte log is moved, and a 5000-byte one is
            // printed.
            if (fi.Length > 10260)
            {
                // The name uses only the current millisecond (0 to 999), so it can repeat between
                // runs; an existing file with that name is deleted first, because File.Move throws
                // when the target exists.
                string sFinalPath = UserDataPath() + "valiatorlog" + DateTime.Now.Millisecond.ToString() + ".log";
                if (System.IO.File.Exists(sFinalPath))
                {
                    try
                    {
                        System.IO.File.Delete(sFinalPath);
                        System.IO.File.Move(sLogPath, sFinalPath);
                        System.Console.WriteLine(sResult + "Log file generated is " + fi.Length.ToString() + "\nLog file can be found at: " + sFinalPath);
                    }
                    catch
                    {
                        // If the delete or the move fails, the log stays where the validator wrote
                        // it and that path is reported instead.
                        System.Console.WriteLine(sResult + "Log file generated is " + fi.Length.ToString() + "\nLog file can be found at: " + sLogPath);
                    }
                }
                else
                {
                    try
                    {
                        System.IO.File.Move(sLogPath, sFinalPath);
                        System.Console.WriteLine(sResult + "Log file generated is " + fi.Length.ToString() + "\nLog file can be found at: " + sFinalPath);
                    }
                    catch
                    {
                        System.Console.WriteLine(sResult + "Log file generated is " + fi.Length.ToString() + "\nLog file can be found at: " + sLogPath);
                    }
                }

            }
            else
            {
                // Short logs are read with code page 1252, without byte-order-mark detection, and
                // printed after the optional header.
                StreamReader objR = new StreamReader(sLogPath, System.Text.Encoding.GetEncoding(1252), false);
                string sFile = objR.ReadToEnd();
                objR.Close();
                System.Console.WriteLine(sResult + sFile);
            }
            
        }
        /// <summary>
        /// Progress handler for the editing object; it ignores its sender and arguments, and each
        /// call prints the next record number, so the third event prints "Processing Record #:
        /// 3...Please Wait.".
        /// </summary>
        static void objE_UpdateStatus(object sender, EventArgs e)
        {
            icount++;
            System.Console.WriteLine("Processing Record #: " + icount.ToString() + "...Please Wait.");
        }
    }
}
