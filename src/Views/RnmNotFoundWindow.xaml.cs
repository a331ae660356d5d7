/*
 * Shows the device's registration number together with every registration number read from the
 * file, each labeled with its sheet. The constructor builds the display rows once from the given
 * pairs. A blank number shows a placeholder and a blank sheet drops the suffix.
 */
using System.Collections.Generic;
using System.Windows;

namespace EvvoDex.Views
{
    /// <summary>
    /// Окно «РНМ ККМ не найден среди документов из файла» со списком рег. номеров, удачно распарсенных из файла.
    /// </summary>
    public partial class RnmNotFoundWindow : Window
    {
        /// <summary>
        /// Row type for the list binding, holding one preformatted Display string.
        /// </summary>
        public sealed class AvailableRegItem
        {
            public string Display { get; set; } = "";
        }

        public RnmNotFoundWindow(string kktRnm, IEnumerable<(string SheetName, string RegNumber)> availableRegNumbers)
        {
            InitializeComponent();
            KktRnmText.Text = string.IsNullOrWhiteSpace(kktRnm) ? "(не определён)" : kktRnm;

            var items = new List<AvailableRegItem>();
            foreach (var entry in availableRegNumbers)
            {
                // For example, ("Sheet1", "0001") becomes "0001   (лист: Sheet1)", while a blank
                // sheet name gives just "0001".
                string rnm = string.IsNullOrWhiteSpace(entry.RegNumber) ? "(не указан)" : entry.RegNumber;
                string sheet = string.IsNullOrWhiteSpace(entry.SheetName) ? "" : entry.SheetName;
                items.Add(new AvailableRegItem
                {
                    Display = string.IsNullOrEmpty(sheet)
                        ? rnm
                        : $"{rnm}   (лист: {sheet})"
                });
            }
            // With an empty input sequence, a single placeholder row keeps the list from appearing
            // blank.
            if (items.Count == 0)
                items.Add(new AvailableRegItem { Display = "(рег. номера в файле не найдены)" });

            AvailableList.ItemsSource = items;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
