// Stand-in for the Tesseract OCR library, which NuGet does not serve here. It holds only the members
// TextSearchService calls, and hands the image on to the tesseract command, whose tsv output gives
// each word with its box.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Tesseract
{
    public class TesseractEngine
    {
        private readonly string _dataPath;
        private readonly string _language;

        /// <summary>
        /// A null dataPath uses the language data installed with tesseract.
        /// </summary>
        public TesseractEngine(string dataPath, string language)
        {
            _dataPath = dataPath;
            _language = language;
        }

        public List<Word> Process(Bitmap image)
        {
            string imagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            try {
                image.Save(imagePath, ImageFormat.Png);
                string arguments = $"\"{imagePath}\" stdout -l {_language}";
                if (_dataPath != null) arguments += $" --tessdata-dir \"{_dataPath}\"";
                var startInfo = new ProcessStartInfo("tesseract", arguments + " tsv") {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    string tsv = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + error.Result);
                    return ParseWords(tsv);
                }
            } finally {
                File.Delete(imagePath);
            }
        }

        // Columns: level, page_num, block_num, par_num, line_num, word_num, left, top, width, height, conf, text.
        // Level 5 rows are words.
        private static List<Word> ParseWords(string tsv)
        {
            var words = new List<Word>();
            string lastLine = null;
            int line = -1;
            foreach (string row in tsv.Split('\n'))
            {
                string[] cols = row.TrimEnd('\r').Split('\t');
                if (cols.Length < 12 || cols[0] != "5" || string.IsNullOrWhiteSpace(cols[11])) continue;
                string lineKey = cols[2] + "/" + cols[3] + "/" + cols[4];
                if (lineKey != lastLine) line++;
                lastLine = lineKey;
                words.Add(new Word {
                    Text = cols[11].Trim(),
                    Bounds = new Rectangle(int.Parse(cols[6]), int.Parse(cols[7]), int.Parse(cols[8]), int.Parse(cols[9])),
                    Line = line
                });
            }
            return words;
        }
    }
}
