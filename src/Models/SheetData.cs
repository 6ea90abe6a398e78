using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace SpreadsheetEditor.Controls.Models;

/// <summary>
/// What one sheet holds when a host loads it or a file is read: cell texts (a value, or a formula
/// starting with '='; cells left out are blank), names such as "Total" for "Sheet1!$B$5", merged
/// ranges such as "A1:B2", data bars, the first columns' widths in .xlsx units and the tab colour.
/// </summary>
public sealed record SheetData(int RowCount, int ColumnCount)
{
    public Dictionary<CellAddress, string> Cells { get; init; } = [];

    public Dictionary<string, string> Names { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> Merges { get; init; } = [];

    public List<DataBar> DataBars { get; init; } = [];

    public List<double> ColumnWidths { get; init; } = [];

    public Color? TabColor { get; init; }
}

/// <summary>A data bar drawn in the cells of a range such as "B2:B10", as an .xlsx conditional format.</summary>
public sealed record DataBar(string Range, Color Color);
