/*
 * Copies chosen entities from an open drawing into a new in-memory database and writes that
 * database out as a standalone DWG file. Both public methods first give the new database layer 0
 * and the CONTINUOUS linetype. They then filter the requested ids down to live entities, clone
 * them into model space with WblockCloneObjects, commit, and save. When the first save throws,
 * older DWG formats are tried in turn. SafeExportToDwg clones in batches and tolerates failed
 * batches, while ExportWithCoordinateFix clones everything at once and then shifts the copies so a
 * reference point lands at the world origin.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// Holds no state of its own: every member is static, and each export builds and disposes its
    /// own target database.
    /// </summary>
    public class SaveBlockToDwg
    {
        /// <summary>
        /// Resolved on each access, so messages go to whichever document is active at that moment.
        /// </summary>
        private static Editor ed => Application.DocumentManager.MdiActiveDocument.Editor;

        /// <summary>
        /// Returns true when a save succeeds. Returns false when there are no valid entities or
        /// every batch failed, and also on any other exception, whose message goes to the editor.
        /// </summary>
        public static bool SafeExportToDwg(Database sourceDb, ObjectId[] entityIds, string savePath)
        {
            // The using block disposes the new database on every return path, including the early
            // returns inside the transaction.
            using (Database blockDb = new Database(true, true))
            {
                try
                {
                    // Runs and commits its own transaction before this one starts, so the layer
                    // and linetype exist before any cloning.
                    CreateEssentialTables(blockDb);

                    using (Transaction tr = blockDb.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = tr.GetObject(blockDb.BlockTableId, OpenMode.ForWrite) as BlockTable;
                        // Cloned entities are appended to this model space record, and its
                        // ObjectId is the owner passed to WblockCloneObjects.
                        BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        // 获取有效的图元
                        List<ObjectId> validIds = GetValidEntityIds(sourceDb, entityIds);
                        if (validIds.Count == 0)
                        {
                            ed.WriteMessage("\n没有找到有效的图元。");
                            // Returning here disposes the transaction uncommitted, so nothing is
                            // kept in blockDb.
                            return false;
                        }

                        // 分批克隆 - 一次克隆少量图元（最安全）
                        int batchSize = 50;
                        // Ceiling rounds a partial last batch up: 120 ids in batches of 50 give 3
                        // batches, covering 0-49, 50-99 and 100-119.
                        int totalBatches = (int)Math.Ceiling((double)validIds.Count / batchSize);
                        bool anyCloned = false;

                        for (int i = 0; i < totalBatches; i++)
                        {
                            int start = i * batchSize;
                            // Math.Min clips the last batch so that end never passes the list
                            // length.
                            int end = Math.Min(start + batchSize, validIds.Count);

                            ObjectIdCollection batchIds = new ObjectIdCollection();
                            for (int j = start; j < end; j++)
                            {
                                batchIds.Add(validIds[j]);
                            }

                            // 克隆这一批
                            try
                            {
                                // Each batch gets its own mapping, so the id pairs from one batch
                                // do not carry over to the next.
                                IdMapping mapping = new IdMapping();
                                // Ignore keeps records already in the target, such as layer 0,
                                // when a cloned entity brings a record with the same name.
                                sourceDb.WblockCloneObjects(
                                    batchIds,
                                    btr.ObjectId,
                                    mapping,
                                    DuplicateRecordCloning.Ignore,
                                    false
                                );
                                // Set after any successful batch, so a selection that is only
                                // partly exported still counts as success.
                                anyCloned = true;
                            }
                            catch
                            {
                                // 单个失败不影响其他批次
                            }
                        }

                        // When every batch failed, no empty drawing is saved.
                        if (!anyCloned) return false;
                        // Committing makes the clones part of blockDb before the save below, which
                        // runs after the transaction is closed.
                        tr.Commit();
                    }

                    // 保存文件
                    try
                    {
                        blockDb.SaveAs(savePath, DwgVersion.AC1021);
                        // Success here is judged by the file's presence after the save, not by the
                        // call alone.
                        return File.Exists(savePath);
                    }
                    catch
                    {
                        // 尝试低版本保存
                        return TrySaveAsLowVersion(blockDb, savePath);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from table setup, from opening the tables, or from the
                    // transaction itself, and reports them.
                    ed.WriteMessage($"\n逐步克隆失败: {ex.Message}");
                    return false;
                }
            }
        }

        // 带坐标系统处理的导出
        public static bool ExportWithCoordinateFix(Database sourceDb, ObjectId[] entityIds, string savePath)
        {
            // Prepares the target the same way as SafeExportToDwg, but a failure in the single
            // clone call aborts the whole export through the outer catch.
            using (Database blockDb = new Database(true, true))
            {
                try
                {
                    // 创建必要表
                    CreateEssentialTables(blockDb);

                    using (Transaction tr = blockDb.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = tr.GetObject(blockDb.BlockTableId, OpenMode.ForWrite) as BlockTable;
                        BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        // 获取有效图元
                        List<ObjectId> validIds = GetValidEntityIds(sourceDb, entityIds);
                        if (validIds.Count == 0)
                        {
                            ed.WriteMessage("\n没有找到有效的图元。");
                            return false;
                        }

                        // 计算整体边界来确定原点
                        Extents3d? totalExtents = GetTotalExtents(sourceDb, entityIds);
                        // Defaults to the minimum corner of the combined bounds, or the world
                        // origin when no bounds could be found. For example, bounds from
                        // (100,50,0) to (300,200,0) give an origin of (100,50,0).
                        Point3d origin = totalExtents?.MinPoint ?? Point3d.Origin;

                        // Tests the raw input length, so when exactly one id is given and it is a
                        // block reference, its insertion point replaces the corner of the bounds.
                        if (entityIds.Length == 1)
                        {
                            // 单个图元，对于块参照使用其插入点作为参考原点
                            using (Transaction sourceTr = sourceDb.TransactionManager.StartOpenCloseTransaction())
                            {
                                BlockReference blockRef = sourceTr.GetObject(entityIds[0], OpenMode.ForRead) as BlockReference;
                                if (blockRef != null)
                                {
                                    origin = blockRef.Position;
                                }
                            }
                        }

                        // 克隆图元
                        IdMapping mapping = new IdMapping();
                        // Replace lets records from the source overwrite records of the same name
                        // in the new database, unlike the Ignore used by the batch export.
                        sourceDb.WblockCloneObjects(
                            new ObjectIdCollection(validIds.ToArray()),
                            btr.ObjectId,
                            mapping,
                            DuplicateRecordCloning.Replace,
                            false
                        );

                        // 调整坐标
                        foreach (IdPair pair in mapping)
                        {
                            // IsPrimary limits the move to objects from the requested collection;
                            // objects cloned only because they are referenced are not moved.
                            if (pair.IsCloned && pair.IsPrimary)
                            {
                                Entity clonedEnt = tr.GetObject(pair.Value, OpenMode.ForWrite) as Entity;
                                if (clonedEnt != null)
                                {
                                    // 将对象平移到以原点为基准的位置
                                    Matrix3d translation = Matrix3d.Displacement(-origin.GetAsVector());
                                    // Subtracting the origin moves it to (0,0,0). With an origin
                                    // of (100,50,0), a point at (150,80,0) ends up at (50,30,0).
                                    clonedEnt.TransformBy(translation);
                                }
                            }
                        }

                        // The commit keeps both the clones and their shifted positions.
                        tr.Commit();
                    }

                    // 保存DWG文件
                    try
                    {
                        blockDb.SaveAs(savePath, DwgVersion.AC1021);
                        return File.Exists(savePath);
                    }
                    catch
                    {
                        // 尝试低版本保存
                        return TrySaveAsLowVersion(blockDb, savePath);
                    }
                }
                catch (Exception ex)
                {
                    ed.WriteMessage($"\n导出失败: {ex.Message}");
                    return false;
                }
            }
        }

        // 返回图元的整体包围盒
        private static Extents3d? GetTotalExtents(Database db, ObjectId[] entityIds)
        {
            // Returns null for a null or empty array, and also when no entity yields bounds.
            if (entityIds == null || entityIds.Length == 0) return null;

            Extents3d? totalExtents = null;

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in entityIds)
                {
                    try
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Entities whose Bounds has no value are skipped, and so are ids that
                        // throw, so they do not affect the result.
                        if (ent != null && ent.Bounds.HasValue)
                        {
                            Extents3d entExtents = ent.Bounds.Value;
                            if (totalExtents == null)
                            {
                                totalExtents = entExtents;
                            }
                            else
                            {
                                // 合并包围盒
                                Extents3d current = totalExtents.Value;
                                // Taking the minimum and maximum of each axis gives the smallest
                                // box holding both. For example, (0,0,0)-(10,5,0) merged with
                                // (-2,3,0)-(4,8,0) gives (-2,0,0)-(10,8,0).
                                Point3d newMin = new Point3d(
                                    Math.Min(current.MinPoint.X, entExtents.MinPoint.X),
                                    Math.Min(current.MinPoint.Y, entExtents.MinPoint.Y),
                                    Math.Min(current.MinPoint.Z, entExtents.MinPoint.Z)
                                );
                                Point3d newMax = new Point3d(
                                    Math.Max(current.MaxPoint.X, entExtents.MaxPoint.X),
                                    Math.Max(current.MaxPoint.Y, entExtents.MaxPoint.Y),
                                    Math.Max(current.MaxPoint.Z, entExtents.MaxPoint.Z)
                                );
                                totalExtents = new Extents3d(newMin, newMax);
                            }
                        }
                    }
                    catch
                    {
                        // 忽略单个图元错误，继续处理其他图元
                    }
                }
            }

            return totalExtents;
        }

        // 获取所有有效的实体ID
        private static List<ObjectId> GetValidEntityIds(Database db, ObjectId[] entityIds)
        {
            // Keeps the input order and does not remove duplicate ids.
            List<ObjectId> validIds = new List<ObjectId>();

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in entityIds)
                {
                    try
                    {
                        // 跳过空ID或已擦除的对象
                        if (id.IsNull || !id.IsValid || id.IsErased)
                            continue;

                        // 尝试以只读方式打开对象
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead, false, false);
                        // Ids that fail to open throw and are skipped by the catch below, as are
                        // objects that open as erased.
                        if (obj == null || obj.IsErased)
                            continue;

                        // 简化：只检查最基本的实体类型
                        if (obj is Entity)
                        {
                            // Any Entity subtype qualifies, and objects that are not entities are
                            // dropped.
                            validIds.Add(id);
                        }
                    }
                    catch
                    {
                        // 无法处理的对象，跳过
                    }
                }
            }

            // Reports kept against requested ids; for example, 8/10 means two ids were null,
            // erased, failed to open or were not entities.
            ed.WriteMessage($"\n找到 {validIds.Count}/{entityIds.Length} 个有效图元。");
            return validIds;
        }

        // 创建基本表结构
        private static void CreateEssentialTables(Database db)
        {
            // Each table is opened for read and upgraded to write only when a record must be
            // added.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // 创建0层
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (!lt.Has("0"))
                {
                    using (LayerTableRecord ltr = new LayerTableRecord())
                    {
                        ltr.Name = "0";
                        lt.UpgradeOpen();
                        lt.Add(ltr);
                        // Registering the record with the transaction is what makes the commit
                        // keep it.
                        tr.AddNewlyCreatedDBObject(ltr, true);
                    }
                }

                // 创建连续线型
                LinetypeTable ltt = tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
                if (!ltt.Has("CONTINUOUS"))
                {
                    try
                    {
                        // Loads the linetype definition from the named file; any failure,
                        // including a missing file, goes to the catch.
                        db.LoadLineTypeFile("CONTINUOUS", "acad.lin");
                    }
                    catch
                    {
                        // 如果加载失败，创建简单线型
                        using (LinetypeTableRecord ltr = new LinetypeTableRecord())
                        {
                            // The fallback record gets only a name and a description, with no dash
                            // pattern.
                            ltr.Name = "CONTINUOUS";
                            ltr.AsciiDescription = "Solid line";
                            ltt.UpgradeOpen();
                            ltt.Add(ltr);
                            tr.AddNewlyCreatedDBObject(ltr, true);
                        }
                    }
                }

                tr.Commit();
            }
        }

        // 尝试使用较低版本保存
        private static bool TrySaveAsLowVersion(Database db, string savePath)
        {
            // Returns true as soon as one older format saves without throwing; here the file's
            // existence is not checked again.
            try
            {
                // 尝试保存为2000版本
                db.SaveAs(savePath, DwgVersion.AC1015);
                return true;
            }
            catch
            {
                try
                {
                    // 尝试保存为R14版本
                    db.SaveAs(savePath, DwgVersion.AC1014);
                    return true;
                }
                catch
                {
                    // Both fallback formats threw, and the caller returns this false as its own
                    // result.
                    return false;
                }
            }
        }
    }
}
