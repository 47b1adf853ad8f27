// Replacement of the RFID reader maker's .NET library (namespace nsAlienRFID), with only the
// members that src/Program.cs calls; it speaks the reader's text protocol over TCP.
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace nsAlienRFID
{
    public class ReaderInfo
    {
    }

    public class TagInfo
    {
        public string TagID;
        public DateTime DiscoveryTime, LastSeenTime;
    }

    public static class AlienUtils
    {
        // Parses the Text-format tag list, one "Tag:..., Disc:..., Last:..." line a tag
        public static int ParseTagList(string sText, ref TagInfo[] tTags)
        {
            MatchCollection mcTags = Regex.Matches(sText, @"^Tag:([^,]+), Disc:([^,]+), Last:([^,\r\n]+)", RegexOptions.Multiline);
            tTags = new TagInfo[mcTags.Count];
            for (int i = 0; i < mcTags.Count; i++)
            {
                GroupCollection g = mcTags[i].Groups;
                tTags[i] = new TagInfo { TagID = g[1].Value, DiscoveryTime = ParseTime(g[2].Value), LastSeenTime = ParseTime(g[3].Value) };
            }
            return mcTags.Count;
        }

        static DateTime ParseTime(string sTime)
        {
            return DateTime.ParseExact(sTime.Trim(), "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    public class clsReader : IDisposable
    {
        string msIP = "";
        int mnPort;
        TcpClient mClient;
        NetworkStream mStream;

        public ReaderInfo ReaderSettings { get; } = new ReaderInfo();

        public bool IsConnected
        {
            get { return mClient != null && mClient.Connected; }
        }

        public string AutoMode
        {
            set { Command("set AutoMode = " + value); }
        }

        public string TagListFormat
        {
            set { Command("set TagListFormat = " + value); }
        }

        public string TagList
        {
            get { return Command("get TagList"); }
        }

        public void InitOnNetwork(string sIP, int nPort)
        {
            msIP = sIP;
            mnPort = nPort;
        }

        // Throws when the address gives no echo reply
        public void Ping(string sIP)
        {
            IPStatus status = new Ping().Send(sIP, 1000).Status;
            if (status != IPStatus.Success)
            { throw new Exception("No reply from " + sIP + ": " + status); }
        }

        // Opens the connection and reads the greeting up to the user-name prompt
        public string Connect()
        {
            mClient = new TcpClient(msIP, mnPort);
            mStream = mClient.GetStream();
            return "Connected: " + ReadUntil("Username>").Replace("Username>", "").Trim();
        }

        // True only when the reader answers with its prompt
        public bool Login(string sUser, string sPassword)
        {
            Write(sUser + "\r\n");
            ReadUntil("Password>");
            Write(sPassword + "\r\n");
            return ReadUntil("Alien>").EndsWith("Alien>");
        }

        public void ClearTagList()
        {
            Command("clear TagList");
        }

        public void ProgramTag(string sID)
        {
            Command("program tag = " + sID);
        }

        public void Disconnect()
        {
            mClient?.Close();
            mClient = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        // Sends one command and returns the reply; a reply that starts with Error throws
        string Command(string sCommand)
        {
            if (!IsConnected)
            { throw new Exception("Not connected to the reader."); }
            Write("\x01" + sCommand + "\r\n");
            string sReply = ReadUntil("\0").TrimEnd('\0');
            if (sReply.StartsWith("Error"))
            { throw new Exception(sReply); }
            return sReply;
        }

        void Write(string sText)
        {
            byte[] abText = Encoding.ASCII.GetBytes(sText);
            mStream.Write(abText, 0, abText.Length);
        }

        // Reads until the text ends with sEnd or the reader closes the connection
        string ReadUntil(string sEnd)
        {
            StringBuilder sbText = new StringBuilder();
            int nByte;
            while ((nByte = mStream.ReadByte()) != -1)
            {
                sbText.Append((char)nByte);
                if (nByte == sEnd[^1] && sbText.ToString().EndsWith(sEnd, StringComparison.Ordinal))
                { break; }
            }
            return sbText.ToString();
        }
    }
}
