using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using ClosedXML.Excel;
using SpreadsheetEditor.Controls.Formulas;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.Xlsx;

/// <summary>Writes one sheet to an .xlsx file and reads worksheets of one, with ClosedXML.</summary>
public static class XlsxFile
{
    public static void Write(Stream stream, IReadOnlyDictionary<CellAddress, string> cells,
        IReadOnlyDictionary<string, string> names, IReadOnlyList<string> merges, string sheetName,
        IReadOnlyList<DataBar> dataBars, IReadOnlyList<object> charts, IReadOnlyList<double> columnWidths, Color? tabColor)
    {
        // ClosedXML writes no chart part, and nothing here makes a chart, so charts is always empty.
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(sheetName);
        foreach (var (address, text) in cells)
        {
            var cell = sheet.Cell(address.Row + 1, address.Column + 1);
            if (text.StartsWith('=')) cell.FormulaA1 = text[1..];
            else if (CellValue.FromText(text) is { Text: null } number) cell.Value = number.Number;
            else cell.Value = text;
        }
        foreach (var (name, reference) in names) workbook.DefinedNames.Add(name, reference);
        foreach (var range in merges) sheet.Range(range).Merge();
        foreach (var bar in dataBars)
            sheet.Range(bar.Range).AddConditionalFormat()
                .DataBar(ToXLColor(bar.Color))
                .LowestValue().HighestValue();
        for (var column = 0; column < columnWidths.Count; column++) sheet.Column(column + 1).Width = columnWidths[column];
        if (tabColor is { } color) sheet.SetTabColor(ToXLColor(color));
        workbook.SaveAs(stream);
    }

    /// <summary>Every sheet's name and tab colour, and the first sheet's top-left rows x columns.</summary>
    public static XlsxWorkbookPreview ReadWorkbookPreview(byte[] bytes, int rows, int columns)
    {
        using var workbook = Open(bytes);
        var sheets = workbook.Worksheets.Select(sheet => new XlsxSheetMetadata(sheet.Name, ToColor(sheet.TabColor))).ToList();
        return new XlsxWorkbookPreview(sheets, ReadWorksheet(workbook.Worksheets.First(), rows, columns, default));
    }

    /// <summary>The top-left rows x columns of one sheet of the file.</summary>
    public static SheetData ReadWorksheetPreview(
        byte[] bytes, XlsxSheetMetadata sheetMetadata, int rows, int columns, CancellationToken cancellationToken)
    {
        using var workbook = Open(bytes);
        return ReadWorksheet(workbook.Worksheet(sheetMetadata.Name), rows, columns, cancellationToken);
    }

    internal static XLWorkbook Open(byte[] bytes) => new(new MemoryStream(bytes, writable: false));

    /// <summary>A worksheet's used part, cut to its top-left rows x columns.</summary>
    internal static SheetData ReadWorksheet(IXLWorksheet sheet, int rows, int columns, CancellationToken cancellationToken)
    {
        var data = new SheetData(
            Math.Min(rows, sheet.LastRowUsed()?.RowNumber() ?? 1),
            Math.Min(columns, sheet.LastColumnUsed()?.ColumnNumber() ?? 1)) { TabColor = ToColor(sheet.TabColor) };
        foreach (var cell in sheet.Range(1, 1, data.RowCount, data.ColumnCount).CellsUsed(XLCellsUsedOptions.Contents))
        {
            cancellationToken.ThrowIfCancellationRequested();
            data.Cells[new CellAddress(cell.Address.RowNumber - 1, cell.Address.ColumnNumber - 1)] =
                cell.HasFormula ? "=" + cell.FormulaA1 : cell.Value.ToString(CultureInfo.InvariantCulture);
        }
        foreach (var name in sheet.Workbook.DefinedNames.Where(name => name.Ranges.Any(range => range.Worksheet == sheet))
                     .Concat(sheet.DefinedNames))
            data.Names[name.Name] = name.RefersTo;
        data.Merges.AddRange(sheet.MergedRanges.Select(range => range.RangeAddress.ToString()!));
        data.DataBars.AddRange(sheet.ConditionalFormats
            .Where(format => format.ConditionalFormatType == XLConditionalFormatType.DataBar)
            .Select(format => new DataBar(format.Range.RangeAddress.ToString()!, ToColor(format.Colors[1]) ?? Colors.Blue)));
        for (var column = 1; column <= data.ColumnCount; column++) data.ColumnWidths.Add(sheet.Column(column).Width);
        return data;
    }

    // Theme and indexed colours need the file's theme to resolve, so only plain ones are kept.
    private static Color? ToColor(XLColor? color) =>
        color is { HasValue: true, ColorType: XLColorType.Color }
            ? Color.FromArgb(color.Color.A, color.Color.R, color.Color.G, color.Color.B)
            : null;

    private static XLColor ToXLColor(Color color) => XLColor.FromArgb(color.A, color.R, color.G, color.B);
}

public sealed record XlsxSheetMetadata(string Name, Color? TabColor);

public sealed record XlsxWorkbookPreview(IReadOnlyList<XlsxSheetMetadata> Sheets, SheetData FirstSheet);

/// <summary>Reads whole worksheets of a workbook being opened, parsing the file once for all of them.</summary>
public sealed class XlsxWorkbookReader(byte[] bytes, IReadOnlyList<XlsxSheetMetadata> sheets)
{
    // A ClosedXML workbook is not safe to share between threads, so reads and disposal take turns.
    private readonly Lock sync = new();
    private XLWorkbook? workbook;
    private bool disposed;

    public Task<SheetData> ReadWorksheetAsync(int sheetIndex, CancellationToken cancellationToken) => Task.Run(() =>
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            workbook ??= XlsxFile.Open(bytes);
            return XlsxFile.ReadWorksheet(workbook.Worksheet(sheets[sheetIndex].Name), int.MaxValue, int.MaxValue, cancellationToken);
        }
    }, cancellationToken);

    /// <summary>Disposes the workbook once a read still running on another thread has ended.</summary>
    public void DisposeWhenIdle() => Task.Run(() =>
    {
        lock (sync)
        {
            disposed = true;
            workbook?.Dispose();
        }
    });
}
