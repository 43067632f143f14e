using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ZalveRix.Core.CfmSum;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;

namespace ZalveRix.AutoCad.Commands
{
    /// <summary>
    /// The Add CFM tool (ADDC). This class is the AutoCAD side: selection and reading the tags. The totals are kept by a
    /// <see cref="CfmSession" />, which lives while AutoCAD runs, and its log is saved beside the add-in after every selection.
    /// </summary>
    public static class CfmSumCommands
    {
        private static CfmSession _session;

        /// <summary>The activity log, saved beside the add-in.</summary>
        private static string LogFile => Path.Combine(AppPaths.Root, "add-cfm-log.txt");

        /// <summary>
        /// ADDC: add the tags that were pre-selected, then show the window, and on Add let the user select more tags and add
        /// them. This repeats until the window is closed with anything but Add.
        ///
        /// Nothing in the drawing is changed.
        /// </summary>
        public static void AddCfm(CommandContext context)
        {
            // The session and its log are loaded the first time only.
            if (_session == null)
            {
                // The session outlives the command, so totals keep adding up over later ADDC runs
                // while AutoCAD runs.
                _session = new CfmSession();
                _session.LoadLog(LogFile);
            }

            var preselected = context.Editor.SelectImplied();
            if (preselected.Status == PromptStatus.OK && preselected.Value != null && preselected.Value.Count > 0)
            {
                // Pre-selected objects are added before the first window, so it already shows
                // them.
                Apply(context, preselected.Value.GetObjectIds());
            }

            // the pass limit is only a guard against an endless loop.
            for (var pass = 0; pass < 500; pass++)
            {
                // A new window is made each pass and given the session, so it reflects the totals
                // after the last selection.
                var window = new AddCfmWindow(context.Owner, _session, LogFile);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(context.Owner, window, false);

                // anything but Add ends the command.
                if (window.Action != AddCfmAction.Add)
                {
                    return;
                }

                // select in the drawing and add what was picked.
                var selection = Select(context.Editor);
                // A cancelled or empty selection adds nothing, and the window is shown again.
                if (selection != null)
                {
                    Apply(context, selection);
                }
            }
        }

        /// <summary>
        /// Apply a selection: read the tags among the entities and fold them into the running session, then save the log and
        /// print its new lines.
        /// </summary>
        private static void Apply(CommandContext context, ObjectId[] ids)
        {
            var selection = new CfmSelection();
            using (var tr = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // Entities are handled in handle order, not pick order, so the same set of objects
                // always gives the same item order.
                var ordered = ids.OrderBy(id => id.Handle.Value);
                foreach (var id in ordered)
                {
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    var tag = ReadTag(tr, entity, out var hasText);
                    var source = Source(tr, entity);
                    // Handles are unique only within one drawing, so the drawing name is put in
                    // front to keep keys apart across drawings.
                    var key = context.Document.Name + "|" + entity.Handle;
                    if (tag != null)
                    {
                        selection.Counted.Add(new CfmItem(tag, source, key));
                    }
                    else if (hasText)
                    {
                        // Text that did not read as a tag is still recorded, so it shows in the
                        // log.
                        selection.AddNotCounted(source, key);
                    }

                    // anything else selected, a line or a pipe, is left out
                }

                // Only reads were made. The transaction is committed rather than left to end
                // unfinished.
                tr.Commit();
            }

            // The new log lines are printed to the Command window as well, so what was applied stays in the command history.
            var printedBefore = _session.Log.Count;
            _session.Apply(selection, DateTime.Now);
            // The log is saved after every selection, not just when the command ends.
            _session.SaveLog(LogFile);
            for (var i = Math.Min(printedBefore, _session.Log.Count - 1); i < _session.Log.Count; i++)
            {
                context.Say("Add CFM: " + _session.Log[i]);
            }
        }

        /// <summary>What an entity with a tag is - the block it is, a text's words, a leader's type and text - for the log entries.</summary>
        private static string Source(Transaction tr, Entity entity)
        {
            switch (entity)
            {
                case BlockReference block:
                    // For a dynamic block, the reference may point at an anonymous record. The
                    // dynamic record carries the name the user knows. If neither record opens,
                    // block.Name is used.
                    var blockId = block.IsDynamicBlock ? block.DynamicBlockTableRecord : block.BlockTableRecord;
                    return "Block " + ((tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord)?.Name ?? block.Name);
                case MText text:
                    return CfmSession.Describe("Text", text.Contents);
                case DBText text:
                    return CfmSession.Describe("Text", text.TextString);
                case MLeader leader when leader.ContentType == ContentType.MTextContent:
                    using (var contents = leader.MText)
                    {
                        return CfmSession.Describe("Multileader", contents?.Contents);
                    }
                case MLeader _:
                    return "Multileader with a block";
                default:
                    return entity.GetType().Name;
            }
        }

        #region selection and reading the tags

        /// <summary>
        /// Ask the user to select the objects to count; null when nothing was selected. The entities are later only opened
        /// for reading, so nothing in the drawing is changed.
        /// </summary>
        private static ObjectId[] Select(Editor editor)
        {
            var options = new PromptSelectionOptions
            {
                MessageForAdding = "Select the CFM or GPM tags to add up: ",
            };
            var result = editor.GetSelection(options);
            // Cancel, an error and an empty pick all count as nothing selected.
            if (result.Status != PromptStatus.OK || result.Value == null || result.Value.Count == 0)
            {
                return null;
            }

            return result.Value.GetObjectIds();
        }

