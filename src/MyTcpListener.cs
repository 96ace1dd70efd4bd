/*
 * Runs three watchers that hand incoming work to a type loaded at runtime from HPS.dll beside the
 * entry assembly. Main starts a folder watcher and two loopback TCP listeners (ports 8001 and
 * 9001) on separate threads, then joins them. Each new file path, or each block of text received
 * before a client closes its connection, is passed by reflection to a method on a new HPS.HPS
 * instance. Every event and error goes through AppendToLog, which is synchronized so the threads
 * and watcher callbacks write to the shared log one at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;

namespace GalnoTra
{
    class MyTcpListener
    {
        /// <summary>
        /// Held in a static field so the watcher stays referenced after ImportFileWatcher returns;
        /// its Created events keep arriving on other threads.
        /// </summary>
        private static FileSystemWatcher watcher;

        public static void Main()
        {
            Thread t1 = new Thread(new ThreadStart(ImportFileWatcher));
            Thread t2 = new Thread(new ThreadStart(ImportSocketWatcher));
            Thread t3 = new Thread(new ThreadStart(ScannerSocketWatcher));

            t1.Start();
            t2.Start();
            t3.Start();

            // t1 finishes almost at once because ImportFileWatcher only sets up the watcher, so
            // "Service stopped" is logged only after both socket loops end through a
            // SocketException.
            t1.Join();
            t2.Join();
            t3.Join();

            AppendToLog("Service stopped");
            Console.Read();
        }

        /// <summary>
        /// A synchronized static method locks on the type, so concurrent read-then-write cycles
        /// cannot interleave and drop each other's entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void AppendToLog(String log)
        {
            String path = "C:\\HPS\\config\\HPS\\log.txt";
            log = DateTime.Now.ToString() + "---->" + log + Environment.NewLine;
            Console.WriteLine(log);

            bool success = false;
            // Retries every 500 ms for as long as the write fails, and the caller, holding the
            // lock, blocks every other logger meanwhile.
            while (success == false)
            {
                String data = "";
                try
                {
                    // A missing or unreadable file counts as empty, so the first successful write
                    // creates it.
                    data = File.ReadAllText(path);
                }
                catch
                {
                    data = "";
                }

                // The new entry goes in front, so the file reads newest first.
                String total_data = log + data;
                try
                {
                    File.WriteAllText(path, total_data);
                    success = true;
                }
                catch
                {
                    success = false;
                    Thread.Sleep(500);
                }
            }

        }

        private static void ImportFileWatcher()
        {
            watcher = new FileSystemWatcher()
            {
                Path = "C:\\HPS\\media\\sync",
                Filter = "*.*"
            };

            watcher.Created += new FileSystemEventHandler(OnImportFileCreated);
            watcher.EnableRaisingEvents = true;

            AppendToLog("Import file watcher started");
        }

        /// <summary>
        /// Reloads the assembly and creates a new instance for every created file. Only a
        /// TargetInvocationException, which wraps an exception thrown inside ImportFile, is caught
        /// and logged here.
        /// </summary>
        private static void OnImportFileCreated(object source, FileSystemEventArgs e)
        {
            AppendToLog("New import file created - " + e.FullPath);

            Assembly hps_dll = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "HPS.dll"));
            Type type = hps_dll.GetType("HPS.HPS");
            object hps = Activator.CreateInstance(type);
            MethodInfo method = type.GetMethod("ImportFile");
            try
            {
                method.Invoke(hps, new object[] { e.FullPath });
            }
            catch (TargetInvocationException ex)
            {
                AppendToLog("Import file watcher exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Serves one client at a time on loopback port 8001, and a later client waits until the
        /// current one closes.
        /// </summary>
        private static void ImportSocketWatcher()
        {
            TcpListener server = null;
            try
            {
                Int32 port = 8001;
                server = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                server.Start();

                Byte[] bytes = new Byte[1024];
                while (true)
                {
                    // Runs before each accept, so this line is logged once per connection, not
                    // only at startup.
                    AppendToLog("Import socket watcher started");
                    String actualData = "";
                    NetworkStream stream = server.AcceptTcpClient().GetStream();

                    int i;
                    try
                    {
                        // Each chunk read gets its own acknowledgement, and the text is handed on
                        // only when the client closes its side and Read returns 0. For example,
                        // 1500 bytes arriving as 1024 and 476 give two acknowledgements and one
                        // call.
                        while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            actualData += Encoding.ASCII.GetString(bytes, 0, i);
                            byte[] data = System.Text.Encoding.ASCII.GetBytes("Data received");
                            stream.Write(data, 0, data.Length);
                        }

                        OnImportDataRecived(actualData);
                    }
                    catch (Exception e) when (e is IOException || e is TargetInvocationException)
                    {
                        AppendToLog("Import socket watcher exception: " + e.ToString());
                    }
                }
            }
            catch (SocketException e)
            {
                AppendToLog("Import socket watcher exception: " + e.ToString());
            }
            finally
            {
                server.Stop();
            }
        }

        private static void OnImportDataRecived(String message)
        {
            AppendToLog("New import message recived - " + message);

            Assembly hps_dll = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "HPS.dll"));
            Type type = hps_dll.GetType("HPS.HPS");
            object hps = Activator.CreateInstance(type);
            MethodInfo method = type.GetMethod("ImportSocketData");
            method.Invoke(hps, new object[] { message });
        }

        private static void ScannerSocketWatcher()
        {
            TcpListener server = null;
            try
            {
                Int32 port = 9001;
                server = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                server.Start();

                Byte[] bytes = new Byte[1024];
                while (true)
                {
                    AppendToLog("Scanner socket watcher started");
                    String actualData = "";
                    TcpClient client = server.AcceptTcpClient();
                    // The remote address is captured before reading so it can be sent along with
                    // the payload.
                    string client_ip = ((IPEndPoint) client.Client.RemoteEndPoint).Address.ToString();

                    NetworkStream stream = client.GetStream();

                    int i;
                    try
                    {
                        while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            actualData += Encoding.ASCII.GetString(bytes, 0, i);
                            byte[] data = System.Text.Encoding.ASCII.GetBytes("Data received");
                            stream.Write(data, 0, data.Length);
                        }

                        OnScannerDataRecived(client_ip, actualData);
                    }
                    catch (Exception e) when (e is IOException || e is TargetInvocationException)
                    {
                        AppendToLog("Scanner socket watcher exception: " + e.ToString());
                    }
                }
            }
            catch (SocketException e)
            {
                AppendToLog("Scanner socket watcher exception: " + e.ToString());
            }
            finally
            {
                server.Stop();
            }
        }

        private static void OnScannerDataRecived(String client_ip, String message)
        {
            AppendToLog("New scanner message recived - " + message + " from " + client_ip);
            var actualData = new Dictionary<string, string>();
            actualData.Add("ip", client_ip);
            actualData.Add("data", message);

            Assembly hps_dll = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "HPS.dll"));
            Type type = hps_dll.GetType("HPS.HPS");
            object hps = Activator.CreateInstance(type);
            MethodInfo method = type.GetMethod("ScannerSocketData");
            method.Invoke(hps, new object[] { JsonConvert.SerializeObject(actualData) });
        }
    }
}
