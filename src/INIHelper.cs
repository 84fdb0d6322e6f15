/*
 * Reads and writes key=value entries in an INI file by loading all its lines and locating the key
 * inside its [section]; writes then rewrite the whole file. Each call rereads the file, so the
 * path is the only state kept. Section and key names match case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// INI 配置文件读写（纯托管实现）
    /// </summary>
    public class INIHelper
    {
        /// <summary>
        /// INI 文件完整路径
        /// </summary>
        private readonly string _filePath;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="name">文件名（不含 .ini，位于插件 DLL 所在目录）或完整路径</param>
        /// <param name="isFullPath">为 true 时 name 是完整路径</param>
        public INIHelper(string name, bool isFullPath)
        {
            _filePath = isFullPath
                ? name
                : Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), name + ".ini");
        }

        /// <summary>
        /// 读取字符串；文件、节或键不存在时返回默认值
        /// </summary>
        public string ReadString(string section, string key, string defaultValue)
        {
            List<string> lines = ReadLines();
            int index = FindKey(lines, section, key);
            if (index < 0) return defaultValue;
            // The value is everything after the first equals sign, trimmed; the line "Url = a=b"
            // yields a=b.
            return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// 写入字符串；缺少的文件、节或键会被创建，其他键保持不变
        /// </summary>
        public void WriteString(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            int index = FindKey(lines, section, key);
            if (index >= 0)
            {
                // An existing line is rewritten as key=value without spaces, using the caller's
                // casing for the key.
                lines[index] = key + "=" + value;
            }
            else
            {
                int sectionIndex = lines.FindIndex(l => IsSection(l, section));
                if (sectionIndex < 0)
                {
                    // A missing section is appended at the end of the file together with the key.
                    lines.Add("[" + section + "]");
                    lines.Add(key + "=" + value);
                }
                else
                {
                    // 插入到该节末尾（下一节之前）
                    int end = sectionIndex + 1;
                    while (end < lines.Count && !lines[end].TrimStart().StartsWith("[")) end++;
                    // For the lines [A], x=1, [B], writing y=2 into A inserts it just before [B];
                    // blank lines at the end of a section stay above the new key.
                    lines.Insert(end, key + "=" + value);
                }
            }
            File.WriteAllLines(_filePath, lines);
        }

        private List<string> ReadLines()
        {
            return File.Exists(_filePath) ? new List<string>(File.ReadAllLines(_filePath)) : new List<string>();
        }

        private static bool IsSection(string line, string section)
        {
            return line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 查找键所在行，找不到返回 -1（节名和键名不区分大小写）
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    // Each header line resets the flag, so keys match only between the wanted
                    // header and the next one, and lines before the first header never match.
                    inSection = IsSection(line, section);
                }
                else if (inSection && line.Contains("=")
                    && line.Substring(0, line.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
