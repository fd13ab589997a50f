/*
 * Abstract meter base on BaseMeter's ballistics whose subclasses map a value to a bar width.
 */
using System.Windows.Controls;

namespace SmartSDR.UserControls
{
    public abstract class DigitalMeter : BaseMeter
    {
        #region Public Methods

        public abstract double GetMeterWidth(double value);

        #endregion Public Methods
    }


}
