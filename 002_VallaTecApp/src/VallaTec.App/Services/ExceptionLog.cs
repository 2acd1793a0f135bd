/*
 * Writes the latest startup or unhandled error to last-error.txt in the local app-data logs
 * folder. Each call replaces the previous file, so only the most recent error is kept. Every
 * exception in the inner chain is recorded with its type, message and stack trace.
 */
using System;
using System.IO;
using System.Text;

namespace VallaTec.App.Services;

/// <summary>Tiny startup/exception logger for the WPF host.</summary>
internal static class ExceptionLog
{
    private static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VallaTec",
        "logs");

    public static void Write(string context, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var path = Path.Combine(LogDirectory, "last-error.txt");
            var sb = new StringBuilder();
            // The O format gives a round-trip timestamp with its offset.
            sb.AppendLine($"[{DateTimeOffset.Now:O}] {context}");
            for (Exception? e = ex; e is not null; e = e.InnerException)
            {
                sb.AppendLine($"{e.GetType().FullName}: {e.Message}");
                sb.AppendLine(e.StackTrace);
                sb.AppendLine("---");
            }
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch
        {
            // Last-resort logging must never crash startup.
        }
    }
}
