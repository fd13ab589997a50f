/*
 * CW autotune modes; the type converter displays each Description, such as "One Shot".
 */
using Flex.UiWpfFramework.Utils;
using System.ComponentModel;

namespace SmartSDR.ViewModels
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum CWAutotuneState
    {
        [Description("One Shot")]
        ONESHOT,

        [Description("Intermittent")]
        INTERMITTENT
    }
}
