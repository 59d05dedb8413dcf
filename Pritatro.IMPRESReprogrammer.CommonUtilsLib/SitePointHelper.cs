using System;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public enum DeviceType
    {
        BDR,
        DUC,
        CIU,
        GEN2,
        GEN2V,
        GEN2E,
        // Older names of the same types; left out of XML so UpdateFile.xml keeps the names above.
        [System.Xml.Serialization.XmlIgnore]
        Symbol_CS3000 = BDR,
        [System.Xml.Serialization.XmlIgnore]
        Pritatro_Gen2_E = GEN2E,
    }

    public class SitePointHelper
    {
        /// <summary>
        /// Gets a new GUID on every process start, so this site's identity changes with each run.
        /// </summary>
        public static SitePoint TheSite = new SitePoint(Guid.NewGuid().ToString());
        public static SitePoint AnySite = new SitePoint("AnySite");
    }
}
