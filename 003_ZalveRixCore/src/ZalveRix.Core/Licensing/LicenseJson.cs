namespace ZalveRix.Core.Licensing
{
    using RevitTools.Core.Json;

    /// <summary>
    /// The JSON of license files and settings: RevitTools.Core's MiniJson, the one
    /// implementation both products use. JsonObject is RevitTools.Core.Json.JsonObject.
    /// </summary>
    public static class LicenseJson
    {
        public static object Parse(string text) { return MiniJson.Parse(text); }

        public static string Canonical(JsonObject o) { return MiniJson.Canonical(o); }

        public static string Indented(JsonObject o) { return MiniJson.Indented(o); }
    }
}
