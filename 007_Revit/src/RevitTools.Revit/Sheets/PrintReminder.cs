using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Popups;
using RevitTools.Core.Sheets;
using RevitTools.Revit.Hosting;

namespace RevitTools.Revit.Sheets;

/// <summary>The print reminder: fires on every print and export, and only
/// ever shows a card - printing continues and nothing in the model is
/// changed.
///
/// <para>It speaks only for a model whose sheet index has been updated at
/// least once and whose sheets were added, removed or renumbered
/// since.</para></summary>
internal static class PrintReminder
{
    public static void Attach(ControlledApplication app)
    {
        // Attach and Detach use the same static handler, so Detach removes exactly what Attach
        // added.
        app.DocumentPrinting += OnPrinting;
    }

    public static void Detach(ControlledApplication app)
    {
        app.DocumentPrinting -= OnPrinting;
    }

    private static void OnPrinting(object sender, DocumentPrintingEventArgs e)
    {
        // Any failure is logged and swallowed, so a reminder problem never stops a print or
        // export.
        try
        {
            Autodesk.Revit.DB.Document doc = e.Document;

            if (doc == null || doc.IsFamilyDocument)
            {
                return;
            }

            string id = ElementFacts.ModelId(doc).Item1;

            // The model's own choice, as the Sheets window saves it; else the last one saved.
            if (!SheetsSettings.FromJson(ProjectSettings.Read(SettingsFile.Default, "sheets", id)).RemindBeforePrint)
            {
                return;
            }

            string recordPath = IndexRecord.DefaultPath(id);

            IndexRecord record = IndexRecord.Load(recordPath, id);

            // A model whose index was never updated has no baseline to compare with, so it gets no
            // reminder.
            if (record.IndexUpdated == null)
            {
                return;
            }

            if (!record.NeedsReminder(SheetsReader.ReadSheets(doc)))
            {
                return;
            }

            // The leading label is stripped from the stored text so that only what follows it
            // reads inside the brackets.
            ThemedTaskDialog.Tell("Sheet X of Y may be out of date",
                "Sheets were added, removed or renumbered since Sheet X of Y last ran ("
                    + record.LastUpdatedText.Replace("Index last updated ", string.Empty)
                    + "), so \"Sheet X of Y\" on some sheets may be out of date.\n\n"
                    + "This is a reminder only: printing continues and nothing was changed. "
                    + "Run Sheets > Sheet Index to update.",
                PopupKind.Info, null, "Setwise: Sheet Index");
        }
        catch (Exception ex)
        {
            Log.Error("Print reminder", ex);
        }
    }
}
