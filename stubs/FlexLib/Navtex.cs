// Stand-in for FlexLib's NAVTEX: the transmit engine's state and the messages sent to it, kept in memory.
using System;
using System.Collections.Generic;

namespace Flex.Smoothlake.FlexLib
{
    public enum NAVTEXStatus { NONE, Activated }
    public enum NAVTEXMsgStatus { NotSent }

    public class NAVTEXMsg
    {
        public NAVTEXMsg(uint? index, DateTime? time, uint? serial, char txIdent, char subjInd, string msgStr, NAVTEXMsgStatus status)
        {
            MsgStr = msgStr;
        }

        public string MsgStr { get; }
    }

    public class NAVTEX : ObservableModel
    {
        public NAVTEXStatus Status { get => Get<NAVTEXStatus>(); private set => Set(value); }
        public List<NAVTEXMsg> Msgs { get; } = new List<NAVTEXMsg>();

        // Turns the transmit engine on (at the frequency given) or off again
        public void TryToggleNAVTEX(uint freqHz)
        {
            Status = Status == NAVTEXStatus.Activated ? NAVTEXStatus.NONE : NAVTEXStatus.Activated;
        }

        // Queues the message for transmission
        public void Send(NAVTEXMsg msg)
        {
            lock (Msgs) Msgs.Add(msg);
            Raise(nameof(Msgs));
        }
    }
}
