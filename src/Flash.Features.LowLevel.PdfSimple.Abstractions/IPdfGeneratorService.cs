namespace Flash.Features.LowLevel.PdfSimple.Abstractions
{
    /// <summary>
    /// Fills a report template with registered data and writes it as a PDF.
    /// </summary>
    public interface IPdfGeneratorService
    {
        void StartGenerateReportFromTemplate(string templatePath);

        /// <summary>
        /// Registers the rows (a collection of objects) the template's fields [name.Property] take.
        /// </summary>
        void RegisterDataForReport(object data, string name);

        void GeneratePdfReport(string pdfPath);
    }
}
