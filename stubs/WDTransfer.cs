// Stand-in for the file transfer program: Show for a NAS uploads the files of the folder named by QV_UPLOAD_FOLDER
// (the files a user would pick) to the device's first share, and reports each change of state; its windows print
// what they would show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ObsaVio.DeviceDiscoveryModel;
using ObsaVio.WDTransfer.Models.FileTransfer;
using WDUtilities;

namespace ObsaVio.WDTransfer.Models.FileTransfer
{
    public enum TransferStatusEnum
    {
        TRANSFER_RUNNING,
        TRANSFER_PAUSED,
        TRANSFER_WAITING_FOR_NETWORK,
        TRANSFER_PAUSED_network_connection_lost,
        TRANSFER_PAUSED_drive_full,
        TRANSFER_COMPLETE_success,
        TRANSFER_COMPLETE_errors
    }

    public class TransferStatus
    {
        public string SerialNumber { get; set; }
        public TransferStatusEnum Status { get; set; }
        public int Count { get; set; }
        public int TotalCount { get; set; }
        public int ErrorCount { get; set; }
        public string EstimatedTimeMessage { get; set; }
    }

    public class TransferStatusEventArgs : EventArgs
    {
        public TransferStatusEventArgs(TransferStatus status)
        {
            Status = status;
        }

        public TransferStatus Status { get; private set; }
    }
}

namespace ObsaVio.WDTransfer
{
    public class WDTransferMain
    {
        private static readonly WDTransferMain _Instance = new WDTransferMain();
        private readonly object _Lock = new object();
        private readonly List<string> _FailedFiles = new List<string>();
        private Thread _Worker;
        private TransferStatus _Status;
        private bool _Paused;
        private bool _Stopped;
        private int _Count;
        private int _TotalCount;
        private long _SentBytes;
        private long _TotalBytes;
        private DateTime _Started;

        public static WDTransferMain GetInstance()
        {
            return _Instance;
        }

        public DeviceDiscovery DeviceDiscovery { get; set; }

        public event EventHandler<TransferStatusEventArgs> TransferStatusEvent;

        public void Show(DeviceDiscovery deviceDiscovery, bool selectDevice)
        {
            Console.WriteLine("[transfer] Select the device to upload to, then the files to upload.");
        }

        public void Show(DeviceDiscovery deviceDiscovery, DASDeviceModel das)
        {
            Console.WriteLine("[transfer] Select the files to copy to " + das.FriendlyName + ".");
        }

        public void Show(DeviceDiscovery deviceDiscovery, NASDeviceModel nas)
        {
            Terminate();
            string folder = Environment.GetEnvironmentVariable("QV_UPLOAD_FOLDER");
            string[] files = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            lock (_Lock)
            {
                _Paused = _Stopped = false;
                _Count = 0;
                _TotalCount = files.Length;
                _SentBytes = 0;
                _TotalBytes = files.Sum(f => new FileInfo(f).Length);
                _FailedFiles.Clear();
                _Worker = new Thread(() => Upload(nas, files)) { IsBackground = true };
                _Worker.Start();
            }
        }

        public void ShowTransferError(DeviceDiscovery deviceDiscovery)
        {
            lock (_Lock)
            {
                Console.WriteLine("[transfer] These files could not be uploaded: " + String.Join(", ", _FailedFiles));
            }
        }

        public void Pause()
        {
            lock (_Lock)
            {
                _Paused = true;
                Report(TransferStatusEnum.TRANSFER_PAUSED);
            }
        }

        public void Resume()
        {
            lock (_Lock)
            {
                _Paused = false;
                Monitor.PulseAll(_Lock);
                Report(TransferStatusEnum.TRANSFER_RUNNING);
            }
        }

        /// <summary>Ends the upload; the files not sent by then count as not uploaded.</summary>
        public void Stop()
        {
            lock (_Lock)
            {
                _Stopped = true;
                Monitor.PulseAll(_Lock);
            }
        }

        /// <summary>Ends the upload and waits for its worker to end.</summary>
        public void Terminate()
        {
            Stop();
            Thread worker = _Worker;
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join();
            }
        }

        public TransferStatus GetTransferStatus()
        {
            return _Status;
        }

