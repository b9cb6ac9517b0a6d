using System;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    public class FileServicesFactory
    {
        public FileServicesFactory()
        {
        }
        /// <summary>
        /// Shared by both factory methods so the FTP and IPS services are each built once per
        /// process.
        /// </summary>
        private static object _lockObject = new object();
        private static DRAVEVIO.Robotics.Paint.IO.FileServices.FTP.FtpFileServices _ftpFileServices;
        private static IpsFileService _ipsFileService;

        /// <summary>
        /// Creates a FileServices for accessing controller file system using the FTP client.
        /// </summary>
        /// <param name="host">The IP host name of the controller, e.g. 127.0.0.1 (localhost)</param>
        /// <returns>A file services handle</returns>
        public static FileServices CreateControllerFileServices(string host)
        {
            // Returns the existing instance even if a later call passes a different host; only the
            // first host is used.
            lock (_lockObject)
            {
                if (_ftpFileServices == null)
                {
                    _ftpFileServices = new DRAVEVIO.Robotics.Paint.IO.FileServices.FTP.FtpFileServices(string.Empty, host, "Default User", "<ftp-password>");
                }

                return _ftpFileServices;
            }
        }

        /// <summary>
        /// Obtain the generic distributed HMI FileServices
        /// </summary>
        public static FileServices CreateIpsFileServices()
        {
            // Taking the same lock again in CreateControllerFileServices works because Monitor
            // locks are reentrant on one thread.
            lock (_lockObject)
            {
                //Default value
                string host = Environment.GetEnvironmentVariable("IPS_HOST") ?? "192.168.126.1";

                //Create Ftp first if not already done
                CreateControllerFileServices(host);

                // The IPS service wraps the single shared FTP service, so both see the same
                // connection.
                if (_ipsFileService == null)
                {
                    _ipsFileService = new IpsFileService(_ftpFileServices);
                }
                return _ipsFileService;
            }
        }
    }
}
