namespace Pritatro.IMPRESReprogrammer.DeviceLib
{
    /// <summary>
    /// The steps of a BDR reprogramming session (BDRDeviceReprogramingState).
    /// </summary>
    public enum BDRUpdateState
    {
        STATE_ERASE_SECTOR,
        STATE_WRITE_DATA,
        STATE_READ_DATA,
        STATE_RESET_POCKET,
        End,
        Fail,
    }

    public enum CiuUpdateState
    {
        Idle,
        Start,
        InUSBPrograming,
        WaitComplete,
        End,
    }

    public enum DucUpdateState
    {
        Idle,
        Start,
        InUSBPrograming,
        InPocketPrograming,
        WaitComplete,
        End,
    }

    public enum GEN2UpdateState
    {
        Idle,
        InPocketPrepare,
        InPocketPrograming,
        InPocketVerification,
        NextPocketProgramming,
        InPocketReset,
        End,
    }

    /// <summary>
    /// Written to a GEN2 adapter when its pockets change mode; the adapter sends nothing for them.
    /// 0x61 is the value Context writes when a GEN2 charger starts.
    /// </summary>
    public enum WriteMsgStart
    {
        StartWriteInPocketReprogram = 0x61,
        StartWriteInPocketReset = 0x62,
    }
}
