// Plain stand-in for Office (see Office.csproj): Word, Excel and PowerPoint hand their PDF export on
// to LibreOffice headless.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    internal static class LibreOffice
    {
        // REGDB_E_CLASSNOTREG: what COM answers where Office is not installed.
        private const int ClassNotRegistered = unchecked((int)0x80040154);

        public static void EnsureInstalled()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.Split(Path.PathSeparator).Any(dir => File.Exists(Path.Combine(dir, "soffice"))))
            {
                throw new COMException("クラスが登録されていません (LibreOffice が見つかりません)", ClassNotRegistered);
            }
        }

        /// <summary>
        /// Opening a file that is not there fails, as it does in Office.
        /// </summary>
        public static string Open(string fileName)
        {
            if (!File.Exists(fileName)) throw new COMException("ファイルが見つかりません: " + fileName);
            return Path.GetFullPath(fileName);
        }

        public static void ExportPdf(string sourcePath, string destinationPdf)
        {
            string outDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            try {
                // A profile of its own lets a conversion run beside an open LibreOffice.
                string profile = new Uri(Path.Combine(outDir, "profile")).AbsoluteUri;
                var startInfo = new ProcessStartInfo("soffice", $"-env:UserInstallation={profile} --headless --convert-to pdf --outdir \"{outDir}\" \"{sourcePath}\"") {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(startInfo))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    string produced = Path.Combine(outDir, Path.GetFileNameWithoutExtension(sourcePath) + ".pdf");
                    if (!File.Exists(produced)) throw new COMException("PDF の書き出しに失敗しました: " + error.Result);
                    if (File.Exists(destinationPdf)) File.Delete(destinationPdf);
                    File.Move(produced, destinationPdf);
                }
            } finally {
                Directory.Delete(outDir, true);
            }
        }
    }
}
