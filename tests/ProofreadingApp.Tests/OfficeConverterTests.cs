/*
 * Checks OfficeConverter: converting a document to PDF, failing on a missing source without
 * leaving an output file, and reporting its installation status. These tests expect the status to
 * be None on the test machine while conversion still works.
 */
using System;
using System.IO;
using ProofreadingApp.Services;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class OfficeConverterTests
    {
        private readonly OfficeConverter _converter = new OfficeConverter();

        [Fact]
        public void AWordDocumentIsExportedAsAPdf()
        {
            string folder = TestFiles.NewFolder();
            string source = Path.Combine(folder, "原稿.doc");
            // Word and LibreOffice both open an RTF file named .doc.
            File.WriteAllText(source, @"{\rtf1\ansi First page\page Second page\par}");
            // The \page control word in the source makes a page break, so the exported PDF must
            // have two pages.
            string pdf = Path.Combine(folder, "out.pdf");

            _converter.ConvertToPdf(source, pdf);

            Assert.Equal(2, new PdfService().GetPageCount(pdf));
        }

        [Fact]
        public void AFileThatIsNotThereFailsToConvert()
        {
            string folder = TestFiles.NewFolder();
            string pdf = Path.Combine(folder, "out.pdf");

            Assert.ThrowsAny<Exception>(() => _converter.ConvertToPdf(Path.Combine(folder, "missing.xlsx"), pdf));
            // When conversion throws, no output file is left behind.
            Assert.False(File.Exists(pdf));
        }

        [Fact]
        public void WithoutOfficeTheStatusIsNone()
        {
            // The expected status is None, so running on a machine with Office installed fails
            // this assertion.
            Assert.Equal(OfficeConverter.InstallationStatus.None, _converter.GetInstallationStatus());
        }
    }
}
