/*
 * Builds a text-only PDF from a template in three calls. StartGenerateReportFromTemplate loads the
 * lines and drops earlier data, RegisterDataForReport adds named row sources, and
 * GeneratePdfReport expands each line against them and writes the file. The writer emits the PDF
 * objects by hand and records each object's byte offset for the cross-reference table.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Flash.Features.LowLevel.PdfSimple.Abstractions;

namespace Flash.Features.LowLevel.PdfSimple.Core
{
    /// <summary>
    /// A plain text report template: each line is written as a line of the PDF; a line holding fields
    /// [name.Property] of a registered data source is written once per row of it. The PDF is plain
    /// (Helvetica, A4 pages of text lines).
    /// </summary>
    public class PdfGeneratorService : IPdfGeneratorService
    {
        /// <summary>
        /// With 12 pt leading from y 800, the 64th line sits at y 44, still inside the A4 page.
        /// </summary>
        private const int LINES_PER_PAGE = 64;
        private static readonly Regex FieldRegex = new(@"\[(\w+)\.(\w+)\]");

        private readonly Dictionary<string, IEnumerable> _data = new();
        private string[] _template = System.Array.Empty<string>();

        public void StartGenerateReportFromTemplate(string templatePath)
        {
            _template = File.ReadAllLines(templatePath);
            _data.Clear();
        }

        public void RegisterDataForReport(object data, string name)
        {
            // A non-enumerable object becomes a single row, and registering the same name again
            // replaces the earlier data.
            _data[name] = data as IEnumerable ?? new[] { data };
        }

        public void GeneratePdfReport(string pdfPath)
        {
            List<string> lines = _template.SelectMany(FillLine).ToList();
            File.WriteAllBytes(pdfPath, WritePdf(lines));
        }

        private IEnumerable<string> FillLine(string line)
        {
            // Only the first field naming a registered source drives the repetition; fields of
            // other sources stay as written, and a line with no registered source is kept once.
            var source = FieldRegex.Matches(line).Select(m => m.Groups[1].Value).FirstOrDefault(_data.ContainsKey);
            if (source is null)
            {
                return new[] { line };
            }

            // An empty source drops the line, and a null row or missing property gives an empty
            // string; for example "[s.Name]=[s.Value]" with two rows gives two lines.
            return _data[source].Cast<object>().Select(row => FieldRegex.Replace(line, m =>
                m.Groups[1].Value == source ? FormatValue(row?.GetType().GetProperty(m.Groups[2].Value)?.GetValue(row)) : m.Value));
        }

        /// <summary>
        /// Invariant culture writes numbers such as 1.5 with a dot whatever the machine's culture
        /// is.
        /// </summary>
        private static string FormatValue(object value) => System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

        private static byte[] WritePdf(IReadOnlyList<string> lines)
        {
            // Lines are grouped 64 to a page: 130 lines give pages of 64, 64 and 2, and no lines
            // still give one blank page.
            var pages = lines.DefaultIfEmpty(string.Empty).Select((line, i) => (line, i))
                .GroupBy(x => x.i / LINES_PER_PAGE, x => x.line).ToList();

            // objects: 1 catalog, 2 pages, 3 font, then a page and its content per page
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {pages.Count} >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            foreach (var page in pages)
            {
                var content = new StringBuilder("BT /F1 10 Tf 12 TL 50 800 Td\n");
                foreach (string line in page)
                {
                    content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                }

                content.Append("ET");
                // Page i becomes object 4+2i and its content 5+2i, matching the Kids list; the
                // page takes number Count+1, so its content is Count+2.
                int contentId = objects.Count + 2;
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentId} 0 R >>");
                objects.Add($"<< /Length {Latin1.GetByteCount(content.ToString())} >>\nstream\n{content}\nendstream");
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Offsets are counted in Latin-1 bytes, the encoding the file is written in, so
                // each xref entry points at its obj header.
                offsets.Add(Latin1.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            int xref = Latin1.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                // Each xref entry is 20 bytes: a 10-digit offset, the generation, n, a space and a
                // newline.
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }

            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Latin1.GetBytes(pdf.ToString());
        }

        private static Encoding Latin1 => Encoding.Latin1;

        /// <summary>
        /// Backslashes are escaped first so the escapes added for the parentheses are not doubled.
        /// </summary>
        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\t", "    ");
    }
}
