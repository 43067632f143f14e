using System;
using System.Globalization;

namespace RevitTools.Core.Json
{
    /// <summary>
    /// A tool's settings kept per model inside its settings.json section:
    /// {"sheets": {...last saved..., "projects": {"&lt;modelId&gt;": {"name", "saved", "settings"}}}}.
    /// The last saved settings stand for a model that has none of its own.
    /// </summary>
    public static class ProjectSettings
    {
        public const string Projects = "projects";

        /// <summary>The model's own settings, else the section's, else null.</summary>
        public static JsonObject Read(SettingsFile file, string section, string modelId)
        {
            JsonObject all = file.ReadSection(section);
            // A null model id is looked up under the empty key.
            JsonObject project = (all?.Get(Projects) as JsonObject)?.Get(modelId ?? string.Empty) as JsonObject;
            return project?.Get("settings") as JsonObject ?? all;
        }

        /// <summary>Keeps the settings for the model and as the section's last saved ones. Throws when the file cannot be written.</summary>
        public static void Write(SettingsFile file, string section, string modelId, string modelName, JsonObject settings, DateTime saved)
        {
            // Entries kept for other models are carried over.
            JsonObject projects = file.ReadSection(section)?.Get(Projects) as JsonObject ?? new JsonObject();
            JsonObject own = new JsonObject();
            // A "projects" key inside the settings is dropped, so it cannot collide with the
            // per-model map.
            foreach (var pair in settings.Pairs) if (pair.Key != Projects) own.Add(pair.Key, pair.Value);
            projects.Add(modelId ?? string.Empty, new JsonObject
            {
                { "name", modelName },
                { "saved", saved.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { "settings", own }
            });
            JsonObject all = new JsonObject();
            // The top level takes a copy of this model's settings, which then stand in for any
            // model without its own.
            foreach (var pair in own.Pairs) all.Add(pair.Key, pair.Value);
            all.Add(Projects, projects);
            file.WriteSection(section, all);
        }
    }
}
