using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace Smith.Installer;

internal static class SetupLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// Messages written before Initialize go to the temporary folder.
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
            // Also falls back when the common data folder cannot be created.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AgentSmithSetup.log");
        }

        Info("Log file: " + Path);
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private static void Write(string level, string message)
    {
        // Serializes appends so lines from concurrent callers do not interleave.
        lock (Gate)
        {
            // A failed write is dropped, so logging never throws into the setup flow.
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
