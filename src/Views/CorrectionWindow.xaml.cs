/*
 * Hosts the correction form. It builds a CorrectionViewModel over the main view model, scales the
 * layout for the screen, and shows either the landscape or the portrait panel. The view model
 * closes the window through CloseRequested, and once the window is closed it unsubscribes and
 * disposes that view model.
 */
using System;
using System.Windows;
using EvvoDex.ViewModels;

namespace EvvoDex.Views
{
    public partial class CorrectionWindow : Window
    {
        /// <summary>
        /// Owned by this window: it is created in the constructor and disposed in OnClosed.
        /// </summary>
        private readonly CorrectionViewModel _vm;

        public CorrectionWindow(MainViewModel mainVm)
        {
            InitializeComponent();
            _vm = new CorrectionViewModel(mainVm);
            _vm.CloseRequested += VmOnCloseRequested;
            DataContext = _vm;
            
            // Адаптивное масштабирование макета
            var scale = Utils.AdaptiveLayoutHelper.GetCorrectionWindowScale();
            // LayoutTransform, unlike RenderTransform, makes layout measure and arrange the scaled
            // size.
            RootGrid.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
            
            // На портретных экранах — ScrollViewer-макет
            if (Utils.AdaptiveLayoutHelper.IsPortrait)
            {
                LandscapePanel.Visibility = Visibility.Collapsed;
                PortraitPanel.Visibility = Visibility.Visible;
            }
            else
            {
                LandscapePanel.Visibility = Visibility.Visible;
                PortraitPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void VmOnCloseRequested()
        {
            // Закрываем окно коррекции — возвращаемся в основное
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Unsubscribing before Dispose stops the view model from calling back into a closed
            // window.
            _vm.CloseRequested -= VmOnCloseRequested;
            _vm.Dispose();
        }
    }
}
