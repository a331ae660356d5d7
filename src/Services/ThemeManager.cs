using System;
using System.Windows;
using System.Windows.Media;

namespace EvvoDex.Services;

/// <summary>
/// Светлая или тёмная тема. Выбор хранится в AppSettings.Theme ("Light"/"Dark"); применение
/// кладёт кисти в ресурсы приложения, главное окно берёт их как DynamicResource:
/// AppBackgroundBrush, AppPanelBrush, AppTextBrush, AppBorderBrush, AppAccentBrush.
/// </summary>
public static class ThemeManager
{
    public static AppThemeMode Current { get; private set; }

    /// <summary>Применяет сохранённую тему. Не бросает: при сбое остаётся светлая.</summary>
    public static void ApplySaved(Action<string> log)
    {
        try
        {
            var settings = new AppSettingsStore(AppIdentity.DataFolder).Load();
            Current = string.Equals(settings.Theme, "Dark", StringComparison.OrdinalIgnoreCase)
                ? AppThemeMode.Dark
                : AppThemeMode.Light;
            Apply();
            log?.Invoke("Тема: " + Current);
        }
        catch (Exception ex)
        {
            log?.Invoke("Тема EX: " + ex.Message);
        }
    }

    /// <summary>Переключает тему, применяет и сохраняет её в настройках.</summary>
    public static void Toggle(Action<string> log)
    {
        Current = Current == AppThemeMode.Dark ? AppThemeMode.Light : AppThemeMode.Dark;
        Apply();
        try
        {
            var store = new AppSettingsStore(AppIdentity.DataFolder);
            var settings = store.Load();
            // Save itself skips settings that could not be read.
            settings.Theme = Current.ToString();
            store.Save(settings);
            log?.Invoke("Тема переключена: " + Current);
        }
        catch (Exception ex)
        {
            log?.Invoke("Не удалось сохранить тему: " + ex.Message);
        }
    }

    private static void Apply()
    {
        var resources = Application.Current?.Resources;
        if (resources == null) return;
        var dark = Current == AppThemeMode.Dark;
        resources["AppBackgroundBrush"] = Brush(dark ? "#1E1F22" : "#F4F6F9");
        resources["AppPanelBrush"] = Brush(dark ? "#2B2D31" : "#FFFFFF");
        resources["AppTextBrush"] = Brush(dark ? "#E6E6E6" : "#1F2933");
        resources["AppBorderBrush"] = Brush(dark ? "#3F4248" : "#D0D7DE");
        resources["AppAccentBrush"] = Brush(dark ? "#4FA3F7" : "#1565C0");
    }

    private static SolidColorBrush Brush(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex)!);
}
