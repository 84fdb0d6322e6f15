/*
 * Renders a 300-pixel square preview of the block definition behind a block reference, drawing
 * only its lines and circles in black on white. A first pass collects those entities and their
 * combined extents; a second maps them to pixels with one uniform scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 生成图块预览图
    /// </summary>
    public static class ExportImgFromBlock
    {
        private const int ImageSize = 300;
        private const int Margin = 20;

        /// <summary>
        /// 白底黑线绘制块定义中的直线和圆，按比例缩放并留边距
        /// </summary>
        public static Bitmap ExtractBlockDrawing(ObjectId blockReferenceId)
        {
            Bitmap bitmap = new Bitmap(ImageSize, ImageSize);
            Document doc = Application.DocumentManager.MdiActiveDocument;
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                g.Clear(Color.White);
                BlockReference br = tr.GetObject(blockReferenceId, OpenMode.ForRead) as BlockReference;
                BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                List<Entity> entities = new List<Entity>();
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (ObjectId id in btr)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Arcs, polylines, text, nested block references and any other entity types
                    // are left out, as are entities without bounds.
                    if (!(ent is Line || ent is Circle) || !ent.Bounds.HasValue) continue;
                    entities.Add(ent);
                    Extents3d ext = ent.Bounds.Value;
                    minX = Math.Min(minX, ext.MinPoint.X);
                    minY = Math.Min(minY, ext.MinPoint.Y);
                    maxX = Math.Max(maxX, ext.MaxPoint.X);
                    maxY = Math.Max(maxY, ext.MaxPoint.Y);
                }
                // With nothing to draw, the blank bitmap is returned; disposing the uncommitted
                // transaction aborts it, and nothing was opened for write.
                if (entities.Count == 0) return bitmap;

                // 按较长边缩放到图片内，Y 轴向上
                double scale = (ImageSize - 2 * Margin) / Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-9);
                // Y is flipped because image rows grow downward. The shorter side is anchored to
                // the left and bottom margins rather than centred, so the 1000 by 500 block fills
                // rows 150 to 280, with (1000, 500) at pixel (280, 150).
                PointF ToPixel(Point3d p) => new PointF((float)(Margin + (p.X - minX) * scale), (float)(ImageSize - Margin - (p.Y - minY) * scale));
                using (Pen pen = new Pen(Color.Black, 2))
                {
                    foreach (Entity ent in entities)
                    {
                        if (ent is Line line)
                        {
                            g.DrawLine(pen, ToPixel(line.StartPoint), ToPixel(line.EndPoint));
                        }
                        else if (ent is Circle circle)
                        {
                            // The circle's bounding square starts at the drawing point one radius
                            // left of and above the centre, which after the flip is its top-left
                            // pixel.
                            PointF topLeft = ToPixel(new Point3d(circle.Center.X - circle.Radius, circle.Center.Y + circle.Radius, 0));
                            float diameter = (float)(2 * circle.Radius * scale);
                            g.DrawEllipse(pen, topLeft.X, topLeft.Y, diameter, diameter);
                        }
                    }
                }
                // 图元读完后再提交，提交会关闭它们
                tr.Commit();
            }
            return bitmap;
        }
    }
}
