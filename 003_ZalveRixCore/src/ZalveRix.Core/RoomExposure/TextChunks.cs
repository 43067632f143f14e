using System;
using System.Collections.Generic;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// Long text is stored as consecutive chunks under one key, read back in
    /// order and joined.
    /// </summary>
    public static class TextChunks
    {
        /// <summary>
        /// 500 characters split into 240, 240 and 20.
        /// </summary>
        public const int PieceLength = 240;

        public static IReadOnlyList<string> Split(string text)
        {
            var pieces = new List<string>();
            // Null or empty text gives no pieces, and Join of no pieces gives an empty string.
            string s = text ?? string.Empty;
            for (int i = 0; i < s.Length; i += PieceLength)
            {
                pieces.Add(s.Substring(i, Math.Min(PieceLength, s.Length - i)));
            }
            return pieces;
        }

        public static string Join(IEnumerable<string> pieces)
        {
            return string.Concat(pieces);
        }
    }
}
