/*
 * Three enumerations of transmit view state: Voice or CW, an SWR or ALC meter choice, and an IDLE,
 * ACTIVE or HOLD state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.ViewModels;
using System.Windows.Ink;

namespace CatWPF.ViewModels
{
    public enum TXViewVisualState
    {
        Voice,
        CW
    }

    public enum TXViewVisualStateMeter
    {
        SWR,
        ALC
    }
    public enum HWAlcState
    {
        IDLE,
        ACTIVE,
        HOLD
    }
}
