/*
 * Fetches firmware files and the UpdateFile.xml catalogue over HTTP, either through a WebClient or
 * by running a wget.exe found in the working directory. GetFile reads the catalogue from the
 * application folder. The four Get...FilePath methods look up a device type and a version text in
 * it, pick the files of one FileType, and either reuse a copy already in the FirmwareFiles folder
 * or fetch it from FirmwareServer. Server addresses come from appSettings with built-in fallbacks.
 * CheckServerConnection and BypassSecurityProtocol probe a URI by opening it, and every failure is
 * logged rather than thrown.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.Loggerlib;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;

namespace Pritatro.IMPRESReprogrammer.DownloadLib
{
    /// <summary>
    /// Keeps no state of its own; each method works only from its arguments, the config file and
    /// files beside the executable.
    /// </summary>
    public class FileDownload
    {
        /// <summary>
        /// The server of UpdateFile.xml: appSetting UpdateServer in App.config, else the product's.
        /// </summary>
        public static string UpdateServer
        {
            // AppSettings returns null only for an absent key, so the fallback applies when the
            // key is missing, not when it is set to an empty value.
            get { return ConfigurationManager.AppSettings["UpdateServer"] ?? "https://updates.example/firmware/fleet-management-app"; }
        }

        /// <summary>
        /// The server of the firmware files: appSetting FirmwareServer in App.config, else the product's.
        /// </summary>
        public static string FirmwareServer
        {
            get { return ConfigurationManager.AppSettings["FirmwareServer"] ?? "https://firmware.example/content/firmware/fleet-management-app"; }
        }

        #region DownloadUpdateFile
        /// <summary>
        /// Download update information file from server via wget process
        /// </summary>
        /// <param name="remoteURI">Remote server path</param>
        public void DownloadUpdateFile(string remoteURI)
        {
            // The URI is the only argument, so wget saves the response in the current working
            // directory under a name taken from the URL.
            ProcessStartInfo start = new ProcessStartInfo();
            start.Arguments = remoteURI;
            start.FileName = ".\\wget.exe";
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.CreateNoWindow = true;

            using (Process proc = Process.Start(start))
            {
                // WaitForExit has no timeout here, so a stalled transfer blocks the caller for as
                // long as wget runs.
                proc.WaitForExit();
            }
        }
        #endregion

        #region DownloadFirmwareFile
        /// <summary>
        /// Downloading firmware files via wget process
        /// </summary>
        /// <param name="remoteURI">Remote server path</param>
        /// <param name="targetDirectory">Firmware files directory path</param>
        public string DownloadFirmwareFile(string remoteURI, string targetDirectory)
        {
            // targetDirectory is handed to wget's -O option, which names the output file itself;
            // the text wget prints is captured and returned for the caller to inspect.
            Process process = new Process();
            process.StartInfo.FileName = ".\\wget.exe";
            // UseShellExecute must be false, or the three stream redirects below are not allowed.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.Arguments = QuoteArgument(remoteURI) + " -O " + QuoteArgument(targetDirectory);
            process.Start();
            // Both pipes are read while wget runs, so neither fills and blocks it.
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEndAsync();
            // The counter starts at 1 and rises once per one-second sleep, so it reaches 30 after
            // 29 sleeps: wget is killed after about 29 seconds, and whatever it printed by then is
            // still returned.
            int readWaitCount = 1;
            while (!process.HasExited)
            {
                Thread.Sleep(1000);
                readWaitCount++;
                if(readWaitCount >= 30)
                {
                    process.Kill();
                    break;
                }
            }
            // Result blocks until each pipe reaches end of stream, which happens once wget has
            // exited or been killed; the text has the form "Standard Output : ...\nStandard Error
            // : ...", and wget writes its progress and messages to standard error.
            string result = "Standard Output : " + standardOutput.Result + "\nStandard Error : " + standardError.Result;
            process.Close();

            return result;
        }

        /// <summary>
        /// Wraps the value in double quotes after deleting any quotes inside it, so the value
        /// cannot close the quoted argument early; null becomes an empty quoted string. Example:
        /// ab"c becomes "abc".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
        #endregion

        #region CheckServerConnection
        /// <summary>
        /// Checking connection status of remote URI
        /// </summary>
        /// <param name="remoteURI">Remote server path</param>
        public bool CheckServerConnection(string remoteURI)
        {
            // True only means the server answered the opening request; the stream is disposed at
            // once without reading the body. Any exception, such as an HTTP error status or a
            // malformed URI, is logged and turns into false.
            try
            {
                using (WebClient webclient = new WebClient())
                {
                    using (Stream stream = webclient.OpenRead(remoteURI))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(string.Format("Pritatro Server Error. {0}", ex.Message));
                return false;
            }
        }
        #endregion

        #region BypassSecurityProtocol
        /// <summary>
        /// Returns true only when opening the URI fails with exactly this TLS channel message text;
        /// a successful open and every other error both give false.
        /// </summary>
        public bool BypassSecurityProtocol(string remoteURI)
        {
            var errorMessage = "The request was aborted: Could not create SSL/TLS secure channel.";
            try
            {
                using (WebClient webclient = new WebClient())
                {
                    using (Stream stream = webclient.OpenRead(remoteURI))
                    {
                        return false;
                    }
                }
            }
            catch(Exception ex)
            {
                PritatroIMPRESLogger.log.Error(string.Format("Pritatro Server Error. {0}", ex.Message));
                return ex.Message == errorMessage;
            }
            

        }
        #endregion

        #region AsyncDownloadFile
        /// <summary>
        /// Returns true as soon as the transfer has started. The file arrives later, and its
        /// completion or failure is reported only through the events of the caller's WebClient,
        /// which this method does not watch. Only errors raised while starting, such as a malformed
        /// URI or a WebClient that is already busy, are caught here.
        /// </summary>
        public bool AsyncDownloadFile(string remoteURI, string inputFile, string outputFile, ref WebClient webclient)
        {
            try
            {
                PritatroIMPRESLogger.log.Info(string.Format("RemoteURI:{0}, InputFile:{1}, OutputFile:{2}",
                    remoteURI, inputFile, outputFile));
                // The parts are joined with one slash: FirmwareServer and "a.bin" give
                // "<FirmwareServer>/a.bin", and a trailing slash on remoteURI would give two.
                string totalPath = string.Format("{0}/{1}", remoteURI, inputFile);
                webclient.DownloadFileAsync(new Uri(totalPath), outputFile);
                return true;
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(string.Format("File Download failed. {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Blocks until wget finishes or is killed, because DownloadFirmwareFile waits for it.
        /// Success is judged from the text wget printed, not from an exit code, and an exception
        /// during the run is logged and gives false.
        /// </summary>
        public bool AsyncWgetDownloadFile(string remoteURI, string inputFile, string outputFile)
        {
            try
            {
                PritatroIMPRESLogger.log.Info(string.Format("RemoteURI:{0}, InputFile:{1}, OutputFile:{2}",
                    remoteURI, inputFile, outputFile));
                string totalPath = string.Format("{0}/{1}", remoteURI, inputFile);
                string result = DownloadFirmwareFile(totalPath, outputFile);
                // wget prints "ERROR <status>: <reason>" for every error the server returns.
                if(result.Contains("unable to resolve host address") || result.Contains("ERROR"))
                {
                    PritatroIMPRESLogger.log.Error("Wget Failed with result");
                    PritatroIMPRESLogger.log.Error(string.Format("File Download failed. {0}", result));
                    // wget leaves an empty file behind, which would later pass as downloaded.
                    File.Delete(outputFile);
                    return false;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(string.Format("File Download failed. {0}", ex.Message));
                return false;
            }
        }
        #endregion

        #region DownloadFile
        /// <summary>
        /// The blocking counterpart of AsyncDownloadFile: it returns only after the file has been
        /// written, and a failure at any point of the transfer is logged and gives false.
        /// </summary>
        public bool DownloadFile(string remoteURI, string inputFile, string outputFile, ref WebClient webclient)
        {
            try
            {
                PritatroIMPRESLogger.log.Info(string.Format("RemoteURI:{0}, InputFile:{1}, OutputFile:{2}",
                    remoteURI, inputFile, outputFile));
                string totalPath = string.Format("{0}/{1}", remoteURI, inputFile);
                webclient.DownloadFile(new Uri(totalPath), outputFile);
                return true;
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(string.Format("File Download failed. {0}", ex.Message));
                return false;
            }
        }
        #endregion

        #region GetDownloadedUSBFilePath
        /// <summary>
        /// Sets txtUSBFile to the local path of the USB file listed for the given device and
        /// version, starting a background download when no local copy exists; a missing catalogue,
        /// device or version leaves it empty.
        /// </summary>
        public void GetDownloadedUSBFilePath(DeviceType deviceType, string versionInfo, ref WebClient webclient, ref string txtUSBFile, ref bool isFileExist)
        {
            UpdateFile updateFile = GetFile();
            Device device = null;
            if (updateFile != null)
            {
                foreach (Device dev in updateFile.Devices)
                {
                    if (dev.DeviceType == deviceType)
                    {
                        device = dev;
                        break;
                    }
                }
            }
            // When several versions share the same text, the last one wins. When none matches,
            // this empty VersionInfo has no files, so the loop below does nothing and txtUSBFile
            // stays empty.
            VersionInfo version = new VersionInfo();
            if (device != null)
            foreach (VersionInfo ver in device.Versions)
            {
                if (ver.Text == versionInfo)
                {
                    version = ver;
                }
            }

            txtUSBFile = string.Empty;

            // Each USB entry overwrites txtUSBFile, so when a version lists several, the last one
            // decides the result.
            foreach (FilesInfo file in version.Files)
            {
                if (file.FileType == FileType.USB)
                {
                    string firmwareFilePath = GetFirmwareFilePath(file.FileName);
                    if (firmwareFilePath == null)
                    {
                        txtUSBFile = string.Empty;
                    }
                    else if (File.Exists(firmwareFilePath))
                    {
                        txtUSBFile = firmwareFilePath;
                        // isFileExist is only ever set to true here and never reset, so a caller
                        // that needs a clean answer must pass false. After a started download it
                        // stays unchanged, because the file is not there yet.
                        isFileExist = true;
                    }
                    else if (AsyncDownloadFile(FirmwareServer, file.FileName, firmwareFilePath, ref webclient))
                    {
                        // The path is returned while the download may still be running; the file
                        // is complete only once the WebClient reports completion.
                        txtUSBFile = firmwareFilePath;
                    }
                    else
                    {
                        txtUSBFile = string.Empty;
                    }
                }
            }
        }
        #endregion

        #region GetDownloadedPocketFilePath
        /// <summary>
        /// Same lookup and rules as GetDownloadedUSBFilePath, but for the entries of type Pocket,
        /// written to txtPocketFile.
        /// </summary>
        public void GetDownloadedPocketFilePath(DeviceType deviceType, string versionInfo, ref WebClient webclient, ref string txtPocketFile, ref bool isFileExist)
        {
            UpdateFile updateFile = GetFile();
            Device device = null;
            if (updateFile != null)
            {
                foreach (Device dev in updateFile.Devices)
                {
                    if (dev.DeviceType == deviceType)
                    {
                        device = dev;
                        break;
                    }
                }
            }
            VersionInfo version = new VersionInfo();
            if (device != null)
            foreach (VersionInfo ver in device.Versions)
            {
                if (ver.Text == versionInfo)
                {
                    version = ver;
                }
            }

            txtPocketFile = string.Empty;

            foreach (FilesInfo file in version.Files)
            {
                if (file.FileType == FileType.Pocket)
                {
                    string firmwareFilePath = GetFirmwareFilePath(file.FileName);
                    if (firmwareFilePath == null)
                    {
                        txtPocketFile = string.Empty;
                    }
                    else if (File.Exists(firmwareFilePath))
                    {
                        txtPocketFile = firmwareFilePath;
                        isFileExist = true;
                    }
                    else if (AsyncDownloadFile(FirmwareServer, file.FileName, firmwareFilePath, ref webclient))
                    {
                        txtPocketFile = firmwareFilePath;
                    }
                    else
                    {
                        txtPocketFile = string.Empty;
                    }
                }
            }
        }
        #endregion

        #region GetWgetDownloadedUSBFilePath
        /// <summary>
        /// Like GetDownloadedUSBFilePath, but it downloads with wget and waits. On success the file
        /// is already in place, so isFileExist is set just as for a local copy.
        /// </summary>
        public void GetWgetDownloadedUSBFilePath(DeviceType deviceType, string versionInfo, ref string txtUSBFile, ref bool isFileExist)
        {
            UpdateFile updateFile = GetFile();
            Device device = null;
            if (updateFile != null)
            {
                foreach (Device dev in updateFile.Devices)
                {
                    if (dev.DeviceType == deviceType)
                    {
                        device = dev;
                        break;
                    }
                }
            }
            VersionInfo version = new VersionInfo();
            if (device != null)
            foreach (VersionInfo ver in device.Versions)
            {
                if (ver.Text == versionInfo)
                {
                    version = ver;
                }
            }

            txtUSBFile = string.Empty;

            foreach (FilesInfo file in version.Files)
            {
                if (file.FileType == FileType.USB)
                {
                    string firmwareFilePath = GetFirmwareFilePath(file.FileName);
                    if (firmwareFilePath == null)
                    {
                        txtUSBFile = string.Empty;
                    }
                    else if (File.Exists(firmwareFilePath))
                    {
                        txtUSBFile = firmwareFilePath;
                        isFileExist = true;
                    }
                    else if (AsyncWgetDownloadFile(FirmwareServer, file.FileName, firmwareFilePath))
                    {
                        txtUSBFile = firmwareFilePath;
                        isFileExist = true;
                    }
                    else
                    {
                        txtUSBFile = string.Empty;
                    }
                }
            }
        }
        #endregion

        #region GetWgetDownloadedPocketFilePath
        /// <summary>
        /// The Pocket counterpart of GetWgetDownloadedUSBFilePath, with the same blocking download
        /// and isFileExist rules.
        /// </summary>
        public void GetWgetDownloadedPocketFilePath(DeviceType deviceType, string versionInfo, ref string txtPocketFile, ref bool isFileExist)
        {
            UpdateFile updateFile = GetFile();
            Device device = null;
            if (updateFile != null)
            {
                foreach (Device dev in updateFile.Devices)
                {
                    if (dev.DeviceType == deviceType)
                    {
                        device = dev;
                        break;
                    }
                }
            }
            VersionInfo version = new VersionInfo();
            if (device != null)
            foreach (VersionInfo ver in device.Versions)
            {
                if (ver.Text == versionInfo)
                {
                    version = ver;
                }
            }

            txtPocketFile = string.Empty;

            foreach (FilesInfo file in version.Files)
            {
                if (file.FileType == FileType.Pocket)
                {
                    string firmwareFilePath = GetFirmwareFilePath(file.FileName);
                    if (firmwareFilePath == null)
                    {
                        txtPocketFile = string.Empty;
                    }
                    else if (File.Exists(firmwareFilePath))
                    {
                        txtPocketFile = firmwareFilePath;
                        isFileExist = true;
                    }
                    else if (AsyncWgetDownloadFile(FirmwareServer, file.FileName, firmwareFilePath))
                    {
                        txtPocketFile = firmwareFilePath;
                        isFileExist = true;
                    }
                    else
                    {
                        txtPocketFile = string.Empty;
                    }
                }
            }
        }
        #endregion

        #region GetFile
        /// <summary>
        /// Reads UpdateFile.xml from the application's base directory on every call, without
        /// caching. A missing or malformed file is logged and gives null, which the lookups above
        /// treat as no device found.
        /// </summary>
        public UpdateFile GetFile()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(UpdateFile));
                using (TextReader tr = new StreamReader(System.AppDomain.CurrentDomain.BaseDirectory + "UpdateFile.xml"))
                {
                    return (UpdateFile)serializer.Deserialize(tr);
                }
            }
            catch (Exception ex)
            {
                PritatroIMPRESLogger.log.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps a catalogue file name to a full path inside the FirmwareFiles folder beside the
        /// executable, or returns null when the name cannot be used.
        /// </summary>
        private static string GetFirmwareFilePath(string fileName)
        {
            try
            {
                string firmwareDirectory = Path.GetFullPath(System.AppDomain.CurrentDomain.BaseDirectory + @"FirmwareFiles\");
                // GetFullPath resolves ".." segments, so a name like "..\x.bin" resolves to the
                // base directory itself and fails the prefix test. Because the directory path ends
                // in a separator, a sibling such as FirmwareFiles2 cannot pass the test either.
                string filePath = Path.GetFullPath(firmwareDirectory + fileName);
                if (!filePath.StartsWith(firmwareDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    PritatroIMPRESLogger.log.Error(string.Format("Firmware file name outside firmware folder: {0}", fileName));
                    return null;
                }
                return filePath;
            }
            catch (Exception ex)
            {
                // Invalid path characters or an over-long name end up here and also give null.
                PritatroIMPRESLogger.log.Error(ex.Message);
                return null;
            }
        }
        #endregion
    }
}
