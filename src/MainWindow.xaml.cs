/*
 * A button click runs one install through InstallerService, showing its reported progress in the
 * window and log, then closes on success or offers a retry on failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Smith.Installer;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        Progress.IsIndeterminate = false;
        // Created on the UI thread, so reports are handed back to that thread and can touch
        // controls.
        var progress = new Progress<InstallProgress>(value =>
        {
            SetupLog.Info($"Progress {value.Percent}%: {value.Message}");
            StatusText.Text = value.Message;
            Progress.Value = value.Percent;
        });

        try
        {
            var service = new InstallerService();
            await service.InstallAsync(progress);
            StatusText.Text = "Agent Smith установлен и запущен.";
            Progress.Value = 100;
            // Keeps the success message visible briefly before closing.
            await Task.Delay(800);
            Close();
        }
        catch (Exception exception)
        {
            SetupLog.Error("Setup failed", exception);
            StatusText.Text = "Установка не выполнена: " + exception.Message + " Лог: " + SetupLog.Path;
            Progress.Value = 0;
            InstallButton.Content = "Повторить";
            // Re-enabling lets another click start a fresh install with a new service.
            InstallButton.IsEnabled = true;
        }
    }
}
