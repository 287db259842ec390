/*
 * Writes text replacements into drawing files through a ZWCAD COM object held as dynamic.
 * ProcessOneViaZwcadApply sets silent system variables, opens the file as a document and passes it
 * with the match list to ApplyToZwcadDocument. It saves only when something changed, and its
 * finally block always closes the document with Close(false). ApplyMatchesToZwcadEntity handles a
 * single entity: table cells by row and column, text entities through TextString and dimensions
 * through TextOverride. Static option flags and a display-truncation helper sit alongside.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the number of changed cells for a table and 0 or 1 for other entities. COM
        /// errors are swallowed, so a failing entity yields 0 instead of stopping the run.
        /// </summary>
        private static int ApplyMatchesToZwcadEntity(dynamic ent, string objName, List<MatchInfo> matches)
        {
            // AcDbTable — Row/Col가 함께 지정된 항목만 해당 셀에 텍스트 반영
            if (objName == "AcDbTable")
            {
                int changed = 0;
                foreach (var mi in matches)
                {
                    // A match addresses a cell only when both coordinates are zero or more. For
                    // example, TableRow 2 with TableCol -1 is skipped.
                    if (mi.TableRow < 0 || mi.TableCol < 0) continue;
                    try
                    {
                        // The cell is read again for each match, so matches on the same cell
                        // chain. Each match that changes the cell adds 1, so the count can exceed
                        // the number of cells.
                        string cellVal = (string)ent.GetText(mi.TableRow, mi.TableCol);
                        if (cellVal == null) continue;
                        string newVal = ApplyReplace(cellVal, mi.MatchedRuleOld, mi.MatchedRuleNew);
                        if (newVal != cellVal)
                        {
                            ent.SetText(mi.TableRow, mi.TableCol, newVal);
                            changed++;
                        }
                    }
                    catch { }
                }
                return changed;
            }

            // 그 외 — 사본에 규칙을 순차 적용
            string field = null;
            // Five exact object names use TextString. Any name containing "Dimension" (ordinal,
            // case-sensitive) uses TextOverride. Every other kind returns 0.
            if (objName == "AcDbText" || objName == "AcDbMText" || objName == "AcDbAttribute"
                || objName == "AcDbAttributeDefinition" || objName == "AcDbMLeader")
                field = "TextString";
            else if (objName.IndexOf("Dimension", StringComparison.Ordinal) >= 0)
                field = "TextOverride";
            if (field == null)
                return 0;

            string orig = null;
            try
            {
                orig = (field == "TextString") ? (string)ent.TextString : (string)ent.TextOverride;
            }
            catch { return 0; }
            if (string.IsNullOrEmpty(orig)) return 0;

            // Rules run in order on a running copy, so a later rule sees earlier output. The
            // entity is written once and counts as 1, however many rules hit it.
            string cur = orig;
            foreach (var mi in matches)
                cur = ApplyReplace(cur, mi.MatchedRuleOld, mi.MatchedRuleNew);
            if (cur == orig) return 0;
            try
            {
                if (field == "TextString") ent.TextString = cur;
                else ent.TextOverride = cur;
                return 1;
            }
            catch { return 0; }
        }

        // ZWCAD COM 으로 도면 파일을 열어 치환 후 저장 (.bak 백업 생성, AutoCAD 아님).
        // 전제: FILEDIA=0 + CMDDIA=0 + EXPERT=5 + ISAVEBAK=0 로 규약 알림창 자동 억제.
        //       열려 있는 다른 ZWCAD 문서는 건드리지 않음.
        private static int ProcessOneViaZwcadApply(ref dynamic zwcad, string path, List<MatchInfo> matches, out string errorMsg)
        {
            errorMsg = null;
            dynamic docCad = null;
            try
            {
                // (1) 알림창 자동 응답을 위해 silent 변수 셋업 (각자 try/catch 로 감싸 부수 동작 방해 방지)
                try { zwcad.SetVariable("FILEDIA", (short)0); } catch { }
                try { zwcad.SetVariable("CMDDIA", (short)0); } catch { }
                try { zwcad.SetVariable("EXPERT", (short)5); } catch { }
                try { zwcad.SetVariable("ISAVEBAK", (short)0); } catch { }

                // (2) 파일을 ZWCAD 문서로 임시 로드 — Documents 만, ActiveDocument/글로벌 Editor 미사용
                try { docCad = zwcad.Documents.Open(path); }
                catch (Exception openEx)
                {
                    string name = openEx.GetType().Name;
                    // The HRESULT is printed as 8 hex digits, so -2147024894 appears as
                    // HR=0x80070002.
                    string hr = openEx is System.Runtime.InteropServices.COMException comEx ? (" (HR=0x" + comEx.HResult.ToString("X8") + ")") : "";
                    string param = openEx is ArgumentException ae && !string.IsNullOrEmpty(ae.ParamName) ? (" param=" + ae.ParamName) : "";
                    string inner = openEx.InnerException != null ? (" / Inner: " + openEx.InnerException.Message) : "";
                    errorMsg = "Open 실패 [" + name + "]: " + openEx.Message + hr + param + inner;
                    return -1;
                }

                // (3) 해당 문서 한정 치환
                int applied = ApplyToZwcadDocument(docCad, matches);

                // 치환이 실제로 발생한 경우에만 원본을 .bak 으로 복사한 뒤 저장
                if (applied > 0)
                {
                    try
                    {
                        string bakPath = path + ".bak";
                        // An existing backup is left in place, so the first copy taken survives
                        // later runs.
                        if (!File.Exists(bakPath))
                            File.Copy(path, bakPath);
                    }
                    catch { }
                    // A save failure returns -1 with the message.
                    try { docCad.Save(); }
                    catch (Exception saveEx) { errorMsg = "저장 실패: " + saveEx.Message; return -1; }
                    try
                    {
                        string bak = System.IO.Path.ChangeExtension(path, ".bak");
                        if (File.Exists(bak)) File.Delete(bak);
                    }
                    catch { }
                }

                // Returns the number of changed entities or cells, 0 when nothing matched, and -1
                // on an open, save or processing failure.
                return applied;
            }
            catch (Exception ex)
            {
                errorMsg = "처리 중 오류: " + ex.Message;
                return -1;
            }
            finally
            {
                // docCad stays null only if Open failed or an earlier step threw. Errors from
                // Close are ignored so they can't replace the result already chosen.
                if (docCad != null)
                {
                    try { docCad.Close(false); } catch { }
                }
            }
        }

        public static readonly DateTime ExpiryDate = new DateTime(2026, 12, 31);
        // 옵션
        internal static bool _optIgnoreCase = true;
        internal static bool _optWholeWord = false;

        /// <summary>
        /// Makes text fit on one line: CR and LF each become a space, so "\r\n" turns into two
        /// spaces. Null gives "". A 45-character string comes back as its first 40 characters plus
        /// "…".
        /// </summary>
        internal static string TruncateForDisplay(string s)
        {
            if (s == null) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }
    }
}
