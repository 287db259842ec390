/*
 * Turns one text value into match records: for each replacement rule whose old text is found, it
 * appends a MatchInfo with the location details, the original text and the replaced text.
 */
using System.Collections.Generic;
using System.Windows.Forms;


namespace DateChanger
{
    public partial class MainForm : Form
    {
        // ---- 내부 유틸 ----
        private static void AddMatchesForText(string text, string handle, string tag, string path, string fname,
                                              string blockName, string layer, bool isOpenDoc,
                                              List<(string, string)> rules, List<MatchInfo> matches)
        {
            // Empty text or a missing handle adds no records.
            if (string.IsNullOrEmpty(text) || handle == null) return;
            foreach (var r in rules)
            {
                // Rules whose old text is not found are skipped.
                if (!ContainsMatch(text, r.Item1)) continue;
                // Each matching rule is applied alone to the original text, not on top of earlier
                // rules, so two matching rules give two separate records.
                matches.Add(new MatchInfo
                {
                    FilePath = path,
                    FileName = fname,
                    Handle = handle,
                    EntityType = tag,
                    BlockName = blockName,
                    Layer = layer,
                    CurrentText = text,
                    ProposedText = ApplyReplace(text, r.Item1, r.Item2),
                    MatchedRuleOld = r.Item1,
                    MatchedRuleNew = r.Item2,
                    IsOpenDoc = isOpenDoc
                });
            }
        }
    }
}
