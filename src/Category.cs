/*
 * Holds the category tree read from an XML file whose root contains nested Category elements, each
 * named by its Name attribute. The loaded list lives in the static Categories property, which both
 * the save dialog and the library panel read, so LoadFromXml has to run before they fill their
 * lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 图块分类（含子分类）
    /// </summary>
    public class Category
    {
        /// <summary>
        /// 分类名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 子分类
        /// </summary>
        public List<Category> Children { get; set; } = new List<Category>();

        /// <summary>
        /// 已加载的全部分类，供保存图块对话框和图块库使用
        /// </summary>
        public static List<Category> Categories { get; private set; } = new List<Category>();

        /// <summary>
        /// 从 XML 文件加载分类；文件不存在时提示并清空列表
        /// </summary>
        public static void LoadFromXml(string path)
        {
            if (!File.Exists(path))
            {
                Categories = new List<Category>();
                CommonFuns.Instance.ShowMessage("\n未找到分类文件: " + path);
                return;
            }
            Categories = XDocument.Load(path).Root.Elements("Category").Select(FromElement).ToList();
        }

        /// <summary>
        /// 指定分类的子分类名称；分类不存在时为空
        /// </summary>
        public static string[] ChildNames(string name)
        {
            // Looks only at top-level categories and returns the direct children of the first one
            // with that name, so deeper levels are never listed.
            return Categories.FirstOrDefault(c => c.Name == name)?.Children.Select(c => c.Name).ToArray() ?? new string[0];
        }

        private static Category FromElement(XElement element)
        {
            return new Category
            {
                Name = (string)element.Attribute("Name"),
                Children = element.Elements("Category").Select(FromElement).ToList()
            };
        }
    }
}
