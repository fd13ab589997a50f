/*
 * Every state a DAX stream can show. Members with a Description attribute display that text
 * through StreamStateToTextConverter, and the rest display their member name.
 */
using System.ComponentModel;

namespace DAXWPF
{
    public enum StreamStateEnum
    {
        NotConnected,
        Connected,
        Enabled,
        Streaming,
        Busy,
        DriverError,
        Transmitting,
        NoData,
        NoSlice,
        Ready,
        Idle,
        /// <summary>
        /// Only the members from here on carry display text that differs from their names.
        /// </summary>
        [Description("Off")]
        Disabled,
        [Description("No Panadapter")]
        NoPan,
        [Description("TX other slice")]
        WrongTXslice,
        [Description("DAX TX Off")]
        TXdisabled,
        [Description("Off, Trying TX")]
        TXchanDisabled,
        [Description("Smartlink not allowed for DAX IQ")]
        SmartLink,
        [Description("Stream Starting")]
        StreamStarting
    }
}
