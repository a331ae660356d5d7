using System.Windows;
using System.Windows.Media;

namespace EvvoDex.Views
{
    /// <summary>Результат проверки файла коррекции</summary>
    public enum FileStatusKind
    {
        /// <summary>Данные обработаны — в файле были записи</summary>
        Success,
        /// <summary>Файл пустой или нет записей</summary>
        Empty
    }
    
    public partial class FileStatusWindow : Window
    {
        public FileStatusWindow(FileStatusKind kind)
        {
            InitializeComponent();
            
            // Any kind other than Success shows the empty-file view.
            if (kind == FileStatusKind.Success)
            {
                IconText.Text = "✅";
                MessageText.Text = "Чеки коррекции из Excel успешно оформлены";
                // Each kind has its own icon, text and colour, all set here, not in XAML.
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(0x1B, 0x5E, 0x20));
            }
            else
            {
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
