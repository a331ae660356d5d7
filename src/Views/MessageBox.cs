using System.Linq;
using System.Windows;

namespace EvvoDex.Views
{
    /// <summary>Набор кнопок диалога программы.</summary>
    public enum MessageBoxButton
    {
        OK,
        YesNo
    }

    /// <summary>Значок диалога программы.</summary>
    public enum MessageBoxImage
    {
        Information,
        Warning,
        Question
    }

    /// <summary>
    /// Диалог программы: стандартное окно сообщения WPF, привязанное к активному окну программы.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            var wpfButton = button == MessageBoxButton.YesNo
                ? System.Windows.MessageBoxButton.YesNo
                : System.Windows.MessageBoxButton.OK;
            var wpfImage = image switch
            {
                MessageBoxImage.Warning => System.Windows.MessageBoxImage.Warning,
                MessageBoxImage.Question => System.Windows.MessageBoxImage.Question,
                _ => System.Windows.MessageBoxImage.Information,
            };

            // Владелец — активное окно, иначе главное; без окон диалог показывается без владельца.
            var app = Application.Current;
            var owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app?.MainWindow;
            return owner != null
                ? System.Windows.MessageBox.Show(owner, text, caption, wpfButton, wpfImage)
                : System.Windows.MessageBox.Show(text, caption, wpfButton, wpfImage);
        }
    }
}
