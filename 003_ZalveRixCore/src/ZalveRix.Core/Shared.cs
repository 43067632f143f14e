// What the two products share stands once, in RevitTools.Core (BUILD.md): the JSON of license
// files and settings, and the xlsx sheet a sheet list is read from.
global using JsonObject = RevitTools.Core.Json.JsonObject;
global using Xlsx = RevitTools.Core.Xlsx;
