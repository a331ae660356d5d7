/*
 * Shows a one-button status message chosen by FileStatusKind. AllSent and AlreadySent get success
 * texts and share one foreground color, and any other value is reported as an empty file with a
 * different color.
 */
using System.Windows;
using System.Windows.Media;

namespace EvvoDex.Views
{
    public partial class FileStatusWindow : Window
    {
        public FileStatusWindow(FileStatusKind kind)
        {
            InitializeComponent();
            
            if (kind == FileStatusKind.AllSent)
            {
                IconText.Text = "✅";
                MessageText.Text = "Чеки коррекции из Excel успешно оформлены";
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(0x1B, 0x5E, 0x20));
            }
            else if (kind == FileStatusKind.AlreadySent)
            {
                IconText.Text = "☑️";
                MessageText.Text = "Все чеки коррекции в файле уже были успешно оформлены";
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(0x1B, 0x5E, 0x20));
            }
            else
            {
                // Reached by every kind other than the two checked above.
                IconText.Text = "📄";
                MessageText.Text = "Файл пустой";
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x6F, 0x8A));
            }
        }
        
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
