/*
 * Holds string constants that pair each adapter kind with a four-digit code and a display name.
 * Only the three older kinds have distinct names, so the code is what separates the GEN2 kinds.
 */
namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    public class ADAPTER_TYPE
    {
        // BDR, CIU, DUC
        public const string BDR = "1602";
        public const string CIU = "1603";
        public const string DUC = "1604";

        public const string GEN2_MUC_COMM_MODULE = "1606";
        public const string GEN2_SUC_COMM_MODULE = "1607";
        public const string GEN2_MUC_CHARGE_HUB = "1608";
        public const string GEN2_MUC_DATA_HUB = "1609";
        public const string GEN2_DOC_USB_HUB = "1610";
        public const string GEN2_COLLABORATIVE_MUC = "1611";

        // BDR, CIU, DUC
        public const string BDR_DEVICE_NAME = "Pritatro IMPRES BDR";
        public const string CIU_DEVICE_NAME = "Pritatro IMPRES CIU";
        public const string DUC_DEVICE_NAME = "Pritatro IMPRES DUC";

        /// <summary>
        /// All six GEN2 names are the same string, so a device name alone cannot tell which GEN2
        /// variant is meant.
        /// </summary>
        public const string GEN2_MUC_COMM_MODULE_NAME = "Pritatro IMPRES GEN2";
        public const string GEN2_SUC_COMM_MODULE_NAME = "Pritatro IMPRES GEN2";
        public const string GEN2_MUC_CHARGE_HUB_NAME = "Pritatro IMPRES GEN2";
        public const string GEN2_MUC_DATA_HUB_NAME = "Pritatro IMPRES GEN2";
        public const string GEN2_DOC_USB_HUB_NAME = "Pritatro IMPRES GEN2";
        public const string GEN2_COLLABORATIVE_MUC_NAME = "Pritatro IMPRES GEN2";
    }
}
