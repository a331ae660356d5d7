/*
 * Loads the license agreement text into a text block. It tries an embedded assembly resource
 * first, then a license.txt file in the application base directory. If neither is found, it shows
 * a not-found message instead. Any exception while loading is shown in place of the text rather
 * than thrown from the constructor. Accept and Close both just close the window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace EvvoDex.Views
{
    /// <summary>
    /// Окно просмотра лицензионного соглашения.
    /// </summary>
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
            LoadLicenseText();
        }

        private void LoadLicenseText()
        {
            try
            {
                // Пробуем загрузить из ресурсов сборки
                var assembly = Assembly.GetExecutingAssembly();
                const string resourceName = "EvvoDex.license.txt";

                // GetManifestResourceStream returns null when no resource has exactly this name,
                // which leads to the file fallback.
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    LicenseText.Text = reader.ReadToEnd();
                    return;
                }

                // Если ресурс не найден, пробуем из файла рядом с exe
                var exeDir = AppContext.BaseDirectory;
                // AppContext.BaseDirectory is the directory the application was loaded from.
                var licensePath = Path.Combine(exeDir, "license.txt");

                if (File.Exists(licensePath))
                {
                    LicenseText.Text = File.ReadAllText(licensePath);
                    return;
                }

                LicenseText.Text = "Файл лицензионного соглашения не найден.";
            }
            catch (Exception ex)
            {
                // For example, an I/O error while reading the file ends up here and is shown to
                // the user.
                LicenseText.Text = $"Ошибка загрузки: {ex.Message}";
            }
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
