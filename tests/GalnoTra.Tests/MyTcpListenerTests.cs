/*
 * Runs the built GalnoTra service as a child dotnet process in a fresh working folder and checks
 * the text it writes to its console and log file. Service starts the process and gathers its
 * output lines, WaitFor polls that output through Until, and Send and Abort act as TCP clients on
 * the fixed ports 8001 and 9001. Most socket tests first reset a connection, wait for the
 * watcher's exception line, and then expect a normal exchange to still reach HPS.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GalnoTra.Tests
{
    // One class, so that the tests, which share the service's fixed ports, run one after another.
    public class MyTcpListenerTests
    {
        private static readonly String[] Started = { "Import file watcher started", "Import socket watcher started", "Scanner socket watcher started" };

        // The built service, started as a user does, in a new working folder that holds C:\HPS\media\sync.
        private sealed class Service : IDisposable
        {
            /// <summary>
            /// A new temporary folder for each instance, used as the working folder and deleted
            /// recursively in Dispose.
            /// </summary>
            public readonly String Folder = Directory.CreateTempSubdirectory().FullName;
            public readonly Process Process;
            private readonly StringBuilder output = new StringBuilder();

            public Service(String gcGen0Size = null)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "C:\\HPS\\media\\sync"));
                // The dll path is quoted so that spaces in it survive. Standard input is
                // redirected so a test can close it, and standard output so it can be read line by
                // line.
                var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "GalnoTra.dll") + "\"")
                {
                    WorkingDirectory = Folder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                // A small generation 0 budget, such as 0x10000 (65536 bytes), makes garbage
                // collections in the child frequent.
                if (gcGen0Size != null)
                    start.Environment["DOTNET_GCgen0size"] = gcGen0Size;
                Process = Process.Start(start);
                // Lines arrive on another thread while WaitFor reads, so both sides lock the same
                // builder.
                Process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                // Started after the handler is attached, so no early line is missed.
                Process.BeginOutputReadLine();
            }

            public void WaitFor(params String[] texts)
            {
                Until(() => { lock (output) return output.ToString(); }, texts);
            }

            public void Dispose()
            {
                if (!Process.HasExited)
                    Process.Kill();
                // Waits for the exit before deleting the folder the process worked in.
                Process.WaitForExit();
                Directory.Delete(Folder, true);
            }
        }

        private static void Until(Func<String> read, String[] texts)
        {
            var deadline = DateTime.Now.AddSeconds(15);
            // Each pass re-reads the source for each text and stops when all are present or 15
            // seconds have passed.
            while (Array.Exists(texts, text => !read().Contains(text)) && DateTime.Now < deadline)
                Thread.Sleep(50);
            // A final read and assert makes a timeout fail and name the missing text, instead of
            // passing silently.
            var last = read();
            Assert.All(texts, text => Assert.Contains(text, last));
        }

        private static String Send(int port, String text)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                client.GetStream().Write(Encoding.ASCII.GetBytes(text));
                // The reply is expected to be exactly as long as "Data received", 13 bytes.
                // ReadExactly throws if the connection closes before then.
                var answer = new byte["Data received".Length];
                client.GetStream().ReadExactly(answer);
                client.Client.Shutdown(SocketShutdown.Send);
                return Encoding.ASCII.GetString(answer);
            }
        }

        // A client that sends and then resets its connection.
        private static void Abort(int port, String text)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                client.GetStream().Write(Encoding.ASCII.GetBytes(text));
                // A zero-timeout linger makes the close on dispose send a reset instead of a
                // normal close.
                client.Client.LingerState = new LingerOption(true, 0);
            }
        }

        [Fact]
        public void StartLogsAllThreeWatchersToTheLogFile()
        {
            using (var service = new Service())
            {
                var log = Path.Combine(service.Folder, "C:\\HPS\\config\\HPS\\log.txt");
                // Reads as empty until the log file exists.
                Until(() => File.Exists(log) ? File.ReadAllText(log) : "", Started);
            }
        }

        [Fact]
        public void ImportSocketHandsTheDataToHps()
        {
            using (var service = new Service())
            {
                service.WaitFor(Started);
                // The reset comes first, so the exchange that follows shows the watcher still
                // accepts connections after its exception.
                Abort(8001, "reset import");
                service.WaitFor("Import socket watcher exception");
                Assert.Equal("Data received", Send(8001, "hello import"));
                service.WaitFor("New import message recived - hello import", "HPS.ImportSocketData(hello import)");
            }
        }

        [Fact]
        public void ScannerSocketHandsTheClientAddressAndDataToHps()
        {
            using (var service = new Service())
            {
                service.WaitFor(Started);
                Abort(9001, "reset scanner");
                service.WaitFor("Scanner socket watcher exception");
                Assert.Equal("Data received", Send(9001, "hello scanner"));
                // The scanner path is expected to wrap the client address and the sent text in
                // JSON.
                service.WaitFor("HPS.ScannerSocketData({\"ip\":\"127.0.0.1\",\"data\":\"hello scanner\"})");
            }
        }

        [Fact]
        public void ImportFolderHandsTheFileToHpsAfterGarbageCollections()
        {
            using (var service = new Service("0x10000"))
            {
                service.WaitFor(Started);
                // Messages 0 to 99 make enough allocations for several collections. Waiting for
                // message 99 shows they were all handled.
                for (int i = 0; i < 100; i++)
                    Send(8001, "message " + i);
                service.WaitFor("HPS.ImportSocketData(message 99)");

                // A folder created in the sync folder is expected to make the file watcher log an
                // exception.
                Directory.CreateDirectory(Path.Combine(service.Folder, "C:\\HPS\\media\\sync", "folder"));
                service.WaitFor("Import file watcher exception");
                var file = Path.Combine(service.Folder, "import.txt");
                // The file is written outside the watched folder and then moved in, so it appears
                // there whole.
                File.WriteAllText(file, "file text");
                File.Move(file, Path.Combine(service.Folder, "C:\\HPS\\media\\sync", "import.txt"));
                service.WaitFor("New import file created - ", "import.txt): file text");
            }
        }

        [Fact]
        public void PortsInUseEndTheirWatchersAndTheService()
        {
            // Holding both ports before the service starts makes its listeners fail. The service
            // is then expected to log both exceptions and stop.
            var import = new TcpListener(IPAddress.Loopback, 8001);
            var scanner = new TcpListener(IPAddress.Loopback, 9001);
            import.Start();
            scanner.Start();
            try
            {
                using (var service = new Service())
                {
                    service.WaitFor("Import socket watcher exception", "Scanner socket watcher exception", "Service stopped");
                    // Closing standard input must let the process exit within 15 seconds.
                    service.Process.StandardInput.Close();
                    Assert.True(service.Process.WaitForExit(15000));
                }
            }
            finally
            {
                import.Stop();
                // Stopped even after a failed assertion, so the other tests can use the ports.
                scanner.Stop();
            }
        }
    }
}
