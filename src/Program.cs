/*
 * Installs an agent on Windows. The entry point sets up a log, requires administrator rights and
 * then opens the main window in a WPF Application. InstallerService downloads a JSON release
 * manifest, fetches the package it names and checks that package's SHA-256 against the manifest.
 * It then unzips the package into Program Files, registers it under the machine-wide Run key and
 * launches it, reporting percentages 10 through 95 as it goes. SetupLog appends timestamped lines
 * to a file under common application data, or under the temp folder if that folder cannot be
 * created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace Smith.Installer;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        SetupLog.Initialize();
        // Without elevation the Program Files extraction and the HKLM Run key write would fail, so
        // the app exits after the message.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            MessageBox.Show("Запустите установку от имени администратора.", "Agent Smith Setup");
            return;
        }

        new Application().Run(new MainWindow());
    }
}

internal readonly record struct InstallProgress(int Percent, string Message);

internal sealed class InstallerService
{
    private static readonly HttpClient Http = new();

    public async Task InstallAsync(IProgress<InstallProgress> progress)
    {
        // The environment variable overrides the built-in manifest address, and that address is
        // also the base for resolving a relative package url.
        var manifestAddress = new Uri(Environment.GetEnvironmentVariable("AGENT_SMITH_RELEASE_URL") ?? "https://example.com/agent-smith/release.json");
        progress.Report(new(10, "Получение сведений о выпуске..."));
        using var manifest = JsonDocument.Parse(await Http.GetStringAsync(manifestAddress));
        progress.Report(new(30, "Загрузка Agent Smith..."));
        // A relative "url" such as "pkg.zip" resolves against the manifest's folder, while an
        // absolute one replaces it.
        var package = await Http.GetByteArrayAsync(new Uri(manifestAddress, manifest.RootElement.GetProperty("url").GetString()));
        progress.Report(new(60, "Проверка пакета..."));
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept a
        // lowercase manifest hash.
        if (!Convert.ToHexString(SHA256.HashData(package)).Equals(manifest.RootElement.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Контрольная сумма пакета не совпадает.");
        }

        progress.Report(new(70, "Распаковка файлов..."));
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AgentSmith");
        // The final true overwrites files left by an earlier install.
        ZipFile.ExtractToDirectory(new MemoryStream(package), folder, true);
        var agent = Path.Combine(folder, "AgentSmith.exe");
        progress.Report(new(85, "Регистрация автозапуска..."));
        using (var run = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
        {
            // The quotes keep a path containing spaces read as one executable.
            run.SetValue("AgentSmith", $"\"{agent}\"");
        }

        progress.Report(new(95, "Запуск Agent Smith..."));
        Process.Start(agent);
    }
}

internal static class SetupLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// This temp-folder default stays in use until Initialize runs.
    /// </summary>
    public static string Path { get; private set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AgentSmithSetup.log");

    public static void Initialize()
    {
        try
        {
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AgentSmith");
            Directory.CreateDirectory(folder);
            Path = System.IO.Path.Combine(folder, "AgentSmithSetup.log");
        }
        catch
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AgentSmithSetup.log");
        }

        Info("Log file: " + Path);
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    /// <summary>
    /// The lock serializes appends across threads, and write failures are swallowed so logging
    /// never stops setup.
    /// </summary>
    private static void Write(string level, string message)
    {
        lock (Gate)
        {
            try
            {
                File.AppendAllText(Path, $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
