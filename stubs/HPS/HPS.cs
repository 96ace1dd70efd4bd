// Stand-in for HPS.dll of the HPS application, which this project does not have:
// each method only prints what the service handed to it.
using System;
using System.IO;

namespace HPS
{
    public class HPS
    {
        public void ImportFile(String path)
        {
            Console.WriteLine("HPS.ImportFile(" + path + "): " + File.ReadAllText(path));
        }

        public void ImportSocketData(String data)
        {
            Console.WriteLine("HPS.ImportSocketData(" + data + ")");
        }

        public void ScannerSocketData(String json)
        {
            Console.WriteLine("HPS.ScannerSocketData(" + json + ")");
        }
    }
}
