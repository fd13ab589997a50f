// Stand-in for FlexCW: a CW keyer (a timed queue of key-down/key-up tones), CWX text keyed into it as Morse code,
// and a synthesizer that renders the keyed tone as a sine at the sidetone pitch with short rise and fall ramps.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FlexCW
{
    // One step of keying: the key down or up for a number of milliseconds
    public class CWToneItem
    {
        public CWToneItem(bool keyDown, double durationMs)
        {
            KeyDown = keyDown;
            DurationMs = durationMs;
        }

        public bool KeyDown { get; }
        public double DurationMs { get; }
    }

    public class CWSensorItem
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        // The keying clock, in milliseconds
        public static double GetCurrentTime() => _clock.Elapsed.TotalMilliseconds;
    }

    public static class CWKeyer
    {
        private static readonly Queue<CWToneItem> _queue = new Queue<CWToneItem>();
        private static double _headEnd = double.NaN;   // time the tone at the head of the queue ends (NaN: not started)
        private static bool _keyDown;

        public static int WPM { get; set; } = 20;

        public static void ToneEnqueue(CWToneItem item)
        {
            lock (_queue) _queue.Enqueue(item);
        }

        public static void ToneQueueClear()
        {
            lock (_queue)
            {
                _queue.Clear();
                _headEnd = double.NaN;
            }
        }

        // Tones still to be played, as of now
        public static int ToneQueueCount()
        {
            lock (_queue)
            {
                KeyDownAt(CWSensorItem.GetCurrentTime());
                return _queue.Count;
            }
        }

        // The key state at time t (ms): tones are played from the queue one after another, each from the time it is reached
        internal static bool KeyDownAt(double t)
        {
            lock (_queue)
            {
                while (_queue.Count > 0)
                {
                    CWToneItem head = _queue.Peek();
                    if (double.IsNaN(_headEnd))
                    {
                        _headEnd = t + head.DurationMs;
                        _keyDown = head.KeyDown;
                    }
                    if (t < _headEnd) break;
                    _queue.Dequeue();
                    _headEnd = double.NaN;
                }
                return _keyDown;
            }
        }
    }

    public static class CWXKeyer
    {
        private static readonly Dictionary<char, string> _morse = new Dictionary<char, string>
        {
            ['A'] = ".-", ['B'] = "-...", ['C'] = "-.-.", ['D'] = "-..", ['E'] = ".", ['F'] = "..-.", ['G'] = "--.", ['H'] = "....",
            ['I'] = "..", ['J'] = ".---", ['K'] = "-.-", ['L'] = ".-..", ['M'] = "--", ['N'] = "-.", ['O'] = "---", ['P'] = ".--.",
            ['Q'] = "--.-", ['R'] = ".-.", ['S'] = "...", ['T'] = "-", ['U'] = "..-", ['V'] = "...-", ['W'] = ".--", ['X'] = "-..-",
            ['Y'] = "-.--", ['Z'] = "--..", ['0'] = "-----", ['1'] = ".----", ['2'] = "..---", ['3'] = "...--", ['4'] = "....-",
            ['5'] = ".....", ['6'] = "-....", ['7'] = "--...", ['8'] = "---..", ['9'] = "----.", ['.'] = ".-.-.-", [','] = "--..--",
            ['?'] = "..--..", ['/'] = "-..-.", ['='] = "-...-", ['+'] = ".-.-.", ['-'] = "-....-", ['@'] = ".--.-.", ['\''] = ".----.",
            ['('] = "-.--.", [')'] = "-.--.-", [':'] = "---...", [';'] = "-.-.-.", ['"'] = ".-..-.", ['!'] = "-.-.--", ['&'] = ".-...",
        };

        // Keys the text into CWKeyer's queue at CWKeyer.WPM (PARIS timing: a dot is 1200/WPM ms); unknown characters are skipped
        public static void AddString(string s)
        {
            double dot = 1200.0 / Math.Max(CWKeyer.WPM, 5);
            foreach (char c in s.ToUpperInvariant())
            {
                if (c == ' ')
                {
                    CWKeyer.ToneEnqueue(new CWToneItem(false, 4 * dot));   // with the gap after the last character: 7 dots
                    continue;
                }
                if (!_morse.TryGetValue(c, out string code)) continue;
                foreach (char element in code)
                {
                    CWKeyer.ToneEnqueue(new CWToneItem(true, element == '.' ? dot : 3 * dot));
                    CWKeyer.ToneEnqueue(new CWToneItem(false, dot));
                }
                CWKeyer.ToneEnqueue(new CWToneItem(false, 2 * dot));       // with the element gap: 3 dots between characters
            }
        }
    }

    public static class CWSynth
    {
        private const int SampleRate = 24000;    // the sidetone stream: 24 kHz, stereo, interleaved floats
        private const int Channels = 2;
        private const double RampMs = 5;

        private static double _phase;
        private static double _envelope;

        public static double Pitch { get; set; } = 600;
        public static float Gain { get; set; } = 1f;

        // Renders count samples (count / Channels frames) from time now (ms) on: the keyed sine, ramped over 5 ms
        public static void Advance(float[] buffer, uint count, double now)
        {
            double step = RampMs * SampleRate / 1000.0;
            for (int frame = 0; frame < count / Channels; frame++)
            {
                bool keyDown = CWKeyer.KeyDownAt(now + frame * 1000.0 / SampleRate);
                _envelope = Math.Clamp(_envelope + (keyDown ? 1 : -1) / step, 0, 1);
                _phase = (_phase + 2 * Math.PI * Pitch / SampleRate) % (2 * Math.PI);
                float sample = (float)(Math.Sin(_phase) * (0.5 - 0.5 * Math.Cos(Math.PI * _envelope)));
                for (int ch = 0; ch < Channels; ch++) buffer[frame * Channels + ch] = sample;
            }
        }
    }
}
