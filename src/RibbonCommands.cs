/*
 * Adds AutoCAD commands that open or close the plugin's palettes and pass drawing data between the
 * active document and them. QD and SAVEBLOCK both write the selected entities to a temporary DWG,
 * read it back as a Base64 string and delete the file. QD passes that string to the layout
 * palette's control. SAVEBLOCK instead builds one BlockData per block reference, with a preview
 * image and metadata from the block definition, and shows it in a save dialog. GETDWG leaves the
 * export to the layout control, and TestPaste drives PASTECLIP by queueing its answers with short
 * pauses between them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;

namespace WebView2AutoCADPlugin
{
    public class RibbonCommands
    {
        [CommandMethod("SHOWLAYOUT")]
        public void ShowLayout()
        {
            PaletteManager.Instance.TogglePaletteSet("LayoutPalette");
        }

        [CommandMethod("SHOWBLOCK")]
        public void ShowBlock()
        {
            // The second argument is passed straight to TogglePaletteSet; the layout, LiangFang
            // and picture palettes use the call without it.
            PaletteManager.Instance.TogglePaletteSet("BlockPalette", 550);
        }

        [CommandMethod("SHOWLIANGFANG")]
        public void ShowLiangFang()
        {
            PaletteManager.Instance.TogglePaletteSet("LiangFangPalette");
        }

        [CommandMethod("SHOWDRAW")]
        public void ShowDraw()
        {
            PaletteManager.Instance.TogglePaletteSet("DrawPalette", 275);
        }

        [CommandMethod("SHOWPICTURE")]
        public void ShowPicture()
        {
            PaletteManager.Instance.TogglePaletteSet("PicturePalette");
        }

        /// <summary>
        /// 安全保存选中图元并加载到户型数据面板
        /// </summary>
        [CommandMethod("QD")]
        public void SafeSaveDwg()
        {
            // The palette must already have been opened, because the control is found by palette
            // name and cast. A palette under that name that holds some other control also counts
            // as not open.
            AILayoutControl layoutCtrl = PaletteManager.Instance.GetUserControl("LayoutPalette") as AILayoutControl;
            if (layoutCtrl == null)
            {
                CommonFuns.Instance.ShowMessage("\n请先打开户型数据加载器面板（命令：SHOWLAYOUT）。");
                return;
            }

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            try
            {
                // No filter is applied, so any entity type can be exported; a cancelled prompt
                // ends the command without a message.
                PromptSelectionResult selRes = ed.GetSelection();
                if (selRes.Status != PromptStatus.OK)
                {
                    return;
                }

                string tempFile = CommonFuns.Instance.GenerateTempFilePath(".dwg");
                SaveBlockToDwg.SafeExportToDwg(doc.Database, selRes.Value.GetObjectIds(), tempFile);

                // The whole file is read into memory before it is deleted. A failed delete is
                // swallowed so that a locked temp file does not stop the load.
                string base64 = Convert.ToBase64String(File.ReadAllBytes(tempFile));
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }

                // Converting an empty byte array gives an empty string, so this branch catches an
                // export that produced a zero-byte file.
                if (!string.IsNullOrEmpty(base64))
                {
                    // The control receives the prefixed content, not the file path; by this point
                    // the file has already been deleted.
                    layoutCtrl.LoadDwgAsyncEx("base64," + base64);
                    CommonFuns.Instance.ShowMessage("\n✓ 提取数据完成");
                }
                else
                {
                    CommonFuns.Instance.ShowMessage("\n✗ 保存失败，请检查图形或减少选择数量");
                }
            }
            catch (System.Exception ex)
            {
                CommonFuns.Instance.ShowMessage("\n错误: " + ex.Message);
            }
        }

        /// <summary>
        /// The pickfirst set is used if it holds block references; otherwise the user is prompted
        /// with a filter. Each block is then exported on its own and opened in its own save dialog,
        /// one after another.
        /// </summary>
        [CommandMethod("SAVEBLOCK")]
        public void SaveBlock()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                List<ObjectId> blockList = new List<ObjectId>();

                PromptSelectionResult impliedResult = ed.SelectImplied();
                // The status is echoed so the user can see whether a preselection was found.
                ed.WriteMessage($"\nSelectImplied 状态: {impliedResult.Status}");

                if (impliedResult.Status == PromptStatus.OK)
                {
                    SelectionSet impliedSS = impliedResult.Value;

                    using (Transaction tr = doc.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject soImplied in impliedSS)
                        {
                            // Entities in the preselection that are not block references are
                            // skipped here, whereas the prompted path below stops the whole
                            // command.
                            BlockReference br = tr.GetObject(soImplied.ObjectId, OpenMode.ForRead) as BlockReference;
                            if (br != null)
                            {
                                blockList.Add(br.ObjectId);
                                ed.WriteMessage("\n找到块: " + br.Name);
                            }
                        }
                        // Only the ids outlive this transaction; each block is opened again below.
                        tr.Commit();
                    }
                    // This counts every preselected entity, not just the blocks, so it can be
                    // larger than the number of blocks found.
                    ed.WriteMessage($"\n共选中 {impliedSS.Count} 个图元");
                }

                // This fallback runs when the preselection is empty or held no block references.
                if (blockList.Count == 0)
                {
                    PromptSelectionOptions pso = new PromptSelectionOptions();
                    pso.MessageForAdding = "\n请选择块 (可多选): ";
                    pso.AllowDuplicates = false;

                    // The DXF start code INSERT limits what can be picked to block references
                    // while the user is selecting.
                    TypedValue[] filter = new TypedValue[1] 
                    { 
                        new TypedValue((int)DxfCode.Start, "INSERT") 
                    };
                    SelectionFilter customfilter = new SelectionFilter(filter);

                    PromptSelectionResult selRes = ed.GetSelection(pso, customfilter);
                    if (selRes.Status != PromptStatus.OK)
                    {
                        CommonFuns.Instance.ShowMessage("\n选择已取消。");
                        return;
                    }

                    if (selRes.Value.Count == 0)
                    {
                        CommonFuns.Instance.ShowMessage("\n错误: 未选择任何块。");
                        return;
                    }

                    // The pause and the call to HideSelectionWindowSmart happen only on the
                    // prompted path, before the selection is read.
                    System.Threading.Thread.Sleep(100);
                    ViewportScreenCapture.HideSelectionWindowSmart();

                    using (Transaction trs = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject selObj in selRes.Value)
                        {
                            if (selObj == null) continue;
                            BlockReference br = trs.GetObject(selObj.ObjectId, OpenMode.ForRead) as BlockReference;
                            if (br != null)
                            {
                                blockList.Add(br.ObjectId);
                            }
                            else
                            {
                                // This return drops every block collected so far, so no block is
                                // exported when one non-block object is found.
                                CommonFuns.Instance.ShowMessage("\n错误: 选择集只能是块。");
                                return;
                            }
                        }
                        trs.Commit();
                    }
                }

                if (blockList.Count == 0)
                {
                    CommonFuns.Instance.ShowMessage("\n错误: 未选择任何块。");
                    return;
                }

                CommonFuns.Instance.ShowMessage($"\n数量: {blockList.Count}");

                // The transaction for each block stays open across the export, the image
                // extraction and the dialog, and is committed only after the dialog call returns.
                foreach (ObjectId blockId in blockList)
                using (Transaction trb = db.TransactionManager.StartTransaction())
                {
                    BlockReference br = trb.GetObject(blockId, OpenMode.ForRead) as BlockReference;
                    string blockName = br.Name;

                    string tempFile = CommonFuns.Instance.GenerateTempFilePath(".dwg");
                    // Each block gets its own temp file and goes through ExportWithCoordinateFix,
                    // not the SafeExportToDwg call that QD uses.
                    SaveBlockToDwg.ExportWithCoordinateFix(db, new ObjectId[] { blockId }, tempFile);

                    string base64 = Convert.ToBase64String(File.ReadAllBytes(tempFile));
                    try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }

                    if (!string.IsNullOrEmpty(base64))
                    {
                        // The bitmap is disposed as soon as it has been converted, so only its
                        // Base64 string is kept.
                        Bitmap blockPng = ExportImgFromBlock.ExtractBlockDrawing(blockId);
                        string base64Png = BlockDataIO.ConvertBitmapToBase64(blockPng);
                        blockPng.Dispose();

                        // Name falls back to "UnnamedBlock" only when the reference's name is
                        // null.
                        BlockData block = new BlockData
                        {
                            Name = blockName ?? "UnnamedBlock",
                            DwgBase64 = base64,
                            ImageBase64 = base64Png
                        };
                        // This transaction is nested inside trb. It reads the block definition,
                        // not the reference, so every reference to the same block yields the same
                        // comments. Only Id, Category, CategoryChild and Tags are copied from the
                        // parsed comments; the name and both Base64 strings stay as set above.
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                            string commentsStr = CommonFuns.Instance.GetBlockCommentsProperty(btr);
                            BlockData blockData = BlockData.FromComments(commentsStr);
                            block.Id = blockData.Id;
                            block.Category = blockData.Category;
                            block.CategoryChild = blockData.CategoryChild;
                            block.Tags = blockData.Tags;
                            CommonFuns.Instance.ShowMessage("\n块名称: " + br.Name + ", Comments: " + commentsStr);
                            tr.Commit();
                        }

                        SaveBlockControl saveBlockControl = new SaveBlockControl(block);
                        // Because StartPosition is CenterScreen, WinForms ignores the Location
                        // value when the form is shown.
                        Form form = new Form
                        {
                            Text = "保存图块",
                            Location = new Point(200, 100),
                            ClientSize = new Size(400, 400),
                            StartPosition = FormStartPosition.CenterScreen,
                            FormBorderStyle = FormBorderStyle.FixedDialog,
                            MaximizeBox = false,
                            MinimizeBox = false
                        };
                        saveBlockControl.Dock = DockStyle.Fill;
                        form.Controls.Add(saveBlockControl);
                        CommonFuns.Instance.ShowAutoCADDialog(form);

                        // This message is printed after ShowAutoCADDialog returns, whatever was
                        // done in the dialog.
                        CommonFuns.Instance.ShowMessage("\n✓ 提取数据完成");
                    }
                    else
                    {
                        CommonFuns.Instance.ShowMessage("\n✗ 保存失败，请检查图形或减少选择数量");
                    }
                    trb.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // An exception raised while processing one block ends the loop, so the blocks
                // after it are not processed.
                CommonFuns.Instance.ShowMessage("\n错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 安全保存选中图纸 非智能 不需要拆块清理数据
        /// </summary>
        [CommandMethod("GETDWG")]
        public void TestGetDwgBase64()
        {
            AILayoutControl layoutCtrl = PaletteManager.Instance.GetUserControl("LayoutPalette") as AILayoutControl;

            if (layoutCtrl == null)
            {
                CommonFuns.Instance.ShowMessage("\n请先打开户型数据加载器面板（命令：SHOWLAYOUT）。");
                return;
            }

            try
            {
                // Only exceptions thrown synchronously by this call reach the catch below.
                layoutCtrl.ExportDwgAsyncEx();
            }
            catch (System.Exception ex)
            {
                CommonFuns.Instance.ShowMessage("\n错误: " + ex.Message);
            }
        }

        /// <summary>
        ///  拷贝直接粘贴
        /// </summary>
        [CommandMethod("TestPaste")]
        public void TestPaste()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            PromptPointOptions pointOpts = new PromptPointOptions("\n指定插入点: ");
            // An Enter press without a point is not accepted as an answer, so the prompt is
            // repeated until a point is picked or the user cancels.
            pointOpts.AllowNone = false;
            PromptPointResult pointResult = ed.GetPoint(pointOpts);

            if (pointResult.Status != PromptStatus.OK)
            {
                return;
            }

            Point3d insertionPoint = pointResult.Value;
            // Both scales are 0.001, so a pasted object 5000 units wide ends up 5 units wide.
            // ExecutePasteSequence is async void, so this command returns before the replies have
            // been sent.
            ExecutePasteSequence(
                insertionPoint,
                0.001, // X比例因子
                0.001, // Y比例因子
                0.0   // 角度
            );
        }

        /// <summary>
        /// The answers are paced by fixed delays only: 200 ms after queueing the command, then 50
        /// ms between answers. Nothing checks that PASTECLIP is actually waiting at each prompt.
        /// </summary>
        private async void ExecutePasteSequence(Point3d insertionPoint, double scaleX, double scaleY, double angle)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;

            try
            {
                // The underscore requests the English command name and the dot the built-in
                // command. The trailing space submits it, as Enter would.
                doc.SendStringToExecute("_.PASTECLIP ", true, false, true);
                await System.Threading.Tasks.Task.Delay(200);
                // The replies go in the order PASTECLIP asks for them: insertion point, X scale, Y
                // scale, rotation. If they are reordered, the scale and angle are applied to the
                // wrong prompts. The invariant culture keeps the decimal point as "." whatever the
                // machine locale is.
                doc.SendStringToExecute(FormattableString.Invariant($"{insertionPoint.X},{insertionPoint.Y}\n"), false, false, true);
                await System.Threading.Tasks.Task.Delay(50);
                // Only X and Y were sent above, so the Z of the picked point is not passed on.
                // Each answer ends with a newline, which submits it.
                doc.SendStringToExecute(FormattableString.Invariant($"{scaleX}\n"), false, false, true);
                await System.Threading.Tasks.Task.Delay(50);
                doc.SendStringToExecute(FormattableString.Invariant($"{scaleY}\n"), false, false, true);
                await System.Threading.Tasks.Task.Delay(50);
                doc.SendStringToExecute(FormattableString.Invariant($"{angle}\n"), false, false, true);
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage($"\n执行粘贴序列失败: {ex.Message}");
            }
        }

        /// <summary>
        /// This passes the same four answers to PASTECLIP through Editor.CommandAsync, in the same
        /// order, with no timing delays.
        /// </summary>
        private async void ExecutePasteCommand(Point3d insertionPoint, double scaleX, double scaleY, double angle)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                // Invariant formatting keeps 0.001 as "0.001" instead of "0,001" on machines whose
                // locale uses a comma as the decimal separator.
                CultureInfo inv = CultureInfo.InvariantCulture;

                await ed.CommandAsync(
                    "_.PASTECLIP",
                    insertionPoint.X.ToString(inv) + "," + insertionPoint.Y.ToString(inv),
                    scaleX.ToString(inv),
                    scaleY.ToString(inv),
                    angle.ToString(inv)
                );

                // This message is printed only after the awaited command call has finished without
                // throwing.
                ed.WriteMessage("\n粘贴完成");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n执行粘贴序列失败: {ex.Message}");
            }
        }
    }
}
