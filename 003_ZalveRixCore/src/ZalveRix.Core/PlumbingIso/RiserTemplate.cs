using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    // The blocks saved in the firm's template drawing: their names, how big
    // each one is, and what each one looks like, saved so the pair list can be
    // picked without reading the drawing again.
    public sealed class TemplateBlock
    {
        public TemplateBlock(string name, BlockBox box, IEnumerable<IReadOnlyList<Vec>> preview = null)
        {
            // A null name is stored as empty, so Name is never null.
            Name = name ?? string.Empty;
            Box = box;
            // Copied into a new list. A null preview gives an empty list, never null.
            Preview = (preview ?? Enumerable.Empty<IReadOnlyList<Vec>>()).ToList();
        }

        public string Name { get; }

        public BlockBox Box { get; }

        // What the block looks like, as closed line work in the block's own
        // units. Drawn against Box when the pairing dialog shows a block; a
        // block that will not convert still has its size.
        public IReadOnlyList<IReadOnlyList<Vec>> Preview { get; }
    }

    public sealed class RiserTemplate
    {
        public string Path { get; set; } = string.Empty;

        public List<TemplateBlock> Blocks { get; } = new List<TemplateBlock>();

        public string Problem { get; set; } = string.Empty;

        public BlockBox? BoxOf(string name)
        {
            // Names match ignoring case, and the first of any duplicates wins. The result is null
            // when no block has the name.
            TemplateBlock block = Blocks.FirstOrDefault(
                b => string.Equals(b.Name, name, System.StringComparison.OrdinalIgnoreCase));
            return block == null ? (BlockBox?)null : block.Box;
        }
    }
}
