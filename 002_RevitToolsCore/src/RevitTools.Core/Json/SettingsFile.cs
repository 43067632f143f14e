using System;
using System.IO;
using System.Text;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Xlsx;

namespace RevitTools.Core.Json
{
    /// <summary>
    /// settings.json: one JSON object, one section (a member holding an object) per tool.
    /// A missing or unreadable file reads as empty; a write keeps the other sections.
    /// </summary>
    public sealed class SettingsFile
    {
        public SettingsFile(string path)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
        }

        /// <summary>The settings.json under AppPaths.Root.</summary>
        public static SettingsFile Default => new SettingsFile(AppPaths.SettingsFile);

        public string Path { get; }

        /// <summary>The section's object, or null when the file or the section is missing or unreadable.</summary>
        public JsonObject ReadSection(string name)
        {
            try { return Load()?.Get(name) as JsonObject; }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Replaces one section, keeping the rest of the file. Throws when the file cannot be
        /// written, and FormatException when the file there is not JSON (it is left as it is).
        /// </summary>
        public void WriteSection(string name, JsonObject section)
        {
            JsonObject root = Load() ?? new JsonObject();
            root.Add(name, section);
            byte[] bytes = new UTF8Encoding(false).GetBytes(MiniJson.Indented(root) + "\n");
            SafeFiles.WriteAtomic(Path, s => s.Write(bytes, 0, bytes.Length));
        }

        private JsonObject Load()
        {
            if (!File.Exists(Path)) return null;
            object parsed = MiniJson.Parse(Encoding.UTF8.GetString(SafeFiles.ReadShared(Path)).TrimStart('\uFEFF'));
            return parsed as JsonObject ?? throw new FormatException("settings.json is not a JSON object");
        }
    }
}
