/*
 * Checks that Reprogrammer.GetUpdateData turns encrypted hex or hfx files into the device images
 * and records that FirmwareData holds. Each test writes its lines with TestFirmware.WriteEncrypted
 * into a shared temp folder and loads them for one device type. It then compares the images byte
 * by byte against the data it wrote. Several tests also check that no decrypted copy was left
 * under the test's base directory, whether the load worked or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.ReprogrammerLib;
using Xunit;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    public class ReprogrammerTests
    {
        /// <summary>
        /// This folder is shared by every test in the class; files are overwritten by name and are
        /// not removed here.
        /// </summary>
        private static readonly string Work = Path.Combine(Path.GetTempPath(), "reprog-files");

        private static string Encrypted(string name, List<string> lines)
        {
            Directory.CreateDirectory(Work);
            string path = Path.Combine(Work, name);
            TestFirmware.WriteEncrypted(path, lines);
            return path;
        }

        private static void AssertNoDecryptedCopies()
        {
            // The search covers the base directory and every folder below it, so a copy left in
            // any subfolder fails the test.
            Assert.Empty(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.pritatro", SearchOption.AllDirectories));
        }

        [Fact]
        public void HexFilesGiveTheDeviceImagesAndThePocketRecords()
        {
            byte[] low = TestFirmware.Data(100, 1), high = TestFirmware.Data(40, 2);
            // This builds two regions: 100 bytes at 0x100 and 40 bytes at 0x1FF00. The second lies
            // above 0xFFFF, so it needs an extended address record, and it ends at 0x1FF28, inside
            // a 128 KiB image.
            var pocketLines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0x0100, low), new KeyValuePair<int, byte[]>(0x1FF00, high));
            string usb = Encrypted("usb.hex", TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, high)));
            string pocket = Encrypted("pocket.hex", pocketLines);

            FirmwareData data = new Reprogrammer().GetUpdateData(DeviceType.GEN2, usb, pocket);

            // For GEN2 the pocket image is a full 128 KiB, and gaps are left as 0xFF, as the check
            // on the first 0x100 bytes shows.
            Assert.Equal(128 * 1024, data.PocketImage.Length);
            Assert.Equal(low, data.PocketImage.Skip(0x100).Take(100));
            Assert.Equal(high, data.PocketImage.Skip(0x1FF00).Take(40));
            Assert.True(data.PocketImage.Take(0x100).All(b => b == 0xFF));
            Assert.Equal(high, data.USBImage.Take(40));
            // HexFile keeps the pocket file's plain lines, in order.
            Assert.Equal(pocketLines, data.HexFile);
            // ImageSize counts the pocket's data bytes, 100 + 40 = 140, not the span of addresses
            // they cover.
            Assert.Equal(140, data.ImageSize);
            AssertNoDecryptedCopies();
        }

        [Fact]
        public void Gen2EImageFollowsExtendedAddressesTo512K()
        {
            byte[] top = TestFirmware.Data(64, 5);
            string pocket = Encrypted("gen2e.hex", TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0x7FFC0, top)));

            FirmwareData data = new Reprogrammer().GetUpdateData(DeviceType.GEN2E, null, pocket);

            // 0x7FFC0 + 64 = 0x80000, so the data ends exactly at 512 KiB; GEN2E gets the larger
            // image, and a null USB path gives a null USBImage.
            Assert.Equal(512 * 1024, data.PocketImage.Length);
            Assert.Equal(top, data.PocketImage.Skip(0x7FFC0));
            Assert.Null(data.USBImage);
        }

        [Fact]
        public void BdrFirmwareIsReadAsHfx()
        {
            byte[] image = TestFirmware.Data(512, 9);
            var lines = TestFirmware.HfxLines(0x0000, image);
            // An address record among the data records adds nothing to the image.
            lines.Insert(1, TestFirmware.Record(0, 4, new byte[] { 0, 0 }));
            string usb = Encrypted("bdr.hfx", lines);

            FirmwareData data = new Reprogrammer().GetUpdateData(DeviceType.BDR, usb, null);

            // The hfx image is exactly the 512 data bytes, with no padding added.
            Assert.Equal(image, data.USBImage);
            AssertNoDecryptedCopies();
        }

        [Fact]
        public void FileThatCannotBeReadFailsTheLoad()
        {
            var lines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, TestFirmware.Data(32, 4)));
            // This overwrites the first record's last byte, its checksum, with 00.
            lines[0] = lines[0].Substring(0, lines[0].Length - 2) + "00";
            string pocket = Encrypted("bad.hex", lines);
            // This file is written as plain text rather than encrypted, and loading it must also
            // fail.
            string usb = Path.Combine(Work, "plain.hex");
            File.WriteAllLines(usb, TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, TestFirmware.Data(32, 4))));

            Assert.ThrowsAny<Exception>(() => new Reprogrammer().GetUpdateData(DeviceType.CIU, null, pocket));
            Assert.ThrowsAny<Exception>(() => new Reprogrammer().GetUpdateData(DeviceType.CIU, usb, null));
            AssertNoDecryptedCopies();
        }
    }
}
