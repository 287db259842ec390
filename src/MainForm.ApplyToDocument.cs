/*
 * Walks every entity in every block of a dynamically typed CAD document and looks up each entity's
 * handle among the given matches. Each hit goes to ApplyMatchesToZwcadEntity, and the counts it
 * returns are summed. Block references that have attributes also get each attribute checked by its
 * own handle. An entity whose handle or type name cannot be read is skipped, while an exception
 * anywhere else ends the walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        private static int ApplyToZwcadDocument(dynamic doc, List<MatchInfo> matches)
        {
            // Grouping by handle with a case-insensitive comparer puts "1A" and "1a" under one
            // key, so each entity needs a single lookup.
            var grouped = matches.GroupBy(m => m.Handle, StringComparer.OrdinalIgnoreCase)
                                 .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            int applied = 0;

            try
            {
                foreach (var block in doc.Blocks)
                {
                    foreach (var ent in block)
                    {
                        string hStr = null;
                        try { hStr = (string)ent.Handle; } catch { continue; }
                        string objName = null;
                        try { objName = (string)ent.ObjectName; } catch { continue; }

                        // Entities with an empty type name are skipped before any match is
                        // applied.
                        if (string.IsNullOrEmpty(objName)) continue;
                        if (grouped.TryGetValue(hStr, out var entMatches))
                        {
                            applied += ApplyMatchesToZwcadEntity(ent, objName, entMatches);
                        }

                        // The reference itself may match above; its attributes carry their own
                        // handles and are checked separately.
                        if (objName == "AcDbBlockReference")
                        {
                            bool hasAttrs = false;
                            // If HasAttributes cannot be read, the flag stays false and attributes
                            // are not visited.
                            try { hasAttrs = (bool)ent.HasAttributes; } catch { }
                            if (hasAttrs)
                            {
                                dynamic attrsObj = null;
                                try { attrsObj = ent.GetAttributes(); } catch { continue; }
                                if (attrsObj != null)
                                {
                                    foreach (var a in attrsObj)
                                    {
                                        string attrHStr = null;
                                        try { attrHStr = (string)a.Handle; } catch { continue; }
                                        if (grouped.TryGetValue(attrHStr, out var attrMatches))
                                        {
                                            // Attributes are passed with a fixed type name instead
                                            // of one read from the object.
                                            applied += ApplyMatchesToZwcadEntity(a, "AcDbAttribute", attrMatches);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // The outer catch swallows every exception, so a failure partway through returns the
            // partial count instead of throwing.
            return applied;
        }
    }
}
