/*
 * Checks xlsx export and import. The export test saves the editor's active sheet and reopens it
 * with ClosedXML to find its values, formula, defined name, merge, data bar, column width and tab
 * color. The import test uses the metadata from ReadWorkbookPreview to read one sheet both as a
 * preview through ReadWorksheetPreview and whole through XlsxWorkbookReader. The Workbook helper
 * builds the input files in memory.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using ClosedXML.Excel;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.Xlsx;
using Xunit;

namespace SpreadsheetEditor.Tests;

public class XlsxTests
{
    [AvaloniaFact]
    public void SaveXlsx_writes_the_active_sheet_with_what_it_keeps_beside_its_cells()
    {
        var host = new Host();
        host.Editor.LoadSheet(new SheetData(3, 3)
        {
            Cells = { [new(0, 0)] = "1.5", [new(0, 1)] = "=A1*2", [new(0, 2)] = "hi" },
            Names = { ["Total"] = "Sheet1!$A$1:$B$1" },
            Merges = { "B2:C3" },
            DataBars = { new DataBar("A1:A3", Colors.Red) },
            ColumnWidths = { 20 },
            TabColor = Colors.Green,
        });
        var file = new MemoryStream();
        host.Editor.SaveXlsx(file);

        using var workbook = new XLWorkbook(file);
        var sheet = workbook.Worksheet("Sheet1");
        // Numeric text comes back as a number, and the formula is stored without its leading
        // equals sign.
        Assert.Equal((1.5, "A1*2", "hi"), (sheet.Cell("A1").GetDouble(), sheet.Cell("B1").FormulaA1, sheet.Cell("C1").GetText()));
        Assert.Equal(("Sheet1!$A$1:$B$1", "B2:C3"), (workbook.DefinedNames.Single().RefersTo, sheet.MergedRanges.Single().RangeAddress.ToString()));
        // The data bar is written as a conditional format, and column 1 carries the width 20.
        Assert.Equal((XLConditionalFormatType.DataBar, 20, XLColor.Green),
            (sheet.ConditionalFormats.Single().ConditionalFormatType, sheet.Column(1).Width, sheet.TabColor));
    }

    [Fact]
    public async Task A_worksheet_reads_whole_or_as_its_top_left_preview()
    {
        // Sheet Data holds the number 1 in A1, a formula in B1 and the text x in C1.
        var bytes = Workbook(("Data", ["1", "=A1+1", "x"]));
        var metadata = XlsxFile.ReadWorkbookPreview(bytes, 1, 1).Sheets;

        // With the limits 3 and 2 the preview holds one row of two columns, A1 and B1, and two
        // widths, while the whole read keeps C1 too.
        var preview = XlsxFile.ReadWorksheetPreview(bytes, metadata[0], 3, 2, CancellationToken.None);
        var whole = await new XlsxWorkbookReader(bytes, metadata).ReadWorksheetAsync(0, CancellationToken.None);
        // The formula is read back with its leading equals sign.
        Assert.Equal(["1", "=A1+1"], preview.Cells.Values);
        Assert.Equal((1, 2, 2), (preview.RowCount, preview.ColumnCount, preview.ColumnWidths.Count));
        Assert.Equal(["1", "=A1+1", "x"], whole.Cells.Values);
        // Blue and 12 are the tab color and width the Workbook helper gives every sheet.
        Assert.Equal((Colors.Blue, 12), (whole.TabColor, whole.ColumnWidths[0]));
    }

    // Each sheet's texts fill its first row; its tab is blue, its first column 12 wide.
    public static byte[] Workbook(params (string Name, string[] Texts)[] sheets)
    {
        using var workbook = new XLWorkbook();
        foreach (var (name, texts) in sheets)
        {
            var sheet = workbook.AddWorksheet(name).SetTabColor(XLColor.Blue);
            sheet.Column(1).Width = 12;
            for (var column = 0; column < texts.Length; column++)
                if (texts[column].StartsWith('=')) sheet.Cell(1, column + 1).FormulaA1 = texts[column];
                else sheet.Cell(1, column + 1).Value = double.TryParse(texts[column], out var n) ? n : texts[column];
        }
        var file = new MemoryStream();
        workbook.SaveAs(file);
        // ToArray copies the whole stream whatever its position after the save.
        return file.ToArray();
    }
}
