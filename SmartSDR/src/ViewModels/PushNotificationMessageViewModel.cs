/*
 * Holds one radio message and, on request, turns its text into a WPF FlowDocument with one
 * paragraph per line, where each http or https address becomes a hyperlink. RichContent stays null
 * until GenerateRichContent runs, which then raises its change.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// One push notification: its severity and text, shown as a document whose web addresses are links
    /// </summary>
    public class PushNotificationMessageViewModel : ObservableObject
    {
        private static readonly Regex UrlRegex = new Regex(@"https?://\S+");

        public PushNotificationMessageViewModel(MessageSeverity severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public MessageSeverity Severity { get; }
        public string Message { get; }

        private FlowDocument _richContent;
        public FlowDocument RichContent
        {
            get { return _richContent; }
            private set
            {
                _richContent = value;
                RaisePropertyChanged(nameof(RichContent));
            }
        }

        public void GenerateRichContent()
        {
            FlowDocument doc = new FlowDocument();
            // A null message gives one empty paragraph, and a "\r\n" ending leaves a '\r' that is
            // trimmed from the tail run.
            foreach (string line in (Message ?? "").Split('\n'))
            {
                Paragraph paragraph = new Paragraph();
                int pos = 0;
                foreach (Match m in UrlRegex.Matches(line))
                {
                    paragraph.Inlines.Add(new Run(line.Substring(pos, m.Index - pos)));
                    if (Uri.TryCreate(m.Value, UriKind.Absolute, out Uri uri))
                        paragraph.Inlines.Add(new Hyperlink(new Run(m.Value)) { NavigateUri = uri });
                    else
                        paragraph.Inlines.Add(new Run(m.Value));
                    pos = m.Index + m.Length;
                }
                paragraph.Inlines.Add(new Run(line.Substring(pos).TrimEnd('\r')));
                doc.Blocks.Add(paragraph);
            }
            RichContent = doc;
        }
    }
}
