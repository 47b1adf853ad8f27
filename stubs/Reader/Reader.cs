// Stand-in for the RFID reader device: serves the reader's text protocol on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Reader
{
    /// <summary>
    /// Serves one TCP connection at a time on the loopback port given as the first argument, with
    /// the remaining arguments as the tags at its antenna. After the fixed login, each line is
    /// answered with a trailing NUL from a tag list that persists across connections, which clear
    /// empties and program replaces with the renamed first tag.
    /// </summary>
    class Program
    {
        static List<string> mlsAntenna, mlsTagList;
        static DateTime mdtSeen = DateTime.Now;

        static void Main(string[] args)
        {
            mlsAntenna = args.Skip(1).ToList();
            mlsTagList = new List<string>(mlsAntenna);
            TcpListener listener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(args[0]));
            listener.Start();
            System.Console.WriteLine("Reader listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try { Serve(client.GetStream()); }
                    catch (IOException) { }
                }
            }
        }

        static void Serve(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream);
            StreamWriter writer = new StreamWriter(stream) { AutoFlush = true };
            writer.Write("RFID reader stand-in\r\nUsername>");
            string sUser = reader.ReadLine();
            System.Console.WriteLine(sUser);
            writer.Write("Password>");
            if (sUser != "alien" || reader.ReadLine() != "password")
            {
                writer.Write("Error: Invalid username and/or password.\r\n");
                return;
            }
            writer.Write("Alien>");
            string sCommand;
            while ((sCommand = reader.ReadLine()) != null)
            {
                sCommand = sCommand.TrimStart('\x01');
                System.Console.WriteLine(sCommand);
                writer.Write(Answer(sCommand) + "\0");
            }
        }

        static string Answer(string sCommand)
        {
            if (sCommand.StartsWith("set "))
            { return sCommand.Substring(4); }
            if (sCommand == "get TagList")
            {
                string sTime = mdtSeen.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                IEnumerable<string> lines = mlsTagList.Select(s => "Tag:" + s + ", Disc:" + sTime + ", Last:" + sTime + ", Count:1, Ant:0");
                return mlsTagList.Count == 0 ? "(No Tags)" : string.Join("\r\n", lines);
            }
            if (sCommand == "clear TagList")
            {
                mlsTagList.Clear();
                return "Tag List has been cleared!";
            }
            if (sCommand.StartsWith("program tag = "))
            {
                if (mlsAntenna.Count == 0)
                { return "Error: No tag found."; }
                // The first tag in front of the antenna takes the new ID and is seen now
                mlsAntenna[0] = sCommand.Substring(14).Trim();
                mlsTagList = new List<string> { mlsAntenna[0] };
                mdtSeen = DateTime.Now;
                return "Program Tag = " + mlsAntenna[0];
            }
            return "Error: Unknown command.";
        }
    }
}
