/*
 * Describes the layout of UpdateFile.xml as XmlSerializer reads it: an UpdateFile holds devices,
 * each device holds versions identified by Text, and each version lists files, each tagged Pocket
 * or USB and named.
 */
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Pritatro.IMPRESReprogrammer.DownloadLib
{
    [XmlRoot("UpdateFile")]
    public class UpdateFile
    {
        private List<Device> _devices = new List<Device>();

        /// <summary>
        /// The setter discards its value, so the list created with the object is the one that is
        /// filled and read, and Devices is never null; Versions and Files follow the same pattern.
        /// </summary>
        public List<Device> Devices { get => _devices; set { } }
    }

    [XmlRoot("Device")]
    public class Device
    {

        private DeviceType _deviceType;
        private List<VersionInfo> _versions = new List<VersionInfo>();

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances.
        /// </summary>
        public Device()
        {
        }

        public Device(DeviceType deviceType)
        {
            _deviceType = deviceType;
        }

        public DeviceType DeviceType
        {
            get { return _deviceType; }
            set { _deviceType = value; }
        }

        public List<VersionInfo> Versions { get => _versions; set { } }
    }

    [XmlRoot("VersionInfo")]
    public class VersionInfo
    {
        private string _text;
        private List<FilesInfo> _files = new List<FilesInfo>();

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public List<FilesInfo> Files { get => _files; set { } }
    }

    [XmlRoot("FilesInfo")]
    public class FilesInfo
    {
        private FileType _fileType;
        private string _fileName;

        public FilesInfo()
        {
        }

        public FilesInfo(FileType fileType, string fileName)
        {
            _fileType = fileType;
            _fileName = fileName;
        }

        [XmlElement("FileType")]
        public FileType FileType
        {
            get { return _fileType; }
            set { _fileType = value; }
        }

        [XmlElement("FileName")]
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

    }

    /// <summary>
    /// In the XML, FileType values must match these member names exactly.
    /// </summary>
    public enum FileType
    {
        Pocket,
        USB
    }
}
