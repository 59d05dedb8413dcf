/*
 * Holds this process's own site identity, a new GUID on every run, and a fixed AnySite point.
 */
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
    }

    public class SitePointHelper
    {
        public static SitePoint TheSite = new SitePoint(Guid.NewGuid().ToString());
        public static SitePoint AnySite = new SitePoint("AnySite");
    }
}
