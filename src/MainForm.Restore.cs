/*
 * Restores the selected drawing files from their ".bak" copies, which sit beside them in the
 * folder shown in the path box. The handler splits the selection into files that have a backup and
 * files that do not, and asks for confirmation. If a ZwCAD instance is running, it closes any
 * matching open documents without saving. It then copies each backup over its file, logging each
 * result and reporting the totals in the status label and a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Resources;
using ACadSharp.Entities;
using ACadSharp;
using ACadSharp.IO;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        #region handlers

            /// <summary>
            /// Runs entirely on the UI thread, so the form does not respond until every copy has
            /// finished.
            /// </summary>
            private void OnRestoreClick(object sender,EventArgs e)
            {
                List<string> selectedPaths=new List<string>();
                // Each selected list item's text is treated as a file name inside the folder typed
                // in the path box.
                for (int i=0;i<_fileList.Items.Count;i++)
                {
                    if (_fileList.GetSelected(i))
                        selectedPaths.Add(Path.Combine(_pathBox.Text,_fileList.Items[i].ToString()));
                }
                if (selectedPaths.Count==0)
                {
                    MessageBox.Show("복원할 DWG 파일을 선택하세요.");
                    return;
                }

                List<string> restorable=new List<string>();
                List<string> noBackup=new List<string>();

                foreach (string p in selectedPaths)
                {
                    // The backup path is the full file path with ".bak" appended, so "a.dwg" is
                    // restored from "a.dwg.bak".
                    if (File.Exists(p + ".bak"))
                        restorable.Add(p);
                    else
                        noBackup.Add(p);
                }


                if (restorable.Count==0)
                {
                    MessageBox.Show("선택된 파일 중 되돌릴 수 있는 파일이 없습니다.\n(변경을 한 번이라도 실행한 적이 없으면 백업이 없습니다.)","되돌리기 불가",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
                    return;
                }

                string confirmMsg=restorable.Count + "개 파일을 맨 처음 상태로 되돌립니다.\n";
                confirmMsg += "⚠\uFE0F 지금까지의 모든 변경 결과가 사라집니다.\n";
                // The skipped count is added to the confirmation only when at least one selected
                // file has no backup.
                if (noBackup.Count>0)
                    confirmMsg += "\n(되돌릴 수 없음 " + noBackup.Count + "개는 건너뜁니다)\n";
                confirmMsg += "\n진행할까요?";
                if (MessageBox.Show(confirmMsg,"되돌리기 확인",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)
                    return;

                // The button is re-enabled after the copy loop, which catches every exception per
                // file, so a failed copy does not leave it disabled.
                _restoreBtn.Enabled=false;
                _logBox.Clear();
                Log("=== 되돌리기 시작 ===");
                Log("대상: " + restorable.Count + "개");
                foreach (string p in noBackup)
                    Log("  · (스킵) " + Path.GetFileName(p) + " : 백업 없음");



                try
                {
                    // GetActiveObject throws when no ZwCAD instance is registered, so acad stays
                    // null and the closing step is skipped.
                    dynamic acad=null;
                    try { acad=System.Runtime.InteropServices.Marshal.GetActiveObject("ZwCAD.Application"); }
                    catch { }



                    if (acad != null)
                    {
                        // A document matches only if its FullName string equals the combined path,
                        // ignoring case.
                        HashSet<string> restorableSet=new HashSet<string>(restorable,StringComparer.OrdinalIgnoreCase);
                        // Matches are collected first and closed afterwards, so the Documents
                        // collection is not changed while it is being enumerated.
                        List<object> toClose=new List<object>();
                        try
                        {
                            foreach (dynamic doc in acad.Documents)
                            {
                                try
                                {
                                    string fn=(string)doc.FullName;
                                    if (!string.IsNullOrEmpty(fn) && restorableSet.Contains(fn))
                                        toClose.Add(doc);
                                }
                                catch { }
                            }
                        }
                        catch { }

                        foreach (dynamic doc in toClose)
                        {
                            try
                            {
                                // The name is read before Close, because the document object may
                                // no longer answer once it is closed.
                                string closedName = Path.GetFileName((string)doc.FullName);
                                // Passing false closes without saving, which discards unsaved
                                // edits in ZwCAD and frees the file for overwriting.
                                doc.Close(false);
                                Log("  · ZWCAD 에서 선(先)닫기: " + closedName);
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                int ok=0,ng=0;
                foreach (string p in restorable)
                {
                    try
                    {
                        // Overwrite is true and the backup is left in place, so the same restore
                        // can be run again later.
                        File.Copy(p + ".bak",p,true);
                        Log("  ✓ " + Path.GetFileName(p));
                        ok++;
                    }
                    catch (IOException ex)
                    {

                        // A locked or in-use file usually shows up as an IOException, so this
                        // message adds a hint to close the file and retry. The remaining files are
                        // still processed.
                        Log("  ✗ " + Path.GetFileName(p) + " : " + ex.Message + " (ZWCAD/다른 프로그램에서 열린 상태라면 닫고 재시도)");
                        ng++;
                    }
                    catch (Exception ex)
                    {
                        Log("  ✗ " + Path.GetFileName(p) + " : " + ex.Message);
                        ng++;
                    }
                }

                Log("\n=== 되돌리기 완료 ===");
                Log("성공: " + ok + " / 실패: " + ng + " / 스킵: " + noBackup.Count);
                _statusLabel.Text="되돌리기 완료: 성공 " + ok + ", 실패 " + ng + ", 스킵 " + noBackup.Count + ".";
                _restoreBtn.Enabled=true;

                // With ok=3, ng=0 and one skipped file, the message shows only the success part
                // and the skip part.
                MessageBox.Show("되돌리기 " + ok + "개 성공" + (ng>0 ? " / " + ng + "개 실패" : "") + (noBackup.Count>0 ? " / " + noBackup.Count + "개 스킵(백업 없음)" : ""),"결과",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }

        #endregion
    }
}
