using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for PushNotificationMessageView.xaml
    /// </summary>
    public partial class PushNotificationMessageView : UserControl
    {
        public PushNotificationMessageView()
        {
            InitializeComponent();

            // install handler for changing of the UserControl's DataContext
            DataContextChanged += PushNotificationMessageView_DataContextChanged;
        }

        private void PushNotificationMessageView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each document gets its own handlers, so attaching to the new one and detaching from
            // the old one can happen in either order.
            if (e.NewValue is PushNotificationMessageViewModel messageViewModel)
            {
                // generate the RichContent property
                messageViewModel.GenerateRichContent();

                // show RichContent in the RichTextBox
                ContentRichTextBox.Document = messageViewModel.RichContent;

                // attach RequestNavigate handlers to all the FlowDocument's inlines
                AttachLinkHandlers(messageViewModel.RichContent);
            }

            if (e.OldValue is PushNotificationMessageViewModel oldMessageViewModel)
            {
                DetachLinkHandlers(oldMessageViewModel.RichContent);
            }
        }

        private void DetachLinkHandlers(FlowDocument doc)
        {
            if (doc == null) return;

            // Only hyperlinks that sit directly in top-level paragraphs are visited. Links nested
            // deeper get no handler.
            foreach (var block in doc.Blocks.OfType<Paragraph>())
            {
                foreach (var inline in block.Inlines.OfType<Hyperlink>())
                {
                    inline.RequestNavigate -= OnLinkNavigate;
                }
            }
        }

        private void AttachLinkHandlers(FlowDocument doc)
        {
            if (doc == null) return;

            foreach (var block in doc.Blocks.OfType<Paragraph>())
            {
                foreach (var inline in block.Inlines.OfType<Hyperlink>())
                {
                    inline.RequestNavigate += OnLinkNavigate;
                }
            }
        }

        // only allow https to an allowed host
        private static readonly List<string> AllowedHosts = new List<string>
        {
            "mirolix.com",
            ".mirolix.com",
        };

        private void OnLinkNavigate(object sender, RequestNavigateEventArgs e)
        {

            // Any exception, such as an unparsable URI or a failed launch, is swallowed, and the
            // event is left unhandled.
            try
            {

                var uri = new Uri(e.Uri.AbsoluteUri);

                // only allow https
                if (uri.Scheme != Uri.UriSchemeHttps) return;

                // The host is lowercased so it can be compared with the lowercase entries in the
                // list.
                string host = uri.Host.ToLowerInvariant();

                // match the domain itself or one of its subdomains
                bool isAllowed = AllowedHosts.Any(allowed => host == allowed.TrimStart('.')
                    || (allowed.StartsWith(".") && host.EndsWith(allowed)));

                if (!isAllowed) return;

                // reject url with query or fragment
                if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return;

                // rebuild from parsed URI (validated and normalized by .NET)
                var psi = new ProcessStartInfo(uri.AbsoluteUri)
                {
                    UseShellExecute = true  // still needed for https URLs
                };
                // Shell execute opens the URL in the default browser.
                Process.Start(psi);

                // Handled is set only after a launch. Every rejected link returns with the event
                // unhandled.
                e.Handled = true;
            }
            catch
            {
                // silent fail — no error shown, no log written
            }
        }
    }
}
