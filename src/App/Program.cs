/*
 * Entry point that picks one of four modes from the arguments: a self-test, a single-series build
 * from a CSV and a STEP folder, a full build from a source folder, or the WPF viewer. Both build
 * modes reopen and validate the output, write the results to build.log beside it, and report
 * failure only through Environment.ExitCode. The viewer mode takes a package from an explicit .opc
 * argument, then from probed folders, then from catalog.opc beside the exe or an embedded
 * resource. It may require the admin password before anything is opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Tortebex.Catalog.Core;

namespace Tortebex.Catalog.App
{
    public static class Program
    {
        /// <summary>
        /// WPF windows, including the password prompt shown before Run, must be created on a
        /// single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "--selftest")
            {
                Environment.ExitCode = SelfTest.Run(args[1]);
                return;
            }

            // CLI 构建: --build <参数表.csv> <STEP目录> <输出.opc> [--series S1] [--meta meta.json]
            if (args.Length >= 4 && args[0] == "--build")
            {
                string csvPath = args[1];
                string stepDir = args[2];
                string dst = args[3];
                string seriesCode = "S1";
                string metaPath = null;
                // Flags are read as pairs from index 4, and a flag given last with no value is
                // ignored. Example: "--build a.csv steps out.opc --series S2" sets seriesCode to
                // S2; when a flag is repeated, the later value wins.
                for (int i = 4; i + 1 < args.Length; i++)
                {
                    if (args[i] == "--series") seriesCode = args[i + 1];
                    if (args[i] == "--meta") metaPath = args[i + 1];
                }
                var atts = new System.Collections.Generic.List<BuildAttachmentSpec>();
                Series series;
                if (metaPath != null)
                {
                    var ser = new JavaScriptSerializer();
                    // The meta file is read as UTF-8 and mapped onto SeriesMeta; a missing series
                    // section becomes an empty Series.
                    var meta = ser.Deserialize<SeriesMeta>(File.ReadAllText(metaPath, System.Text.Encoding.UTF8));
                    series = meta.series ?? new Series();
                    // Parameters are detected from the CSV only when the meta file
                    // gives none.
                    if (series.parameters == null || series.parameters.Count == 0)
                        series.parameters = OpcBuilder.AutoDetectParameters(csvPath);
                    // Attachment specs come only from the meta file; without one, Build receives
                    // an empty list.
                    atts = meta.attachments ?? new System.Collections.Generic.List<BuildAttachmentSpec>();
                }
                else
                {
                    series = new Series { parameters = OpcBuilder.AutoDetectParameters(csvPath) };
                }
                // A blank code or name falls back to the --series value, so a build with no meta
                // file gets "S1" as its code and as both names.
                series.code = string.IsNullOrEmpty(series.code) ? seriesCode : series.code;
                series.nameZh = string.IsNullOrEmpty(series.nameZh) ? seriesCode : series.nameZh;
                series.nameEn = string.IsNullOrEmpty(series.nameEn) ? seriesCode : series.nameEn;
                series.naming = series.naming ?? new Naming { stepNameTemplate = "{model}.step" };
                series.attachments = series.attachments ?? new System.Collections.Generic.List<Attachment>();
                // Any variants from the meta file are discarded here, before Build runs.
                series.variants = new System.Collections.Generic.List<Variant>();
                var br = OpcBuilder.Build(dst, "欧霓博气动目录", "0.1", "ACT", "产品", "Products", series, csvPath, stepDir, atts);
                var log = new System.Text.StringBuilder();
                log.AppendLine(br.Ok ? "BUILD OK: " + dst : "BUILD FAILED");
                foreach (var e in br.Errors) log.AppendLine("  [错误] " + e);
                foreach (var w in br.Warnings) log.AppendLine("  [警告] " + w);
                // The output is validated only after a successful build. Validation issues, even
                // ERROR ones, leave the exit code alone; only a failure to open or validate sets
                // it to 1.
                if (br.Ok)
                {
                    try
                    {
                        using (var pkg = OpcPackage.Open(dst))
                        {
                            var issues = PackageValidator.Validate(pkg);
                            // variants is summed without a null check, so an exception here is
                            // caught below and logged as a validation failure.
                            log.AppendLine("变体数: " + pkg.Catalog.series.Sum(s2 => s2.variants.Count));
                            log.AppendLine("校验: " + issues.Count(i => i.Severity == "ERROR") + " 错误, "
                                + issues.Count(i => i.Severity == "WARNING") + " 警告");
                            foreach (var i in issues) log.AppendLine("  [" + i.Severity + "] " + i.Target + " " + i.Message);
                        }
                    }
                    catch (Exception vex)
                    {
                        log.AppendLine("产物校验失败: " + vex.Message);
                        Environment.ExitCode = 1;
                    }
                }
                else Environment.ExitCode = 1;
                // Each run overwrites build.log. For a bare file name such as out.opc the
                // directory part is empty, so the log lands in the current working directory; the
                // "." covers a null result such as a root path.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(dst) ?? ".", "build.log"), log.ToString(), System.Text.Encoding.UTF8);
                return;
            }

            // CLI 完整目录制作: --buildfull <源目录> <输出.opc>
            if (args.Length >= 3 && args[0] == "--buildfull")
            {
                // Follows the same log, validate and exit-code flow as --build, and also logs the
                // series count.
                var br = FullCatalogBuilder.BuildFromSourceDir(args[1], args[2]);
                var log = new System.Text.StringBuilder();
                log.AppendLine(br.Ok ? "BUILDFULL OK: " + args[2] : "BUILDFULL FAILED");
                foreach (var e in br.Errors) log.AppendLine("  [错误] " + e);
                foreach (var w in br.Warnings) log.AppendLine("  [警告] " + w);
                if (br.Ok)
                {
                    try
                    {
                        using (var pkg = OpcPackage.Open(args[2]))
                        {
                            log.AppendLine("系列数: " + pkg.Catalog.series.Count + " | 变体数: " + pkg.Catalog.series.Sum(s2 => s2.variants.Count));
                            var issues = PackageValidator.Validate(pkg);
                            log.AppendLine("校验: " + issues.Count(i => i.Severity == "ERROR") + " 错误, " + issues.Count(i => i.Severity == "WARNING") + " 警告");
                            foreach (var i in issues) log.AppendLine("  [" + i.Severity + "] " + i.Target + " " + i.Message);
                        }
                    }
                    catch (Exception vex) { log.AppendLine("产物校验失败: " + vex.Message); Environment.ExitCode = 1; }
                }
                else Environment.ExitCode = 1;
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(args[2]) ?? ".", "build.log"), log.ToString(), System.Text.Encoding.UTF8);
                return;
            }

            // In viewer mode, the last argument ending in .opc wins and --admin may appear
            // anywhere; other arguments, including a --selftest or build flag with too few
            // arguments, are ignored.
            string pkgPath = null;
            foreach (string a in args)
            {
                if (a.EndsWith(".opc", StringComparison.OrdinalIgnoreCase)) pkgPath = a;
            }
            bool admin = false;
            foreach (string a in args) if (a == "--admin") admin = true;

            if (admin)
            {
                // A cancelled or failed prompt ends the program before any package is opened.
                if (!PromptPassword()) return;
            }

            // An explicit or probed package that fails to open ends with an error box.
            // TryOpenEmbedded instead swallows failures and may return null, in which case the
            // main window starts with no package.
            if (pkgPath == null)
                pkgPath = FindDefaultPackage();

            OpcPackage package = null;
            if (pkgPath != null)
            {
                try
                {
                    package = OpcPackage.Open(pkgPath);
                }
                catch (Exception ex)
                {
                    ShowFatal(ex.Message);
                    return;
                }
            }
            else
            {
                package = TryOpenEmbedded();
            }

            Run(package, admin);
        }

        static void Run(OpcPackage pkg, bool admin)
        {
            // OnMainWindowClose ends the application when MainWindow closes, even if other windows
            // such as AdminWindow are still open.
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
            // UI-thread exceptions are appended to crash.log beside the exe and marked handled, so
            // the application keeps running; a failure to write the log is ignored.
            app.DispatcherUnhandledException += (sender, e) =>
            {
                try { File.AppendAllText(logPath, DateTime.Now + " UI异常: " + e.Exception + "\r\n", System.Text.Encoding.UTF8); } catch { }
                e.Handled = true; // 不弹错误框, 仅记录日志
            };
            // Exceptions from other threads are only logged; this handler cannot keep the process
            // from terminating.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                try { File.AppendAllText(logPath, DateTime.Now + " 未处理异常: " + e.ExceptionObject + "\r\n", System.Text.Encoding.UTF8); } catch { }
            };
            app.Run(new MainWindow(pkg, admin));
        }

        static void ShowFatal(string msg)
        {
            MessageBox.Show("数据包打开失败: " + msg, "欧霓博气动目录 SelreRix", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        static OpcPackage TryOpenEmbedded()
        {
            // catalog.opc beside the exe is tried first; if it is missing or fails to open, the
            // manifest resource "catalog.opc" is tried, and null means neither worked.
            string externalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.opc");
            if (File.Exists(externalPath))
            {
                try { return OpcPackage.Open(externalPath); } catch { }
            }
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("catalog.opc");
                if (s != null) return OpcPackage.OpenStream(s, "内置数据包 (catalog.opc)");
            }
            catch { }
            return null;
        }

        static string FindDefaultPackage()
        {
            // Folders are probed in order: the exe folder, its sample subfolder, then a sample
            // folder one level up. The first folder holding a qualifying .opc wins, and within it
            // GetFiles order, which is not guaranteed, decides the file.
            string[] probes = new string[] {
                AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "sample"),
            };
            string besideExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.opc"));
            foreach (string d in probes)
            {
                // Any I/O or access error while probing a folder is swallowed, and the next folder
                // is tried.
                try
                {
                    if (!Directory.Exists(d)) continue;
                    // catalog.opc beside the exe is left to TryOpenEmbedded, which falls back to
                    // the embedded package when that file is corrupt.
                    string[] f = Directory.GetFiles(d, "*.opc").Where(x => !string.Equals(Path.GetFullPath(x), besideExe, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (f.Length > 0) return f[0];
                }
                catch { }
            }
            return null;
        }

        static bool PromptPassword()
        {
            var win = new System.Windows.Window
            {
                Title = "维护入口 Admin",
                Width = 360,
                Height = 180,
                MinWidth = 320,
                MinHeight = 150,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "请输入维护密码 / Enter admin password:", Margin = new Thickness(0, 0, 0, 8) });
            var box = new PasswordBox { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(box);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // IsDefault makes Enter press OK, and IsCancel makes Esc close the window with granted
            // still false.
            var ok = new Button { Content = "确定 OK", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = "取消 Cancel", Width = 90, IsCancel = true };
            row.Children.Add(ok);
            row.Children.Add(cancel);
            panel.Children.Add(row);
            win.Content = panel;
            bool granted = false;
            ok.Click += (s, e) =>
            {
                // Only an exact match sets granted and closes the prompt; a wrong entry shows a
                // warning and leaves the prompt open for another try.
                if (box.Password == "ADMIN_PASSWORD_PLACEHOLDER") { granted = true; win.Close(); }
                else MessageBox.Show("密码错误 / Wrong password", "维护入口", MessageBoxButton.OK, MessageBoxImage.Warning);
            };
            win.ShowDialog();
            return granted;
        }
    }
}
