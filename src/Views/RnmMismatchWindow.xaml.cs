using System.Windows;

namespace EvvoDex.Views
{
    /// <summary>
    /// Отдельное окно с заметным предупреждением о расхождении РНМ.
    /// Единственное доступное действие: "Закрыть".
    /// </summary>
    public partial class RnmMismatchWindow : Window
    {
        /// <summary>
        /// Blank or whitespace-only values are replaced with placeholders, so neither field is ever
        /// left empty.
        /// </summary>
        public RnmMismatchWindow(string kktRnm, string fileRnm)
        {
            InitializeComponent();
            KktRnmText.Text = string.IsNullOrWhiteSpace(kktRnm) ? "(не определён)" : kktRnm;
            FileRnmText.Text = string.IsNullOrWhiteSpace(fileRnm) ? "(не указан)" : fileRnm;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
