namespace RevitTools.Core.Editing
{
    /// <summary>Whether a model may be changed at all.</summary>
    public static class ReadOnlyRule
    {
        /// <summary>True where either flag says the model may not be changed.</summary>
        public static bool Refuses(bool isReadOnly, bool isReadOnlyFile)
        {
            // Either flag alone is enough to refuse.
            return isReadOnly || isReadOnlyFile;
        }

        /// <summary>Whether a parameter may not be changed: it is read-only, or
        /// it is shared and not modifiable by the user.</summary>
        public static bool ParameterRefuses(bool isReadOnly, bool isShared, bool userModifiable)
        {
            // userModifiable only matters for a shared parameter. A non-shared one refuses only
            // when it is read-only.
            return isReadOnly || (isShared && !userModifiable);
        }

        public static string Message(string tool)
        {
            return "This model is open read-only, so " + tool + " cannot change it.";
        }
    }
}