        private void Upload(NASDeviceModel nas, string[] files)
        {
            var shares = new List<string>();
            while (!AskShares(nas.IP, shares))
            {
                if (Wait(TransferStatusEnum.TRANSFER_WAITING_FOR_NETWORK, nas))
                {
                    break;
                }
            }
            _Started = DateTime.UtcNow;
            int next = 0;
            while (next < files.Length)
            {
                lock (_Lock)
                {
                    while (_Paused && !_Stopped)
                    {
                        Monitor.Wait(_Lock);
                    }
                    if (_Stopped)
                    {
                        break;
                    }
                    _Count = next + 1;
                    Report(TransferStatusEnum.TRANSFER_RUNNING, nas.SerialNumber);
                }
                HttpStatusCode? answer = Send(nas.IP, shares.FirstOrDefault(), files[next]);
                bool waited = false;
                while (IsHeldUp(answer) && !Wait(answer == null ? TransferStatusEnum.TRANSFER_PAUSED_network_connection_lost : TransferStatusEnum.TRANSFER_PAUSED_drive_full, nas))
                {
                    waited = true;
                    answer = Send(nas.IP, shares.FirstOrDefault(), files[next]);
                }
                if (IsHeldUp(answer))
                {
                    break;
                }
                if (waited)
                {
                    lock (_Lock)
                    {
                        Report(TransferStatusEnum.TRANSFER_RUNNING, nas.SerialNumber);
                    }
                }
                if (answer == HttpStatusCode.Created)
                {
                    _SentBytes += new FileInfo(files[next]).Length;
                    next++;
                }
                else
                {
                    lock (_Lock)
                    {
                        _FailedFiles.Add(Path.GetFileName(files[next]));
                    }
                    next++;
                }
            }
            lock (_Lock)
            {
                _FailedFiles.AddRange(files.Skip(next).Select(Path.GetFileName));
                Report(_FailedFiles.Count == 0 ? TransferStatusEnum.TRANSFER_COMPLETE_success : TransferStatusEnum.TRANSFER_COMPLETE_errors, nas.SerialNumber);
            }
        }

        /// <summary>Reports the state, once, then waits half a second; true when the upload was stopped.</summary>
        private bool Wait(TransferStatusEnum state, NASDeviceModel nas)
        {
            lock (_Lock)
            {
                if (_Status == null || _Status.Status != state)
                {
                    Report(state, nas.SerialNumber);
                }
                if (!_Stopped)
                {
                    Monitor.Wait(_Lock, 500);
                }
                return _Stopped;
            }
        }

        /// <summary>True when the device did not answer, or had no room for the file.</summary>
        private static bool IsHeldUp(HttpStatusCode? answer)
        {
            return answer == null || (int)answer == 507;
        }

        private static bool AskShares(string ip, List<string> shares)
        {
            try
            {
                NetworkAPI.EnumNetDiskShares(ip, ref shares);
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>The device's answer to the upload, or null when it did not answer.</summary>
        private static HttpStatusCode? Send(string ip, string share, string file)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(String.Format("http://{0}/api/1.0/rest/file_contents/{1}/{2}",
                    ip, Uri.EscapeDataString(share), Uri.EscapeDataString(Path.GetFileName(file))));
                request.Method = "PUT";
                request.Timeout = 10000;
                byte[] content = File.ReadAllBytes(file);
                request.ContentLength = content.Length;
                using (Stream body = request.GetRequestStream())
                {
                    body.Write(content, 0, content.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode;
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                return response == null ? (HttpStatusCode?)null : response.StatusCode;
            }
        }

        private void Report(TransferStatusEnum state, string serialNumber = null)
        {
            string estimate = "calculating";
            if (_SentBytes > 0)
            {
                double seconds = (DateTime.UtcNow - _Started).TotalSeconds * (_TotalBytes - _SentBytes) / _SentBytes;
                estimate = seconds < 60 ? String.Format("{0} seconds", Math.Ceiling(seconds)) : String.Format("{0} minutes", Math.Ceiling(seconds / 60));
            }
            _Status = new TransferStatus
            {
                SerialNumber = serialNumber ?? (_Status == null ? null : _Status.SerialNumber),
                Status = state,
                Count = _Count,
                TotalCount = _TotalCount,
                ErrorCount = _FailedFiles.Count,
                EstimatedTimeMessage = estimate
            };
            EventHandler<TransferStatusEventArgs> handler = TransferStatusEvent;
            if (handler != null)
            {
                handler(this, new TransferStatusEventArgs(_Status));
            }
        }
    }
}
