/*
 * Loads a catalogue package, which is a zip, fully into memory, parses catalog.json and rejects it
 * unless schemaVersion matches exactly. It then serves entries by path and extracts STEP files.
 * Open reads a file into a MemoryStream and hands it to OpenStream, which builds the archive and
 * loads the catalogue; a failure there disposes both. The instance owns the stream and archive
 * until Dispose, and asset reads need the archive still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// 选型目录成果包(<see cref="OpcBuilder"/> 产物)读端。
///
/// 文件本质是带自定义扩展名的 zip:
///   catalog.json   选型目录(分类/系列/变体 + STEP 相对路径)
///   step/**        全量 STEP
///   docs/**        附件
///
/// 依赖内置 System.IO.Compression(无需外部 zip 包)。

namespace Tortebex.Catalog.Core
{
    public class OpcPackage : IDisposable
    {
        /// 本软件支持的 catalog schemaVersion;不一致(含缺失)即 fail-closed 拒载。
        public const string SupportedSchemaVersion = "1.0";
        ZipArchive _zip;
        Stream _stream;
        public Catalog Catalog { get; private set; }
        public string Path { get; private set; }

        public static OpcPackage Open(string path)
        {
            // FileShare.ReadWrite: 包可能被同时重写;整包读入内存后即释放文件句柄。
            byte[] data;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                MemoryStream ms = new MemoryStream();
                stream.CopyTo(ms);
                data = ms.ToArray();
            }
            // OpenStream takes the in-memory copy and disposes it if the zip or catalogue fails.
            return OpenStream(new MemoryStream(data), path);
        }

        /// <summary>从任意 Stream 打开包(如 HTTP 下发不落盘)。流由本对象持有。</summary>
        public static OpcPackage OpenStream(Stream stream, string sourceName)
        {
            // Path holds the source name, which is used here in error messages.
            OpcPackage p = new OpcPackage { Path = sourceName, _stream = stream };
            // A corrupt zip or catalogue disposes the stream and archive before the error is
            // passed on.
            try { p._zip = new ZipArchive(stream, ZipArchiveMode.Read); p.LoadCatalog(); }
            catch { p.Dispose(); throw; }
            return p;
        }

        void LoadCatalog()
        {
            // catalog.json is looked up by exact name at the zip root, not through FindEntry.
            ZipArchiveEntry e = _zip.GetEntry("catalog.json");
            if (e == null) throw new InvalidDataException("数据包缺少 catalog.json: " + Path);
            string json;
            using (StreamReader sr = new StreamReader(e.Open(), Encoding.UTF8))
                json = sr.ReadToEnd();
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Catalog = ser.Deserialize<Catalog>(json);
            // A catalogue without series is rejected; categories are not checked here.
            if (Catalog == null || Catalog.series == null)
                throw new InvalidDataException("catalog.json 解析失败: " + Path);

            // schemaVersion 必须等于支持版本;高于 → 提示升级,缺失/其它 → 视为不兼容或损坏。
            string sv = Catalog.schemaVersion ?? "";
            if (sv != SupportedSchemaVersion)
            {
                // Ordinal comparison picks the message: 1.1 sorts above 1.0 and asks for an
                // upgrade, while an empty or lower value such as 0.9 is reported as incompatible.
                if (String.Compare(sv, SupportedSchemaVersion, StringComparison.Ordinal) > 0)
                    throw new InvalidDataException("数据包格式版本 " + sv + " 高于软件支持的 " + SupportedSchemaVersion + ", 请升级软件");
                throw new InvalidDataException("数据包格式版本不兼容或数据包损坏: " + (sv.Length == 0 ? "(无版本号)" : sv));
            }
        }

        // ---------- 资产访问 ----------

        /// <summary>按包内相对路径(正斜杠)取完整字节。找不到抛 FileNotFoundException。</summary>
        public byte[] ReadAsset(string path)
        {
            ZipArchiveEntry e = FindEntry(path);
            if (e == null) throw new FileNotFoundException("数据包内资源缺失: " + path);
            using (MemoryStream ms = new MemoryStream())
            {
                // The entry stream is closed before the bytes are returned.
                using (Stream s = e.Open()) s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public string ReadAssetText(string path)
        {
            // Encoding.UTF8.GetString keeps a leading byte order mark as U+FEFF instead of
            // removing it.
            return Encoding.UTF8.GetString(ReadAsset(path));
        }

        public bool HasAsset(string path)
        {
            return FindEntry(path) != null;
        }

        /// <summary>兼容旧包/旧 catalog: OPC 规范路径用 '/', 但早期数据包与部分 catalog
        /// 曾误用 '\\' 分隔。归一化两份都查, 避免资产解析失败。</summary>
        ZipArchiveEntry FindEntry(string path)
        {
            // A null path finds no entry.
            ZipArchiveEntry e = path == null ? null : _zip.GetEntry(path);
            // If step/a/b.step is not found it is retried as step\a\b.step. The reverse conversion
            // runs only if that also fails and the path holds a backslash.
            if (e == null && path != null && path.Contains('/'))
                e = _zip.GetEntry(path.Replace('/', '\\'));
            if (e == null && path != null && path.Contains('\\'))
                e = _zip.GetEntry(path.Replace('\\', '/'));
            return e;
        }

        /// <summary>包内所有条目相对路径(诊断/列表用)。</summary>
        public IEnumerable<string> EntryNames
        {
            get { return _zip.Entries.Select(e => e.FullName); }
        }

        // ---------- STEP 导出(选型下载用) ----------

        /// <summary>把指定变体的 STEP 解压到指定绝对路径;返回该路径。</summary>
        public string ExtractStepTo(Variant v, string fullPath)
        {
            byte[] data = ReadAsset(v.step);
            // WriteAllBytes overwrites an existing file at fullPath.
            File.WriteAllBytes(fullPath, data);
            return fullPath;
        }

        /// <summary>解压到目录,文件名为 {modelCode}.step;返回完整路径。</summary>
        public string ExtractStep(Variant v, string destDir)
        {
            Directory.CreateDirectory(destDir);
            string targetName = v.modelCode + ".step";
            string target = System.IO.Path.Combine(destDir, targetName);
            // The target must resolve inside destDir. The trailing separator keeps C:\out from
            // matching C:\out2, and a modelCode such as ..\x is rejected.
            string baseFull = System.IO.Path.GetFullPath(destDir);
            string prefix = baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? baseFull : baseFull + System.IO.Path.DirectorySeparatorChar;
            if (!System.IO.Path.GetFullPath(target).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("型号编码不能用作文件名: " + v.modelCode);
            return ExtractStepTo(v, target);
        }

        // ---------- IDisposable ----------

        public void Dispose()
        {
            // The archive is closed before the stream it reads, and the fields are nulled so a
            // second Dispose does nothing.
            if (_zip != null) { _zip.Dispose(); _zip = null; }
            if (_stream != null) { _stream.Dispose(); _stream = null; }
        }
    }
}
