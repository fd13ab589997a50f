/*
 * Focus target choices: None, four named applications, or Other.
 */
namespace SmartSDR
{
    public enum FocusTarget
    {
        None,
        N1MM,
        WriteLog,
        WinTest,
        N3FJP,
        Other,
    }
}
