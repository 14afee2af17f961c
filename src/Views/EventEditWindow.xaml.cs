/*
 * Code-behind for an event editor dialog whose DataContext is expected to be an
 * EventEditViewModel. Handlers either hand work to the view model, open a location or link through
 * UrlLauncher, or end the dialog by setting DialogResult. Save and Delete both return true, so the
 * caller tells them apart by vm.DeleteRequested, which each sets before closing. The extra map and
 * link buttons read their value from the clicked row's TextItemViewModel instead of the main view
 * model.
 */
using System;
using System.Windows;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using CalendarApp.Services;
using CalendarApp.ViewModels;

namespace CalendarApp.Views;

public partial class EventEditWindow : Window
{
    public EventEditWindow()
    {
        InitializeComponent();
    }

    private void CustomAmount_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Blocks any input chunk that contains a non-digit: "12" passes and "1a" is rejected
        // whole. char.IsDigit also accepts non-ASCII Unicode digits.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private async void ManageTags_Click(object sender, RoutedEventArgs e)
    {
        // When the manager call returns, tags are reloaded so the editor shows any changes made
        // there.
        App.Services.GetRequiredService<IDialogService>().ShowTagManager();
        if (DataContext is EventEditViewModel vm)
        {
            await vm.ReloadTagsAsync();
        }
    }

    private async void ManageCategories_Click(object sender, RoutedEventArgs e)
    {
        App.Services.GetRequiredService<IDialogService>().ShowCategoryManager();
        if (DataContext is EventEditViewModel vm)
        {
            await vm.LoadCategoriesAsync();
        }
    }

    private void Map_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EventEditViewModel vm)
        {
            OpenMapFor(vm.Location);
        }
    }

    private void ExtraMap_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TextItemViewModel item)
        {
            OpenMapFor(item.Value);
        }
    }

    private void OpenMapFor(string location)
    {
        // Blank or whitespace-only locations stop here with an information message.
        if (string.IsNullOrWhiteSpace(location))
        {
            MessageBox.Show(this, "場所を入力してください。", "地図", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!UrlLauncher.OpenMap(location))
        {
            MessageBox.Show(this, "地図を開けませんでした。既定ブラウザを確認してください。", "地図", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenUrl_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EventEditViewModel vm)
        {
            OpenUrlFor(vm.Url);
        }
    }

    private void ExtraOpenUrl_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TextItemViewModel item)
        {
            OpenUrlFor(item.Value);
        }
    }

    private void OpenUrlFor(string url)
    {
        // Trimming first lets padded input validate, and a null url stays null and fails the empty
        // check.
        url = url?.Trim();
        // Only absolute http or https URIs pass, so a bare host name with no scheme, or an ftp
        // link, gets the message.
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            MessageBox.Show(this, "有効な URL（http/https）を入力してください。", "URL", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The trimmed text is passed on, not the original value.
        if (!UrlLauncher.Open(url))
        {
            MessageBox.Show(this, "URL を開けませんでした。既定ブラウザを確認してください。", "URL", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EventEditViewModel vm) return;
        // Read-only events ignore Save silently.
        if (vm.IsReadOnly) return;
        if (!vm.Validate(out var error))
        {
            MessageBox.Show(error, "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Cleared explicitly so the caller treats this close as a save even if the flag was set
        // earlier.
        vm.DeleteRequested = false;
        // Setting DialogResult closes the dialog, so this comes last, after the flag is set.
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EventEditViewModel vm) return;
        if (vm.IsReadOnly) return;

        var result = MessageBox.Show("この予定を削除しますか？", "確認",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The dialog still returns true, and the caller learns that this was a delete through this
        // flag.
        vm.DeleteRequested = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
