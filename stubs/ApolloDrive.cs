// Stand-in for the DAS drive library: reads a drive's status codes from the file named after its device id in the
// folder named by QV_DAS_FOLDER, with lines "temperature=0", "lock=1" and "raid=2".
using System;
using System.IO;
using System.Linq;

namespace ObsaVio.QuickViewPlugin
{
    public class ApolloDrive : IDisposable
    {
        public bool GetTemperature(string deviceId, ref int status)
        {
            return Read(deviceId, "temperature", ref status);
        }

        public bool GetLock(string deviceId, ref int status)
        {
            return Read(deviceId, "lock", ref status);
        }

        public bool GetRaid(string deviceId, ref int status)
        {
            return Read(deviceId, "raid", ref status);
        }

        public void Dispose()
        {
        }

        private static bool Read(string deviceId, string code, ref int status)
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("QV_DAS_FOLDER") ?? "", deviceId ?? "");
            if (String.IsNullOrEmpty(deviceId) || !File.Exists(file))
            {
                return false;
            }
            string line = File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith(code + "="));
            return line != null && int.TryParse(line.Substring(code.Length + 1), out status);
        }
    }
}
