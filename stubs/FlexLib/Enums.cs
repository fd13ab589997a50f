// Stand-in for FlexLib's radio enums: the members the programs use (NONE where a radio at rest needs one).
namespace Flex.Smoothlake.FlexLib
{
    public enum InterlockState { RECEIVE, READY, NOT_READY, PTT_REQUESTED, TRANSMITTING, UNKEY_REQUESTED, TX_FAULT, TIMEOUT, STUCK_INTERLOCK, NOT_SELECTED }
    public enum InterlockReason { NONE, RCA_TXREQ, ACC_TXREQ, INVALID_ANTENNA, OUT_OF_BAND, OUT_OF_BAND_TRUE, USER_OUT_OF_BAND, USER_SET_INTERLOCK, RX_ONLY }
    public enum PTTSource { NONE, SOFTWARE, MIC, ACC, RCA, VOX }
    public enum ATUTuneStatus { INVALID, ATR_STATE_STANDBY, ATR_STATE_BYPASS, ATU_TUNE_DEFER_TO_MEM, ATR_TUNE_BYPASS_SUCCESSFUL, ATU_TUNE_SUCCESSFUL, ATU_TUNE_IN_PROGRESS, ATU_TUNE_FAILED, ATU_FAULT, ATU_TUNE_ABORTED }
    public enum NetworkQuality { Off, Excellent, VeryGood, Good, Fair, Poor }
    public enum ScreensaverMode { }
    public enum MessageSeverity { Information, Warning, Error, Success }
}
