/*
 * Tests fetching firmware through FileDownload against a LocalServer: first UpdateFile.xml, then
 * the USB and pocket files of a chosen version, through WebClient and through the wget fallback.
 * ServeUpdates writes the update file and the firmware bytes into the server's folders. Each test
 * deletes local copies first so that a download really happens, then compares the bytes that land
 * in FirmwareFiles under the base directory. The cases also cover reuse of a file already present,
 * a listed name that leaves that folder, a device type the update file lacks, and a file the
 * server does not have.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DownloadLib;
using Xunit;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Joined directly with relative names below, which relies on BaseDirectory ending in a
        /// separator.
        /// </summary>
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Serves an UpdateFile.xml listing the files of CIU 2.0 and 2.1, and the files themselves.
        /// </summary>
        public static LocalServer ServeUpdates(Dictionary<string, byte[]> files, params string[] firmwareNames)
        {
            var server = new LocalServer();
            var update = new UpdateFile();
            var device = new Device(DeviceType.CIU);
            update.Devices.Add(device);
            // firmwareNames must come in USB/pocket pairs: v / 2 makes pair 0 version "2.0" and
            // pair 1 version "2.1".
            for (int v = 0; v < firmwareNames.Length; v += 2)
            {
                var version = new VersionInfo { Text = "2." + v / 2 };
                version.Files.Add(new FilesInfo(FileType.USB, firmwareNames[v]));
                version.Files.Add(new FilesInfo(FileType.Pocket, firmwareNames[v + 1]));
                device.Versions.Add(version);
            }
            using (var writer = new StreamWriter(Path.Combine(server.Updates, "UpdateFile.xml")))
            {
                new XmlSerializer(typeof(UpdateFile)).Serialize(writer, update);
            }
            foreach (var file in files)
            {
                // Only the dictionary's files are written, so a name listed in the update file but
                // absent here does not exist on the server.
                File.WriteAllBytes(Path.Combine(server.Firmware, file.Key), file.Value);
            }
            return server;
        }

        private static string FirmwarePath(string name)
        {
            // The local path a firmware name is expected to end up at; GetFullPath normalizes the
            // folder, and the name is appended unchanged.
            return Path.GetFullPath(Base + @"FirmwareFiles\") + name;
        }

        [Fact]
        public void FirmwareFilesOfAVersionAreDownloadedFromTheUpdateServer()
        {
            byte[] usb = TestFirmware.Data(3000, 1), pocket = TestFirmware.Data(2000, 2);
            var files = new Dictionary<string, byte[]> { { "ciu_usb_20.bin", usb }, { "ciu_pocket_20.bin", pocket } };
            // Deleting first stops an earlier run's copies from being reused.
            foreach (var name in files.Keys) File.Delete(FirmwarePath(name));
            // Version 2.1 lists a pocket name that climbs two folders up out of FirmwareFiles.
            using (ServeUpdates(files, "ciu_usb_20.bin", "ciu_pocket_20.bin", "ciu_usb_21.bin", "../../outside.bin"))
            {
                var download = new FileDownload();
                var client = new WebClient();
                // DownloadFile must return true before GetFile can supply the parsed update file.
                Assert.True(download.DownloadFile(FileDownload.UpdateServer, "UpdateFile.xml", Base + "UpdateFile.xml", ref client));
                UpdateFile update = download.GetFile();
                Assert.Equal(DeviceType.CIU, update.Devices[0].DeviceType);
                Assert.Equal(new[] { "2.0", "2.1" }, update.Devices[0].Versions.ConvertAll(v => v.Text));

                var done = new AutoResetEvent(false);
                // Per-file fetches finish on DownloadFileCompleted, so the test waits on that
                // event rather than on the call's return.
                client.DownloadFileCompleted += (s, e) => done.Set();
                string usbPath = null, pocketPath = null;
                bool exists = false;
                download.GetDownloadedUSBFilePath(DeviceType.CIU, "2.0", ref client, ref usbPath, ref exists);
                Assert.True(done.WaitOne(10000));
                // exists false means the file was not found locally and had to be fetched.
                Assert.False(exists);
                Assert.Equal(usb, File.ReadAllBytes(usbPath));

                // A fresh client is used for the pocket file, and the same done event is reused
                // because the first wait reset it.
                client = new WebClient();
                client.DownloadFileCompleted += (s, e) => done.Set();
                download.GetDownloadedPocketFilePath(DeviceType.CIU, "2.0", ref client, ref pocketPath, ref exists);
                Assert.True(done.WaitOne(10000));
                Assert.Equal(pocket, File.ReadAllBytes(pocketPath));

                // Already there: reused, nothing fetched.
                string again = null;
                // The USB file is now on disk, so the call reports exists true and returns the
                // same path without fetching.
                download.GetDownloadedUSBFilePath(DeviceType.CIU, "2.0", ref client, ref again, ref exists);
                Assert.True(exists);
                Assert.Equal(usbPath, again);

                // A name that leaves FirmwareFiles is refused.
                exists = false;
                // The traversing name must give an empty path with exists left false.
                download.GetDownloadedPocketFilePath(DeviceType.CIU, "2.1", ref client, ref again, ref exists);
                Assert.Equal(string.Empty, again);
                Assert.False(exists);

                // A type the update file does not list gets no file.
                download.GetDownloadedUSBFilePath(DeviceType.BDR, "2.0", ref client, ref again, ref exists);
                // BDR is not in the update file, so nothing matches and the path is empty.
                Assert.Equal(string.Empty, again);
                Assert.False(exists);
            }
        }

        [Fact]
        public void WgetFallbackFetchesTheSameFileThroughTheStandIn()
        {
            // The program runs .\wget.exe from its working directory.
            string wget = Path.Combine(Environment.CurrentDirectory, @".\wget.exe");
            // Copied into the working directory, overwriting any copy left by an earlier run.
            File.Copy(Path.Combine(Base, "wget.exe"), wget, true);

            // The pocket file is large enough for wget's progress to fill a pipe.
            byte[] usb = TestFirmware.Data(4000, 4), pocket = TestFirmware.Data(64 << 20, 3);
            // The pocket file is 64 << 20 = 67,108,864 bytes.
            var files = new Dictionary<string, byte[]> { { "ciu_usb_wget.bin", usb }, { "ciu_pocket_wget.bin", pocket } };
            foreach (var name in files.Keys) File.Delete(FirmwarePath(name));
            // ciu_usb_gone.bin is listed for version 2.1 but never written to the server; clearing
            // any local copy lets the last check prove nothing was created.
            File.Delete(FirmwarePath("ciu_usb_gone.bin"));
            using (ServeUpdates(files, "ciu_usb_wget.bin", "ciu_pocket_wget.bin", "ciu_usb_gone.bin", "ciu_pocket_gone.bin"))
            {
                var download = new FileDownload();
                var client = new WebClient();
                Assert.True(download.DownloadFile(FileDownload.UpdateServer, "UpdateFile.xml", Base + "UpdateFile.xml", ref client));
                string usbPath = null, pocketPath = null;
                bool exists = false;
                // Runs on a worker with a 25-second limit, so a blocked wget fails the test
                // instead of hanging it.
                Assert.True(System.Threading.Tasks.Task.Run(() => download.GetWgetDownloadedPocketFilePath(DeviceType.CIU, "2.0", ref pocketPath, ref exists)).Wait(25000));
                Assert.Equal(pocket, File.ReadAllBytes(pocketPath));

                // The page goes on to reprogram only when the fetched file is marked as there.
                exists = false;
                // Unlike the WebClient path, where a fresh fetch leaves exists false, the wget
                // path must set it true once the file is fetched.
                download.GetWgetDownloadedUSBFilePath(DeviceType.CIU, "2.0", ref usbPath, ref exists);
                Assert.True(exists);
                Assert.Equal(usb, File.ReadAllBytes(usbPath));

                // A file the server does not have is not taken as downloaded, now or later.
                exists = false;
                // The server lacks this file, so the result is an empty path with exists false,
                // and no local file may be left behind.
                download.GetWgetDownloadedUSBFilePath(DeviceType.CIU, "2.1", ref usbPath, ref exists);
                Assert.False(exists);
                Assert.Equal(string.Empty, usbPath);
                Assert.False(File.Exists(FirmwarePath("ciu_usb_gone.bin")));
            }
        }
    }
}
