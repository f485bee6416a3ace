/*
 * Lays out one table row on the current PDF page. It measures the row, moves to a new page when
 * needed, paints the background, draws each cell's wrapped lines left- or right-aligned, and then
 * lowers the shared cursor y by the row height. Because page, y and the fonts are shared layout
 * state, rows must be drawn in order from top to bottom.
 */
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Fonts;

namespace ElectronicInvoice.Export;

public static partial class ZugferdPdfExporter
{
    private sealed partial class InvoiceLayout
    {
        /// <summary>
        /// Zeichnet eine Tabellenzeile: Spaltenbreiten in Prozent der Satzbreite, ab Spalte <paramref name="rightFrom"/> rechtsbündig,
        /// auf Wunsch mit Trennlinie darunter; bricht die Zeile auf eine neue Seite um, wird vorher <paramref name="header"/> wiederholt.
        /// </summary>
        public void Row(string[] cells, int[] columns, double size, bool strong = false, PdfRgbColor? background = null, PdfRgbColor? foreground = null, int rightFrom = int.MaxValue, bool rule = false, Action? header = null)
        {
            var font = strong ? bold : regular;
            var height = RowHeight(cells, columns, size, strong);
            // The header is repeated only when the row would fit on an empty page but not below
            // the current y. A row taller than a page goes through EnsureSpace instead.
            if (header is not null && height <= PageHeight - 2 * Margin && y - height < Margin) { FinishPage(); header(); }
            else EnsureSpace(height);
            if (background is not null) page.SetFillRgb(background.Red, background.Green, background.Blue).Rectangle(Left, y - height, Width, height).Fill();
            var x = Left;
            var wrapped = WrapCells(cells, columns, font, size);
            for (var column = 0; column < cells.Length; column++)
            {
                // Example: with Width 500, a 20% column gives a cell 100 wide. The columns array
                // needs at least as many entries as cells.
                var cellWidth = Width * columns[column] / 100;
                for (var index = 0; index < wrapped[column].Length; index++)
                {
                    var line = wrapped[column][index];
                    // For right-aligned cells, the measured line width is taken back from the
                    // cell's right edge less Padding.
                    var left = column >= rightFrom ? x + cellWidth - Padding - Measure(line, font, size) : x + Padding;
                    // Lines stack downward by Leading(size) each; the first line sits Padding plus
                    // one font size below the row's top.
                    Draw(line, font, size, left, y - Padding - size - index * Leading(size), foreground ?? Ink);
                }
                x += cellWidth;
            }
            // The rule is a filled bar 0.5 high along the row's bottom edge, drawn after the text.
            if (rule) page.SetFillRgb(Rule.Red, Rule.Green, Rule.Blue).Rectangle(Left, y - height, Width, .5).Fill();
            y -= height;
        }
    }
}
