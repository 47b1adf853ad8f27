// Runs the built RFIget as its own process in an empty folder, against the reader stand-in.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

namespace RFIget.Tests
{
    public class ProgramTests : IDisposable
    {
        const string sTag = "0A1B2C3D4E5F60718293A4B5";
        string msDir = Directory.CreateTempSubdirectory().FullName;
        string msPort;
        Process mReader;

        // RFIget reads its port as a 16-bit integer: take a free one below 32768
        public ProgramTests()
        {
            int nPort;
            do { nPort = Random.Shared.Next(10000, 30000); }
            while (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == nPort));
            msPort = nPort.ToString();
        }

        public void Dispose()
        {
            mReader?.Kill();
            Directory.Delete(msDir, true);
        }

        Process Start(string sDll, string[] asArgs)
        {
            string sPath = Path.Combine(AppContext.BaseDirectory, sDll);
            return Process.Start(new ProcessStartInfo("dotnet", [sPath, .. asArgs]) { WorkingDirectory = msDir, RedirectStandardOutput = true });
        }

        // Starts the stand-in with these tags in front of its antenna, and waits until it listens
        void StartReader(params string[] asTags)
        {
            mReader = Start("Reader.dll", [msPort, .. asTags]);
            mReader.StandardOutput.ReadLine();
        }

        // Runs RFIget at the stand-in's port to its end and returns what it printed
        string Run(params string[] asOptions)
        {
            using (Process p = Start("RFIget.dll", ["127.0.0.1", msPort, .. asOptions]))
            { return p.StandardOutput.ReadToEnd(); }
        }

        string[] Reads() => File.ReadAllLines(Path.Combine(msDir, "C:\\pos\\RFID_Reads.dat"));

        bool Go() => File.Exists(Path.Combine(msDir, "C:\\pos\\RFID_GO.dat"));

        [Fact]
        public void ReadCycleWritesEachTagAndClearsTheReader()
        {
            StartReader("E200 0017", "E200 0018");
            Run();
            string[] asLines = Reads();
            Assert.Equal(["E200 0017", "E200 0018"], asLines.Select(s => s.Split(',')[0]));
            foreach (string sTime in asLines[1].Split(',')[1..])
            { Assert.InRange(DateTime.Parse(sTime), DateTime.Now.AddMinutes(-1), DateTime.Now); }
            Assert.True(Go());
            Run();
            Assert.Empty(Reads());
        }

        [Fact]
        public void TagOf24HexDigitsIsProgrammedAndOtherLengthsAreNot()
        {
            StartReader("E200 0017");
            Run("-TAG", "0A1B2C3D");
            // Read before it programs: the list is empty, since the short tag programmed nothing
            Run("-TAG", sTag);
            Assert.Empty(Reads());
            Run();
            Assert.StartsWith("0A 1B 2C 3D 4E 5F 60 71 82 93 A4 B5,", Assert.Single(Reads()));
        }

        [Fact]
        public void TagWithNoneAtTheAntennaFailsAndStillWritesBothFiles()
        {
            StartReader();
            Assert.Contains("Program exception", Run("-TAG", sTag));
            Assert.Empty(Reads());
            Assert.True(Go());
        }

        [Fact]
        public void NoReaderWritesNoFile()
        {
            Run();
            Assert.Empty(Directory.GetFiles(msDir));
        }

        [Fact]
        public void OneArgumentWritesNoFile()
        {
            Process p = Start("RFIget.dll", ["127.0.0.1"]);
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Empty(Directory.GetFiles(msDir));
        }
    }
}
