/*
 * A serializable, COM-visible message sent from one SitePoint to another that carries the data for
 * one programming job: target location and device, device type, image buffers, an image size and
 * hex file lines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    [Serializable]
    [ComVisible(true)]
    public class ProgramingEvent : RemoteEventBase
    {
        public String location { get; set; }
        public String device { get; set; }
        public DeviceType devType { get; set; }

        public byte[] usbImage { get; set; }
        public byte[] pocketImage { get; set; }
        /// <summary>
        /// Set on its own and not checked against the length of either image buffer.
        /// </summary>
        public Int32 ImageSize { get; set; }
        public List<string> hexfile { get; set; }

        public ProgramingEvent(SitePoint from, SitePoint to) : base(from,to)
        {
        }
    }
}
