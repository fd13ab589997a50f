using System.Windows;

namespace SmartSDR
{
    /// <summary>
    /// Interaction logic for BubbleWindow.xaml: a popup that stacks the message bubbles
    /// </summary>
    public partial class BubbleWindow : Window
    {
        public BubbleWindow()
        {
            InitializeComponent();
        }

        public void AddBubble(ExceptionBubble bubble)
        {
            stackBubbles.Children.Add(bubble);
            // Shown on every add so the window comes back after being hidden when empty.
            Show();
        }

        public void RemoveBubble(ExceptionBubble bubble)
        {
            bubble.Close();
            stackBubbles.Children.Remove(bubble);

            if (stackBubbles.Children.Count == 0)
            {
                // Hidden, not closed: a closed window cannot be shown again.
                Hide();
            }
        }
    }
}
