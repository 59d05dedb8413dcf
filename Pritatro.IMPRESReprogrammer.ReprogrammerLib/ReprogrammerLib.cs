using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using System.Resources;
using log4net;
using Pritatro.IMPRESReprogrammer.Loggerlib;


namespace Pritatro.IMPRESReprogrammer.ReprogrammerLib
{
    /// <summary>
    /// Holds the flash images and the Pocket/BT record lines along with the summed data byte count.
    /// </summary>
    public class FirmwareData
    {
        private Byte[] _USBImage;
        public Byte[] USBImage
        {
            get { return _USBImage; }
            set { _USBImage = value; }
        }
        private Byte[] _PocketImage;
        public Byte[] PocketImage
        {
            get { return _PocketImage; }
            set { _PocketImage = value; }
        }
        private List<String> _hexfile = new List<String>();
        private int _ImageSize;
        public int ImageSize
        {
            get { return _ImageSize; }
            set { _ImageSize = value; }
        }
        public List<String> HexFile
        {
            get { return _hexfile; }
            set { _hexfile = value; }
        }
    }
    public class Reprogrammer
    {        
        /// <summary>
        /// To decrypt and extract firmware data from given file
        /// </summary>
        /// <param name="deviceType"> Device Type </param>
        /// <param name="txtUSBFile"> From USB File </param>
        /// <param name="txtPocketFile"> From Pocket/BT File </param>
        /// <returns> Firmware Data </returns>
        public FirmwareData GetUpdateData(DeviceType deviceType, string txtUSBFile, string txtPocketFile)
        {
            FirmwareData data = new FirmwareData();
            string sUsbDecryptFile = string.Empty;
            string sBtDecryptFile = string.Empty;
            try
            {
                // Usb file update
                if (File.Exists(txtUSBFile))
                {
                    FileInfo fInfo = new FileInfo(txtUSBFile);

                    // Both decrypted copies go to the same folder keyed only by file name, so a
                    // USB and Pocket file with the same name would share one path.
                    sUsbDecryptFile = AppDomain.CurrentDomain.BaseDirectory + "FirmwareFiles\\" + fInfo.Name + ".pritatro";
                    Crypt obCrypt = new Crypt();
                    obCrypt.DecryptFile(txtUSBFile, sUsbDecryptFile);

                    // The image format follows the device type: HFX for BDR, a 512 KB HEX image
                    // for Gen2E, and a 128 KB HEX image otherwise.
                    if (deviceType == DeviceType.BDR)
                    {
                        data.USBImage = GetHFXImage(sUsbDecryptFile);
                    }
                    else if (deviceType == DeviceType.GEN2E)
                    {
                        data.USBImage = GetHEXImageGen2E(sUsbDecryptFile);
                    }
                    else
                    {
                        data.USBImage = GetHEXImage(sUsbDecryptFile);
                    }

                        
                }
                // Bt or Pocket file update
                if (File.Exists(txtPocketFile))
                {
                    FileInfo fInfo = new FileInfo(txtPocketFile);
                    sBtDecryptFile = AppDomain.CurrentDomain.BaseDirectory + "FirmwareFiles\\" + fInfo.Name + ".pritatro";
                    Crypt obCrypt = new Crypt();
                    obCrypt.DecryptFile(txtPocketFile, sBtDecryptFile);

                    if (deviceType == DeviceType.BDR)
                    {
                        data.PocketImage = GetHFXImage(sBtDecryptFile);
                    }
                    else if (deviceType == DeviceType.GEN2E)
                    {
                        data.PocketImage = GetHEXImageGen2E(sBtDecryptFile);
                    }
                    else
                    {
                        data.PocketImage = GetHEXImage(sBtDecryptFile);
                    }
                    String strHex;
                    String strLine;
                    //Sum the byte counts of the data records
                    int imageSize = 0;
                    // The file is read again as text after the image is built, so it must still
                    // exist until this point; deletion waits for the finally block.
                    using (StreamReader srHexFile = new StreamReader(sBtDecryptFile))
                    {
                        while ((strLine = srHexFile.ReadLine()) != null)
                        {
                            // Every line is kept, including non-data records, so HexFile holds the
                            // whole decrypted Pocket/BT file.
                            data.HexFile.Add(strLine);
                            // Intel HEX layout: ':' at index 0, byte count in chars 1-2, address
                            // in 3-6, record type in 7-8. A shorter line, such as a blank one,
                            // holds no record and adds nothing.
                            if (strLine.Length < 9)
                                continue;
                            strHex = strLine.Substring(1, 2);
                            // Only type 00 (data) records add to the size; address, end-of-file
                            // and other records are skipped. For example, two data lines with
                            // counts 10 and 08 give 16 + 8 = 24.
                            if (strLine.Substring(7, 2) == "00")
                            {
                                imageSize = imageSize + Convert.ToInt32(strHex, 16);
                            }

                        }
                        data.ImageSize = imageSize;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and passed on, so no caller takes a partly filled FirmwareData
                // for a loaded one.
                PritatroIMPRESLogger.log.Error(ex.Message);
                throw;
            }
            finally
            {
                // Runs on success and failure, so decrypted plain files never outlive this call.
                // An empty path fails File.Exists, so a skipped file is not touched.
                if (File.Exists(sUsbDecryptFile))
                    File.Delete(sUsbDecryptFile);
                if (File.Exists(sBtDecryptFile))
                    File.Delete(sBtDecryptFile);
            }
            return data;
        }

        /// <summary>
        /// To read Hex File
        /// </summary>
        /// <param name="filePath"> Hex File Path </param>
        /// <returns> GorillaFlashImage </returns>
        private byte[] GetHEXImage(String filePath)
        {
            if (File.Exists(filePath))
            {
                // Fixed 128 KB image that ReadInHex fills; the same size is passed as the limit.
                byte[] GorillaImage = new byte[128 * 1024];
                HexFileTransformer tTransformer = new HexFileTransformer();
                tTransformer.ReadInHex(GorillaImage, 128 * 1024, filePath.Trim());
                return GorillaImage;
            }
            // Returns null when the file is missing, and the caller stores it as is.
            return null;
        }

        /// <summary>
        /// To read Hfx File
        /// </summary>
        /// <param name="filePath"> Hfx File Path </param>
        /// <returns> GorillaFlashImage </returns>
        private byte[] GetHFXImage(String filePath)
        {
            if (File.Exists(filePath))
            {
                HxfFileTransformer tTransformer = new HxfFileTransformer();
                byte[] GorillaImage = tTransformer.LoadHxfFile(filePath.Trim());
                // LoadHxfFile gives null for a file it cannot read.
                return GorillaImage ?? throw new InvalidDataException("Bad HFX file: " + filePath);
            }
            return null;
        }

        /// <summary>
        /// To read Hex File for Gen2E
        /// </summary>
        /// <param name="filePath"> Hex File Path </param>
        /// <returns> GorillaFlashImage </returns>
        
        private byte[] GetHEXImageGen2E(String filePath)
        {
            if (File.Exists(filePath))
            {
                // Gen2E parts use a 512 KB image, four times the size of the standard one.
                byte[] Gen2EFlashImage = new byte[512 * 1024];
                HexFileTransformer tTransformer = new HexFileTransformer();
                tTransformer.ReadInHexGen2E(Gen2EFlashImage, 512 * 1024, filePath.Trim());
                return Gen2EFlashImage;
            }
            return null;
        }
       
    }
}
