using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SmartSDR.ViewModels;

namespace SmartSDR
{
    /// <summary>
    /// The AutoDX decoded-CW transcript panel. Received text streams into a single
    /// <c>&lt;</c> line until a transmission arrives, which opens its own
    /// <c>&gt;</c> line. Colouring comes from
    /// <c>AutoDXViewModel.DecodeSegmentAppended</c> (received vs transmitted text);
    /// clear comes from <c>DecodeCleared</c>.
    ///
    /// Lines are bare <see cref="Inline"/> elements (a run, a <see cref="LineBreak"/>).
    /// Pruning in <see cref="OnDecodeSegment"/> caps both the rendered characters and
    /// the inline count.
    /// </summary>
    public partial class CwDecodeTranscript : UserControl
    {
        private const string RX_GLYPH = "< ";
        private const string TX_GLYPH = "> ";

        private AutoDXViewModel _viewModel;

        /// <summary>
        /// The received-text run of the in-progress line, or <c>null</c> when no
        /// received line is in progress - a TX transmission supersedes it, and the next
        /// received text then starts a fresh line.
        /// </summary>
        private Run _rxLine;

        public CwDecodeTranscript()
        {
            InitializeComponent();
            DataContextChanged += CwDecodeTranscript_DataContextChanged;
        }

        /// <summary>Cap on rendered characters.</summary>
        public int MaxChars { get; set; } = 20000;

        /// <summary>
        /// Cap on rendered inlines (runs and line breaks).
        /// </summary>
        public int MaxInlines { get; set; } = 1200;

        private void CwDecodeTranscript_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old model keeps its segments from reaching this transcript after
            // a switch.
            if (_viewModel != null)
            {
                _viewModel.DecodeSegmentAppended -= OnDecodeSegment;
                _viewModel.DecodeCleared -= OnDecodeCleared;
            }

            _viewModel = DataContext as AutoDXViewModel;
            if (_viewModel != null)
            {
                _viewModel.DecodeSegmentAppended += OnDecodeSegment;
                _viewModel.DecodeCleared += OnDecodeCleared;
            }

            // Text from the previous model is discarded along with the open received line.
            decodedText.Inlines.Clear();
            _rxLine = null;
        }

        /// <summary>
        /// Transmitted text opens its own <c>&gt;</c>-prefixed line; received text
        /// continues the open received line or starts a new <c>&lt;</c>-prefixed one.
        /// The oldest text is then trimmed to <see cref="MaxChars"/> and
        /// <see cref="MaxInlines"/>.
        /// </summary>
        private void OnDecodeSegment(string text, bool isTx)
        {
            // Segments may be raised off the UI thread. BeginInvoke queues them on the dispatcher
            // in arrival order.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnDecodeSegment(text, isTx)));
                return;
            }

            if (isTx)
            {
                // A transmission ends the received line, so the next received text opens a new "<
                // " line.
                _rxLine = null;
                AddLine(TX_GLYPH + text, AutoDXViewModel.TxBrush);
            }
            else if (_rxLine != null)
            {
                _rxLine.Text += text;   // continue the received line
            }
            else
            {
                _rxLine = AddLine(RX_GLYPH + text, AutoDXViewModel.RxBrush);
            }

            // Only run text counts toward MaxChars, glyphs included. Line breaks do not count.
            var renderedText = 0;
            foreach (var inline in decodedText.Inlines)
            {
                if (inline is Run renderedRun && renderedRun.Text != null)
                    renderedText += renderedRun.Text.Length;
            }

            // For example, 20,050 rendered characters with MaxChars 20000 gives 50 to trim from
            // the oldest text.
            var charsToTrim = renderedText - MaxChars;

            while (charsToTrim > 0 && decodedText.Inlines.FirstInline != null)
            {
                if (decodedText.Inlines.FirstInline is Run firstRun
                    && !string.IsNullOrEmpty(firstRun.Text))
                {
                    if (firstRun.Text.Length <= charsToTrim)
                    {
                        charsToTrim -= firstRun.Text.Length;
                        RemoveInline(firstRun);
                    }
                    else
                    {
                        // A partial trim keeps the tail and puts the glyph back, so "< HELLO"
                        // trimmed by 3 becomes "< ELLO". The total can then exceed MaxChars by the
                        // glyph length.
                        firstRun.Text = firstRun.Text[charsToTrim..];
                        // The direction is recovered by comparing the brush reference with
                        // TxBrush.
                        firstRun.Text = (ReferenceEquals(firstRun.Foreground,
                                            AutoDXViewModel.TxBrush) ? TX_GLYPH : RX_GLYPH)
                                         + firstRun.Text;
                        charsToTrim = 0;
                    }
                }
                else
                {
                    // Line breaks and empty runs are removed without reducing charsToTrim.
                    RemoveInline(decodedText.Inlines.FirstInline);
                }
            }

            while (decodedText.Inlines.Count > MaxInlines)
                RemoveInline(decodedText.Inlines.FirstInline);
            // This keeps the transcript from starting with a blank line after pruning.
            while (decodedText.Inlines.FirstInline is LineBreak)
                RemoveInline(decodedText.Inlines.FirstInline);
        }

        /// <summary>Opens a new line - separated from any previous inline by a line break - and returns its run.</summary>
        private Run AddLine(string text, Brush brush)
        {
            // The first line gets no leading break.
            if (decodedText.Inlines.Count > 0)
                decodedText.Inlines.Add(new LineBreak());
            var run = new Run(text) { Foreground = brush };
            decodedText.Inlines.Add(run);
            return run;
        }

        /// <summary>Removes an inline, keeping <see cref="_rxLine"/> consistent if it was the open received line.</summary>
        private void RemoveInline(Inline inline)
        {
            // Without this, later received text would be appended to a run that is no longer
            // shown.
            if (ReferenceEquals(inline, _rxLine))
                _rxLine = null;
            decodedText.Inlines.Remove(inline);
        }

        /// <summary>
        /// Once the text is taller than its host it aligns to the bottom, so the
        /// newest lines stay in view; otherwise it sits at the top.
        /// </summary>
        private void TextExtentChanged(object sender, SizeChangedEventArgs e)
        {
            var margin = decodedText.Margin;
            // ActualHeight excludes the margin, so the margin is added before comparing with the
            // host's height.
            var extent = decodedText.ActualHeight + margin.Top + margin.Bottom;
            decodedText.VerticalAlignment =
                extent > textHost.ActualHeight ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        }

        /// <summary>
        /// Empties the transcript when the model's CW decode clears.
        /// </summary>
        private void OnDecodeCleared()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnDecodeCleared));
                return;
            }

            decodedText.Inlines.Clear();
            _rxLine = null;
        }
    }
}
