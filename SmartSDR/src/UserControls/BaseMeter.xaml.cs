using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Debug = System.Diagnostics.Debug;
using Timer = System.Threading.Timer;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Smooths meter readings in stages: attack, a quick decay, a sustain, then release. A timer
    /// keeps the decay going when the hardware stops sending values.
    /// </summary>
    public abstract class BaseMeter : UserControl
    {
        #region Private Fields

        #region Ballistics Fields

        // We update meter at 30Hz, so set expected rate in updates per sec
        private const float METER_RATE = 33.3f;
        // Rate in updates per sec of falloff after max value stops coming in from hardware
        private const float POST_METER_RELEASE_RATE = 20;
        // Used to ramp down value if it's above a threshold after max value stops coming in from hardware
        private const float POST_METER_RELEASE_SETTLED_ERROR = 0.01f;
        private bool ballisticsEnabled;
        private bool attackBallisticsEnabled;

        #endregion Ballistics Fields

        #endregion Private Fields

        #region Private Fields

        // Number of samples to wait after release of key before starting decay at a constant rate (attack mode only)
        private const int SUSTAIN_NUM_SAMPLES = 3;
        private int sustainSampleCounter;
        // Number of samples for decay
        private const int DECAY_NUM_SAMPLES = 5;
        private int decaySampleCounter;
        private double decayFactor = double.NaN;           // time it takes for signal to fall by 10 dB in seconds
        private double decayMultiplier = double.NaN;
        private double meterValue = double.NaN;
        private double attackDecayMultiplier = double.NaN;
        private double lastReceivedValue = double.NaN;
        /// <summary>
        /// Starts true, so the first timer tick after a value only clears it.
        /// </summary>
        private bool receivedBeforeTimeout = true;
        private double nextPeak = double.NaN;
        private double DecayToPeak = double.NaN;
        private double _value;
        private Timer postReleaseTimer = null;

        protected MeterDirectionEnum direction;
        protected bool DebugMode = false;



        #endregion

        #region Constructor

        public BaseMeter()
        {
            initBallistics();
        }

        #endregion Constructor

        #region Protected Types

        protected enum MeterDirectionEnum { LeftToRight, RightToLeft }

        #endregion Protected Types

        #region Public Properties

        public double DecayFactor
        {
            set
            {
                // Each setter re-runs initBallistics. That also clears meterValue, so the next
                // value is shown as-is.
                if (decayFactor == value) return;
                decayFactor = value;
                initBallistics();                
            }
            get { return decayFactor; }
        }

        public bool BallisticsEnabled
        {
            set
            {
                if (ballisticsEnabled == value) return;
                ballisticsEnabled = value;
                initBallistics(); 
            }
            get { return ballisticsEnabled; }
        }

        public bool AttackBallisticsEnabled
        {
            set
            {
                if (attackBallisticsEnabled == value) return;
                attackBallisticsEnabled = value;
                initBallistics();
            }
            get { return attackBallisticsEnabled; }
        }

        public virtual double Value
        {
            get { return _value; }
            set
            {
                if (ballisticsEnabled)
                {
                    receivedBeforeTimeout = true;
                    // Marks that a hardware value arrived since the last timer tick.
                    lastReceivedValue = value;
                }
                _value = GetNextBallisticsAdjustedLevel(value);
            }
        }

        #endregion

        #region Public Methods
        #region Ballistics

        void initBallistics()
        {
            // Example: decayFactor 1 s gives exp(-1/(33.3*1/20)) ≈ 0.548, and the attack
            // multiplier exp(-1/(33.3*2/20)) ≈ 0.741. A NaN decayFactor sets both multipliers to
            // 0.
            if (double.IsNaN(decayFactor))
                decayMultiplier = 0.0;
            else
                decayMultiplier = (float)Math.Exp(-1 / (METER_RATE * decayFactor / POST_METER_RELEASE_RATE));

            // The timer is created at most once, with a period of 1000/20 = 50 ms.
            if (ballisticsEnabled && postReleaseTimer == null)
            {
                int msTilNextCallback = Convert.ToInt32(1000 / POST_METER_RELEASE_RATE);
                postReleaseTimer = new Timer(PostMeterReleaseTimerTaskFunction, null, msTilNextCallback, msTilNextCallback);
            }

            if (double.IsNaN(decayFactor))
                attackDecayMultiplier = 0.0;
            else
                attackDecayMultiplier = (float)Math.Exp(-1 / (METER_RATE * decayFactor * 2 / POST_METER_RELEASE_RATE));

            // A NaN meterValue makes the next call take the input level directly.
            meterValue = double.NaN;
        }

        // function that resets value if no updates come in fast enough;
        // needed because updates are driven off the SDR hardware, and so
        // when nothing's coming in, need to take over and allow decay.
        // Decay requires continuing updates, to hook timer to app event loop
        // and keep trying in absence of real updates
        //
        // https://stackoverflow.com/questions/914978/can-a-c-sharp-event-fire-after-an-objects-no-longer-references

        public void PostMeterReleaseTimerTaskFunction(object state)
        {
            // This callback runs on a thread-pool thread. It does nothing until a value has
            // arrived.
            if (double.IsNaN(lastReceivedValue)) return;
            // A tick with no new value since the previous tick means the hardware has gone quiet,
            // and only then does decay start.
            if (receivedBeforeTimeout)
            {
                receivedBeforeTimeout = false;
            }
            else
            {
                int msTilNextCallback = 0;

                // Within 0.01 of the last value counts as settled, and the timer returns to 50 ms.
                // Otherwise it ticks every 1000/33.3 ≈ 30 ms.
                if (Math.Abs(Value - lastReceivedValue) < POST_METER_RELEASE_SETTLED_ERROR)
                {
                    // settled: reset timer to original period
                    msTilNextCallback = Convert.ToInt32(1000 / POST_METER_RELEASE_RATE);
                    postReleaseTimer.Change(msTilNextCallback, msTilNextCallback);                    
                }
                else
                {
                    // make it react faster while we're decaying for more realistic falloff
                    msTilNextCallback = Convert.ToInt32(1000.0 / METER_RATE);
                    postReleaseTimer.Change(msTilNextCallback, msTilNextCallback);

                    // decay twice as fast since otherwise it's too slow
                    var curDecayFactor = decayFactor;
                    decayFactor *= 2;                                        
                    // Going through the setter marks a value as received, so the next tick only
                    // clears the flag. Decay steps therefore run on every second tick. decayFactor
                    // is restored right after this call.
                    Value = lastReceivedValue;
                    decayFactor = curDecayFactor;

                    TriggerRedraw();
                }
            }
        }

        public double GetNextBallisticsAdjustedLevel(double unadjustedLevel)
        {
            if (!BallisticsEnabled) return unadjustedLevel;

            double percent = 0.1; // amount required to trigger new attack operation

            if (AttackBallisticsEnabled == false) percent = 0.0;

            // With attack enabled, attack runs while the meter is below 110% of the input: input
            // 50 attacks below 55.
            if (double.IsNaN(meterValue) || meterValue < unadjustedLevel + (percent * unadjustedLevel))
            {
                if (DebugMode) Debug.WriteLine("unadjustedLevel=" + unadjustedLevel + "        ***initial call***");
                //
                // Attack
                //

                if (AttackBallisticsEnabled == false || double.IsNaN(meterValue) || double.IsNaN(nextPeak))
                {
                    meterValue = unadjustedLevel;
                    nextPeak = unadjustedLevel;
                }
                else
                {
                    // track latest peak during attack (never goes down until "release" after attack peak reached)
                    nextPeak = unadjustedLevel;
                    // exponential approach of the meter toward the latest peak
                    var meterDelta = attackDecayMultiplier * (nextPeak - meterValue);
                    if (DebugMode) Debug.WriteLine("                                   +=" + meterDelta);
                    meterValue += meterDelta;
                }

                decaySampleCounter = 0;
                sustainSampleCounter = 0;

                // Quick decay aims at 90% of the last attack input, e.g. 45 for 50.
                DecayToPeak = unadjustedLevel - (percent * unadjustedLevel);
            }
            else
            {
                // The counters are post-incremented: after an attack, the next 5 calls decay and
                // the 3 after that sustain. Release follows, and any attack resets both counters.
                if (decaySampleCounter++ < DECAY_NUM_SAMPLES && AttackBallisticsEnabled)
                {
                    //
                    // Quick Decay After Attack
                    //

                    //
                    //  adjust meterValue toward DecayToPeak over DECAY_NUM_SAMPLES steps so the
                    //  meter falls reasonably fast at release of the key or end of voice.
                    //
                    var meterDelta = (meterValue - DecayToPeak) / DECAY_NUM_SAMPLES;
                    double val;
                    if (meterDelta > 0 ? meterValue - meterDelta < DecayToPeak : meterValue - meterDelta > DecayToPeak)
                    {
                        val = DecayToPeak;
                    }
                    else
                    {
                        val = meterValue - meterDelta;
                    }

                    if (DebugMode) Debug.WriteLine("decaying " + decaySampleCounter + " " + unadjustedLevel + "  " + meterValue + " ^^^ " + meterDelta + " (decay )==[" + val + "]");
                    meterValue = val;
                }
                else if (sustainSampleCounter++ < SUSTAIN_NUM_SAMPLES && AttackBallisticsEnabled)
                {
                    //
                    // Sustain After Quick Decay After Attack
                    //
                    if (DebugMode)
                        Debug.WriteLine("sustain " + sustainSampleCounter + " " + unadjustedLevel + "  " + meterValue);
                    return meterValue;
                }
                else
                {
                    //
                    // Release
                    //

                    // decayMultiplier seems to be about 0.9918 or higher, so that would boost too much
                    // if the delta weren't so small - it seems to fluctuate and get smaller with higher vals to
                    // produce a nicely smooth boost
                    var delta = decayMultiplier * (meterValue - unadjustedLevel);
                    // Release never takes the meter below the current input.
                    var val = Math.Max(unadjustedLevel, meterValue - delta);
                    if (DebugMode)
                        Debug.WriteLine("release  " + unadjustedLevel + "  " + meterValue + " ^^^ " + delta + " (dble)==[" + val + "]");
                    meterValue = val;
                }
            }

            return meterValue;
        }

        /// <summary>
        /// Does nothing here; subclasses override it to redraw.
        /// </summary>
        protected virtual async Task TriggerRedraw()
        {
            await Task.CompletedTask;
        }
        #endregion Ballistics
        #endregion

        #region Private Methods

        #endregion Private Methods
    }
}
