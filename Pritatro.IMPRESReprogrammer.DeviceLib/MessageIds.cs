namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// Ids of the program's own messages, which a state sends to itself or to the next state and
    /// which no device sends. They are the same for every family.
    /// </summary>
    public static class MessageType
    {
        // StateMessage.ConnectMessage: what the state reports to the context.
        public const int ConnectDevice = 1;
        public const int DisconnectDevice = 2;
        public const int ConnectBattery = 3;
        public const int DisconnectBattery = 4;
        public const int RefreshDevice = 5;
        public const int Quit = 6;

        // StateMessage.DeviceMessage.
        public const int StartEvent = 200;
        public const int TimeoutEvent = 201;
        public const int ReprogramPrepare = 202;
        /// <summary>
        /// The reprogramming request that the ProgramingEvent handler sends (the request id 203).
        /// </summary>
        public const int ReprogramBegin = 203;
    }

    /// <summary>
    /// BDR messages: one type byte, then the type's fixed fields (BDRAdapter).
    /// </summary>
    public enum BDR_MSG
    {
        MSG_ACK = 0x06,
        MSG_FAULT = 0x15,
        MSG_DEVICE_INFO = 0xA0,
        MSG_BATT_INSERTED = 0xA1,
        MSG_BATT_REMOVED = 0xA2,
        MSG_LED_SET = 0xA3,
        MSG_FLASH_ERASE = 0xB0,
        MSG_FLASH_WRITE = 0xB1,
        MSG_FLASH_READ = 0xB2,
        MSG_RESET = 0xB3,
        MSG_BATT_READ = 0xD1,
        MSG_BATT_WRITE = 0xD2,
        EMPTY = 0xD3,
        MSG_CUSTOMIZED_START = MessageType.StartEvent,
        MSG_CUSTOMIZED_TIMEOUT = MessageType.TimeoutEvent,
        MSG_DEVICE_REPROGRAM_BEGIN = MessageType.ReprogramBegin,
    }

    /// <summary>
    /// CIU messages: channel, 16-bit length (little-endian, whole frame), id, body, CRC.
    /// </summary>
    public enum CIU_MSG
    {
        MSG_ACK = 0x01,
        MSG_NAK = 0x02,
        // A refusal carrying a fault code: DUC reads it as NACK, CIU as DEVICE_FAIL.
        MSG_NACK = 0x0C,
        MSG_DEVICE_INFO = 0x03,
        MSG_FAULT = 0x04,
        MSG_BATT_READ = 0x05,
        MSG_DEVICE_READ = 0x06,
        MSG_DEVICE_WRITE = 0x07,
        MSG_CLOSE = 0x08,
        MSG_REPROG_START = 0x09,
        MSG_REPROG_READY = 0x0A,
        MSG_REPROG_END = 0x0B,
        MSG_DEVICE_FAIL = MSG_NACK,
        MSG_BATT_INSERTED = 0x10,
        MSG_BATT_REMOVE = 0x11,
        MSG_CUSTOMIZED_TIMEOUT = MessageType.TimeoutEvent,
        MSG_DEVICE_REPROGRAM_PREPARE = MessageType.ReprogramPrepare,
        MSG_DEVICE_REPROGRAM_BEGIN = MessageType.ReprogramBegin,
        // The reprogramming states refuse a second request under these names.
        MSG_DEVICE_AVAILABLE = MessageType.ReprogramBegin,
        MSG_PROGRAMING_CIU_NECESSARY = MessageType.ReprogramBegin,
    }

    /// <summary>
    /// DUC messages: the CIU frame and ids.
    /// </summary>
    public enum DUC_MSG
    {
        MSG_ACK = CIU_MSG.MSG_ACK,
        MSG_NAK = CIU_MSG.MSG_NAK,
        MSG_DEVICE_INFO = CIU_MSG.MSG_DEVICE_INFO,
        MSG_FAULT = CIU_MSG.MSG_FAULT,
        MSG_REPROG_READY = CIU_MSG.MSG_REPROG_READY,
        MSG_REPROG_END = CIU_MSG.MSG_REPROG_END,
        MSG_DEVICE_FAIL = CIU_MSG.MSG_DEVICE_FAIL,
        MSG_BATT_INSERTED = CIU_MSG.MSG_BATT_INSERTED,
        MSG_BATT_REMOVE = CIU_MSG.MSG_BATT_REMOVE,
        MSG_CUSTOMIZED_TIMEOUT = MessageType.TimeoutEvent,
        MSG_DEVICE_REPROGRAM_PREPARE = MessageType.ReprogramPrepare,
        MSG_DEVICE_REPROGRAM_BEGIN = MessageType.ReprogramBegin,
    }

    /// <summary>
    /// GEN2 messages: destination, source, 16-bit length (little-endian, whole frame), id, body,
    /// CRC (GEN2Adapter).
    /// </summary>
    public enum GEN2_MSG
    {
        MSG_ACK = 0x01,
        MSG_NAK = 0x02,
        MSG_DEVICE_INFO = 0x03,
        MSG_FAULT = 0x04,
        MSG_BATT_READ = 0x05,
        MSG_DEVICE_READ = 0x06,
        MSG_DEVICE_WRITE = 0x07,
        MSG_REPROG_START = 0x09,
        MSG_REPROG_READY = 0x0A,
        MSG_GEN2_RESPONSE_CODE = 0x0B,
        MSG_BATT_RESPONSE = 0x0C,
        MSG_BATT_INSERTED = 0x10,
        MSG_BATT_REMOVE = 0x11,
        MSG_REQ_DEVICE_INFO = MSG_DEVICE_INFO,
        MSG_REQ_STATUS = 0x13,
        MSG_CONNECT = 0x14,
        MSG_CONVP_V1_CLEAR = 0x15,
        MSG_NO_OPERATION = 0x16,
        MSG_RESET = 0x17,
        MSG_PONG = 0x18,
        MSG_PONG_NAK = 0x19,
        MSG_SET_ATTENTION = 0x1A,
        MSG_RELEASE_ATTENTION = 0x1B,
        MSG_PING = 0xFE,
        MSG_CUSTOMIZED_TIMEOUT = MessageType.TimeoutEvent,
        MSG_DEVICE_REPROGRAM_PREPARE = MessageType.ReprogramPrepare,
        MSG_DEVICE_REPROGRAM_BEGIN = MessageType.ReprogramBegin,
        MSG_GEN2_START_DFU = MessageType.ReprogramBegin,
    }

    /// <summary>
    /// GEN2 firmware messages and the pocket firmware versions that need the serial pocket update.
    /// </summary>
    public static class MessageDefinition
    {
        public const int GEN2_MSG_FW_ACK = (int)GEN2_MSG.MSG_ACK;
        public const int GEN2_MSG_FW_PING = (int)GEN2_MSG.MSG_PING;
        public const int GEN2_MSG_FW_PONG = (int)GEN2_MSG.MSG_PONG;
        public const int GEN2_MSG_FW_PONG_NAK = (int)GEN2_MSG.MSG_PONG_NAK;
        public const string GEN2_INFO_VERSION_V_01_00 = "V01.00";
        public const string GEN2_INFO_VERSION_V_01_01 = "V01.01";
        public const string GEN2_INFO_VERSION_V_01_02 = "V01.02";
    }
}