        /// <summary>The CFM / GPM / persons tag an entity carries, or null when it carries none.</summary>
        private static CfmTag ReadTag(Transaction tr, Entity entity, out bool hasText)
        {
            // Every text-bearing kind counts as having text even when no tag is found. That way it
            // lands among the not-counted entries instead of being silently dropped.
            hasText = true;
            switch (entity)
            {
                case BlockReference block:
                    return ReadBlock(tr, block);
                case MText text:
                    return CfmTagReader.Read(text.Contents);
                case DBText text:
                    return CfmTagReader.Read(text.TextString);
                case MLeader leader:
                    return ReadLeader(tr, leader);
                default:
                    // Only entities that carry no text at all clear the flag.
                    hasText = false;
                    return null;
            }
        }

        /// <summary>
        /// A block reference's own attributes: those not set Invisible, with their values and, from the matching attribute
        /// definitions, their prompts; on top of that, the other pieces of text the definition carries.
        /// </summary>
        private static CfmTag ReadBlock(Transaction tr, BlockReference block)
        {
            var prompts = Prompts(tr, block.BlockTableRecord);

            var attributes = new List<CfmAttribute>();
            foreach (ObjectId id in block.AttributeCollection)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference attribute && !attribute.Invisible)
                {
                    // A null tag is looked up as empty, which never matches, since empty tags are
                    // not stored. The prompt then stays null.
                    prompts.TryGetValue(attribute.Tag ?? string.Empty, out var prompt);
                    attributes.Add(new CfmAttribute(
                        attribute.Tag,
                        prompt,
                        attribute.IsMTextAttribute ? attribute.MTextAttribute.Contents : attribute.TextString));
                }
            }

            return CfmTagReader.ReadBlock(attributes, DefinitionText(tr, block.BlockTableRecord));
        }

        /// <summary>Tag -> prompt, for every attribute definition of a block that still has one.</summary>
        private static Dictionary<string, string> Prompts(Transaction tr, ObjectId definitionId)
        {
            // Tags are matched ignoring case, because the reference tag is looked up here.
            var prompts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (definitionId.IsNull
                || !(tr.GetObject(definitionId, OpenMode.ForRead) is BlockTableRecord definition)
                || !definition.HasAttributeDefinitions)
            {
                return prompts;
            }

            foreach (ObjectId id in definition)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition attribute
                    && !string.IsNullOrEmpty(attribute.Tag))
                {
                    // If two definitions share a tag, the later one's prompt wins.
                    prompts[attribute.Tag] = attribute.Prompt ?? string.Empty;
                }
            }

            return prompts;
        }

        /// <summary>
        /// A block's own visible text besides the attributes - notes drawn into the block itself. Of the attribute definitions,
        /// only Constant ones that are not Invisible are read here, because they carry the value with them.
        /// </summary>
        private static IEnumerable<string> DefinitionText(Transaction tr, ObjectId definitionId)
        {
            var texts = new List<string>();
            if (definitionId.IsNull
                || !(tr.GetObject(definitionId, OpenMode.ForRead) is BlockTableRecord definition))
            {
                return texts;
            }

            foreach (ObjectId id in definition)
            {
                // Hidden entities in the definition are left out, just as invisible attributes
                // are.
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity entity) || !entity.Visible)
                {
                    continue;
                }

                switch (entity)
                {
                    case AttributeDefinition attribute:
                        // Non-constant definitions are skipped here, because their values come
                        // from the reference's attributes.
                        if (attribute.Constant && !attribute.Invisible)
                        {
                            texts.Add(attribute.IsMTextAttributeDefinition
                                ? attribute.MTextAttributeDefinition.Contents
                                : attribute.TextString);
                        }

                        break;
                    case MText text:
                        texts.Add(text.Contents);
                        break;
                    case DBText text:
                        texts.Add(text.TextString);
                        break;
                }
            }

            return texts;
        }

        /// <summary>
        /// A multileader's own text, or the attributes of its block content: Constant ones from the definition, the others as
        /// the leader holds them.
        /// </summary>
        private static CfmTag ReadLeader(Transaction tr, MLeader leader)
        {
            switch (leader.ContentType)
            {
                case ContentType.MTextContent:
                    using (var text = leader.MText)
                    {
                        return text == null ? null : CfmTagReader.Read(text.Contents);
                    }

                case ContentType.BlockContent:
                    // A block-content leader with no usable block gives no tag.
                    if (leader.BlockContentId.IsNull
                        || !(tr.GetObject(leader.BlockContentId, OpenMode.ForRead) is BlockTableRecord content))
                    {
                        return null;
                    }

                    var attributes = new List<CfmAttribute>();
                    foreach (ObjectId id in content)
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition attribute) || attribute.Invisible)
                        {
                            continue;
                        }

                        if (attribute.Constant)
                        {
                            // A constant attribute has no per-leader value, so the definition's
                            // text is taken.
                            attributes.Add(new CfmAttribute(attribute.Tag, attribute.Prompt, attribute.TextString));
                        }
                        else
                        {
                            // disposed once it is read.
                            using (var reference = leader.GetBlockAttribute(id))
                            {
                                // When the leader holds no attribute for this definition, the
                                // value is null.
                                attributes.Add(new CfmAttribute(attribute.Tag, attribute.Prompt, reference?.TextString));
                            }
                        }
                    }

                    return CfmTagReader.ReadBlock(attributes, DefinitionText(tr, leader.BlockContentId));

                default:
                    return null;
            }
        }

        #endregion
    }
}
