/*
 * Switches the WPF application between light and dark by setting Application.Current.ThemeMode and
 * swapping one merged resource dictionary loaded from /Themes/Light.xaml or /Themes/Dark.xaml.
 * InitializeAsync applies the stored choice at startup, and SetThemeAsync applies a new choice and
 * then stores it.
 */
using System.Windows;

namespace CalendarApp.Services;

/// <summary>
/// ライト／ダーク テーマを管理するサービス。
/// Application.Current.ThemeMode（WPF 組込みコントロールのテーマ）と
/// アプリ定義の背景・文字色リソースを同時に切り替えます。
/// </summary>
public class ThemeService
{
    private readonly SettingsService _settings;
    /// <summary>
    /// Holds the dictionary this instance last merged, so only that one is removed on the next
    /// switch and dictionaries merged by other code stay in place.
    /// </summary>
    private ResourceDictionary? _current;

    public ThemeService(SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// 保存されているテーマ（Settings の "Theme"。既定は "Light"）を読み込んで適用する。
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var theme = await _settings.GetAsync(SettingsKeys.Theme, "Light", ct)
                    ?? "Light";
        Apply(theme);
    }

    /// <summary>
    /// 指定テーマを即時 UI に反映する（WPF 組込みコントロールのテーマも同時切替）。
    /// </summary>
    public void Apply(string theme)
    {
        // Only the exact string "Dark" selects dark; "dark" or any other value falls back to
        // light.
        bool isDark = theme == "Dark";

        // WPF 組込みコントロール（ComboBox / DatePicker の TextBox 等）のテーマを切り替える。
        // これにより独自スタイルが無い部分も背景・文字色が追従する（Application レベル）。
        System.Windows.Application.Current.ThemeMode = isDark
            ? ThemeMode.Dark
            : ThemeMode.Light;

        var themeName = isDark ? "Dark" : "Light";
        var newDict = new ResourceDictionary { Source = new Uri($"/Themes/{themeName}.xaml", UriKind.Relative) };

        var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
        if (_current is not null)
        {
            merged.Remove(_current);
        }

        merged.Add(newDict);
        _current = newDict;
    }

    /// <summary>テーマを適用して保存する。</summary>
    public async Task SetThemeAsync(string theme, CancellationToken ct = default)
    {
        // Because the theme is applied before it is saved, the UI has already changed if storing
        // the setting then fails.
        Apply(theme);
        await _settings.SetAsync(SettingsKeys.Theme, theme, ct);
    }
}
