/*
 * Keeps one height as plain text in a file under AppPaths.Root, so Read and Write can carry it
 * between sessions. File errors turn into a null read or a silent skip.
 */
using System.Globalization;
using System.IO;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// The last stud height used in the Area Setup window.
/// </summary>
internal static class SetupHeightMemory
{
    /// <summary>
    /// The File property hides System.IO.File in this class, which is why the file API is named in
    /// full.
    /// </summary>
    private static string File => Path.Combine(AppPaths.Root, "area-setup-window.txt");

    public static double? Read()
    {
        try
        {
            // Gives null unless the file exists and its trimmed text parses as an
            // invariant-culture number from 300 to 5000 inclusive.
            return System.IO.File.Exists(File)
                && double.TryParse(System.IO.File.ReadAllText(File).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var v) && v >= 300 && v <= 5000 ? v : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            return null;
        }
    }

    public static void Write(double height)
    {
        try
        {
            if (double.IsNaN(height) || height < 300)
            {
                return;
            }

            Directory.CreateDirectory(AppPaths.Root);
            // Rounds to a whole number first, so 2438.6 is stored as 2439.
            System.IO.File.WriteAllText(File, Math.Round(height).ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
        }
    }
}
