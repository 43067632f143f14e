using System;
using System.Collections.Generic;

namespace RevitTools.Core.SelfTest
{
    /// <summary>The one answer the self-test is allowed to give a dialog that opens without a person.</summary>
    public static class DialogPolicy
    {
        private const int MbOk = 0;
        private const int MbAbortRetryIgnore = 2;
        private const int MbYesNo = 4;

        /// <summary>Every answer the policy would give a dialog, in order of preference.</summary>
        public static IReadOnlyList<DialogAnswer> Answers(DialogKind kind, string dialogId, string message, int messageBoxType = -1)
        {
            if (kind == DialogKind.MessageBox)
            {
                // The low four bits hold the button set of a Win32 message box type; icon and
                // default-button bits above them are ignored. The default of -1 masks to 15, which
                // matches no case and gets Cancel.
                switch (messageBoxType & 0x0F)
                {
                    case MbOk:
                        return new[] { DialogAnswer.Ok };
                    case MbYesNo:
                        // A Yes/No box has no Cancel, so No is the declining answer.
                        return new[] { DialogAnswer.No };
                    case MbAbortRetryIgnore:
                        return new[] { DialogAnswer.Abort };
                    default:
                        return new[] { DialogAnswer.Cancel };
                }
            }
            if (IsSaveQuestion(dialogId, message))
            {
                // For a save question No comes first, so the self-test never saves the model.
                return new[] { DialogAnswer.No, DialogAnswer.Cancel, DialogAnswer.Close };
            }
            return new[] { DialogAnswer.Cancel, DialogAnswer.Close, DialogAnswer.No };
        }

        public static DialogAnswer Decide(DialogKind kind, string dialogId, string message, int messageBoxType = -1)
        {
            // Every branch of Answers returns at least one answer, so index 0 always exists and is
            // the preferred one.
            return Answers(kind, dialogId, message, messageBoxType)[0];
        }

        public static bool IsSaveQuestion(string dialogId, string message)
        {
            string id = dialogId ?? string.Empty;
            string text = message ?? string.Empty;
            // Ids containing "SaveAs" do not count by id alone, but their message text can still
            // match below.
            if (id.IndexOf("Save", StringComparison.OrdinalIgnoreCase) >= 0 && id.IndexOf("SaveAs", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return true;
            }
            // Revit asks this in more than one place ("Do you want to save the
            // changes to ...?") and with more than one id.
            return text.IndexOf("save changes", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Do you want to save", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string Word(DialogAnswer answer)
        {
            return answer.ToString();
        }
    }
}
