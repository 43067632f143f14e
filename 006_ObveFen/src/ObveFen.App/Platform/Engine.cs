using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ObveFen.Logic;

namespace ObveFen.App.Platform
{
    /// <summary>
    /// Owns the folder it extracts into; Dispose deletes that whole folder, so dispose only after
    /// the engine process has exited.
    /// </summary>
    public sealed class Engine : IDisposable
    {
        private Engine(string folder, string path)
        {
            Folder = folder;
            Path = path;
        }

        public string Folder { get; }

        public string Path { get; }

        /// <summary>Pulls the engine out of this Setup's data and puts it in a folder of its own.</summary>
        public static Engine Extract()
        {
            var folder = TempFolder.Create();
            var path = System.IO.Path.Combine(folder, BuildInfo.Product.EngineFileName);
            // The resource name must match the embedded file's name; a missing resource becomes an
            // InvalidOperationException, which PassThrough turns into exit code 2.
            using var stream = typeof(Engine).Assembly.GetManifestResourceStream("ObveFen.Engine.exe")
                ?? throw new InvalidOperationException("This setup has no engine embedded.");
            // CreateNew throws if a file already exists at the path instead of overwriting it.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.CopyTo(file);
            return new Engine(folder, path);
        }

        /// <summary>Starts the engine with the given arguments in the current directory.</summary>
        public Process Start(string arguments)
        {
            return StartProcess(Path, arguments, Environment.CurrentDirectory);
        }

        public int Run(string arguments)
        {
            // The exit code is read before the process object is disposed.
            using var process = Start(arguments);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose() => TempFolder.Delete(Folder);

        /// <summary>
        /// Starts a process without a window, or throws InvalidOperationException when none was started.
        /// </summary>
        public static Process StartProcess(string file, string arguments, string workingDirectory)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
            };
            return Process.Start(info) ?? throw new InvalidOperationException("Could not start " + file);
        }

        /// <summary>Runs the engine with the remaining arguments as given and returns its exit code.</summary>
        public static int PassThrough(SetupArguments args)
        {
            try
            {
                // Run waits for the engine to exit, so the folder is deleted only after the engine
                // is done with it.
                using var engine = Extract();
                return engine.Run(args.Tail);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // A non-zero exit and no dialog; the reason lands in the log.
                WriteLogLine(args.Log ?? BuildInfo.DefaultLog, "Setup could not start its installer: " + exception.Message);
                // Exit code 2 reports a failed start; RunSilent and Launch use the same value.
                return 2;
            }
        }

        /// <summary>
        /// Appends a line that only Setup itself can report to the log.
        /// </summary>
        public static void WriteLogLine(string log, string line)
        {
            try
            {
                // The line ending is written explicitly, so every entry ends in CRLF.
                File.AppendAllText(log, line + "\r\n", Encoding.Default);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // The log is best effort; the exit code still answers.
            }
        }
    }
}
