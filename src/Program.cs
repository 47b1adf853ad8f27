/*
 * Reads RFID tags from a networked reader, writes them to a CSV-style data file and then creates
 * an empty marker file, optionally programming one tag ID given on the command line. Main parses
 * the arguments into static fields and then calls GoConnect. If that succeeds, it calls
 * GetTagList, which stores the raw list in msTags, and then btnParseSub, which turns msTags into
 * the files. Programming and disposing of the reader run whether or not the connection succeeded.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using nsAlienRFID;

namespace RFIget
{
    class Program
    {
        /// <summary>
        /// Shared state is kept in static fields: Main fills sIP, nTelnetPort, test and sTag, and
        /// GetTagList fills msTags for btnParseSub.
        /// </summary>
        static string sIP = "", msTags;
        static int nTelnetPort = 0;
        static bool test = false;
        static string sTag = "";
        static int nRFpc = 100;

        static nsAlienRFID.clsReader mReader = new clsReader();
        static nsAlienRFID.ReaderInfo mReaderInfo = new ReaderInfo();
        static ArrayList malTags = new ArrayList();

        static void Main(string[] args)
        {
            // With fewer than two arguments the program exits at once, and the reader is never
            // created or used.
            if (args.Length < 2) { return; }
            sIP = args[0];
            // Convert.ToInt16 throws on a port above 32767 or on non-numeric text, and nothing in
            // Main catches it.
            nTelnetPort = Convert.ToInt16(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "-TEST")
                { test = true; }
                else if (args[i] == "-RF")
                {
                    // Advancing i here consumes the flag's value, so the loop does not test it
                    // again as a flag; a trailing flag with no value is ignored.
                    if ((i = i + 1) < args.Length)
                    {
                       nRFpc = Convert.ToInt16(args[i]);
                    }
                }
                else if (args[i] == "-TAG")
                {
                    if ((i = i + 1) < args.Length)
                    {
                        string t = args[i];
                        // Tags of any other length leave sTag empty, which skips programming. For
                        // "0011…", the loop builds "00 11 …", with each of the 12 pairs followed
                        // by a space, giving the 36 characters checked before ProgramTag.
                        if (t.Length == 24)
                        {
                           for (int j = 0; j < 12; j++)
                           {
                              sTag = sTag + t.Substring(2 * j, 2);
                              sTag = sTag + " ";
                           }
                           sTag.TrimEnd();
                        }
                    }
                }
            }

            mReaderInfo = mReader.ReaderSettings;
            if (GoConnect())
            {
                // This gives the reader, switched to AutoMode during login, a second before its
                // tag list is read.
                Thread.Sleep(1000);

                // Failures in either step are caught so that the tag-programming step below still
                // runs.
                try { GetTagList(); }
                catch { }
                // This runs even when msTags was never set; with no tags it still recreates an
                // empty data file and the marker.
                try { btnParseSub(); }
                catch (Exception e) { System.Console.WriteLine(e.Message); }
            }

            try
            {
               if (sTag.Length == 36)  //12-pairs of hex-pairs = 36 characters
               { mReader.ProgramTag(sTag); }
            }
            catch (Exception ex)
            { System.Console.WriteLine("     Program exception: " + ex.Message); }
            // The reader is disposed only after the optional ProgramTag call, because that call
            // still uses the connection.
            mReader.Dispose();

            if (!test)
            { Thread.Sleep(500); }

            // In test mode the console stays open until a key is pressed.
            if (test)
            { System.Console.ReadKey(); }
        }

        /// <summary>
        /// Returns false when the ping, the connection or the login fails; Main then leaves the files.
        /// </summary>
        static bool GoConnect()
        {
            try
            {
                mReader.InitOnNetwork(sIP, nTelnetPort);
                System.Console.WriteLine("Connecting to the reader...");

                try  //Check network-connectivity, and try to connect
                { mReader.Ping(sIP); }
                catch  //No network access or reader is not turned-on/visible on network
                { return false; }    //probably off or cable unplugged - could also be name resolution

                // The message returned by Connect is printed only after a successful login.
                string returnMessage = mReader.Connect();
                if (mReader.IsConnected)
                {
                   System.Console.WriteLine("Logging in...");
                   if (!mReader.Login("alien", "password"))
                   {
                      System.Console.WriteLine("Login failed! Calling Disconnect()...");
                      mReader.Disconnect();
                      return false;
                   }
                   // AutoMode is set only after a successful login.
                   mReader.AutoMode = "On";
                }
                System.Console.WriteLine(returnMessage);

            }
            catch (Exception ex)
            { System.Console.WriteLine("Exception in btnConnect_Click(): " + ex.Message); return false; }

            return true;
        }

        static void GetTagList()
        {
            string strTags;
            try
            {
                mReader.TagListFormat = "Text";
                strTags = mReader.TagList;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Exception = " + ex.Message);
                strTags = "";
            }
            // A reply containing "No Tags", an empty reply or a failed read all leave msTags
            // empty, so btnParseSub writes no rows.
            if (strTags.Length > 0 && strTags.IndexOf("No Tags") == -1)
            { msTags = strTags; }
            else
            { msTags = ""; }
        }

        static void btnParseSub()
        {
            File.Delete("C:\\pos\\RFID_Reads.dat");  //delete OLD read-data if it exists
            System.IO.StreamWriter file2 = System.IO.File.CreateText("C:\\pos\\RFID_Reads.dat");

            TagInfo[] tTags = null;
            if (msTags != null && msTags.Length > 0)
            {
                try
                {
                    // ParseTagList returns the count and fills tTags through the ref argument.
                    int nCnt = AlienUtils.ParseTagList(msTags, ref tTags);
                    if (nCnt == 0)
                    { System.Console.WriteLine("No tags to parse."); }
                    else
                    {
                        malTags = new ArrayList(tTags);

                        foreach (TagInfo t in malTags)
                        {
                            // Each tag gives one comma-separated row of ID, discovery time and
                            // last-seen time, and the same row is echoed to the console.
                            file2.WriteLine(t.TagID + "," + t.DiscoveryTime + "," + t.LastSeenTime);
                            System.Console.WriteLine(t.TagID + "," + t.DiscoveryTime + "," + t.LastSeenTime);
                        }
                        // The reader's list is cleared only after every row is written, so a parse
                        // exception leaves the tags on the reader.
                        mReader.ClearTagList();
                    }
                }
                catch (Exception ex)
                { System.Console.WriteLine("Exception parsing tag list " + ex.Message); }
            }

            file2.Close();  //close file handle

            //GENERATE THE SECOND FILE HERE, THIS INDICATES THE READ-CYCLE IS COMPLETE
            // Created only after the data file is closed, so the marker never precedes the data.
            using (System.IO.StreamWriter file = System.IO.File.CreateText("C:\\pos\\RFID_GO.dat"))
            { file.Close(); }
        }
    }
}
