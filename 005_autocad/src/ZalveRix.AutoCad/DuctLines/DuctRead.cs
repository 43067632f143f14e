using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using ZalveRix.Core.DuctLines;

namespace ZalveRix.AutoCad.DuctLines
{
    /// <summary>
    /// The drawing read for the Double-Line Duct workflow: the core's input plus the
    /// drawing-side context the drawer needs (source entities and the texts already in the drawing).
    /// </summary>
    internal sealed class DuctRead
    {
        /// <summary>The core input.</summary>
        public DuctInput Input { get; } = new DuctInput();

        /// <summary>The source entities.</summary>
        public List<ObjectId> Sources { get; } = new List<ObjectId>();

        /// <summary>True when the selection was read from nested entities.</summary>
        public bool NestedRead { get; set; }

        /// <summary>True when a source in the selection was read from MEP objects.</summary>
        public bool MepRead { get; set; }

        /// <summary>Source blocks found while the selection was read, keyed by source index.</summary>
        public Dictionary<int, List<ObjectId>> SourceBlocks { get; }
            = new Dictionary<int, List<ObjectId>>();

        /// <summary>Every text source seen, each with the drawing's own style and colour.</summary>
        public List<DuctTextSource> TextSources { get; } = new List<DuctTextSource>();
    }

    /// <summary>
    /// One text source on the drawing's side: the entity plus its layer, style and colour,
    /// so each emitted text matches the drawing's own conventions.
    /// </summary>
    internal sealed class DuctTextSource
    {
        /// <summary>
        /// The block defaults to a null id, which stands for a text drawn directly rather than held
        /// inside a block.
        /// </summary>
        public DuctTextSource(ObjectId id, ObjectId layerId, ObjectId styleId, Color color,
                              ObjectId block = default(ObjectId))
        {
            // Every property is get-only, so a source's layer, style and colour stay exactly as
            // they were read from the drawing.
            Id = id;
            Block = block;
            LayerId = layerId;
            StyleId = styleId;
            Color = color;
        }

        /// <summary>The entity whose text it is.</summary>
        public ObjectId Id { get; }

        /// <summary>The block holding the text, or a null id when the text is drawn directly.</summary>
        public ObjectId Block { get; }

        /// <summary>The text's layer.</summary>
        public ObjectId LayerId { get; }

        /// <summary>The source text's style.</summary>
        public ObjectId StyleId { get; }

        /// <summary>The source text's colour.</summary>
        public Color Color { get; }
    }
}
