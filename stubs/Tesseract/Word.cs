// Stand-in for the Tesseract OCR library (see TesseractEngine.cs): one word that OCR read.
using System.Drawing;

namespace Tesseract
{
    public class Word
    {
        public string Text { get; set; }

        /// <summary>
        /// In pixels of the image that was read, from its top-left corner.
        /// </summary>
        public Rectangle Bounds { get; set; }

        /// <summary>
        /// Counts the lines of the image from 0; words of one line share it.
        /// </summary>
        public int Line { get; set; }
    }
}
