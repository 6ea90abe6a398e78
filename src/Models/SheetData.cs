using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace SpreadsheetEditor.Controls.Models;

/// <summary>
/// What one sheet holds when a host loads it or it is read from a file. Each cell text is a value,
/// or a formula when it starts with '='; cells left out are blank.
/// </summary>
public sealed record SheetData(int RowCount, int ColumnCount)
{
    public Dictionary<CellAddress, string> Cells { get; init; } = [];

    /// <summary>Defined names and what they refer to, e.g. "Total" and "Sheet1!$B$5".</summary>
    public Dictionary<string, string> Names { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Merged ranges such as "A1:B2".</summary>
    public List<string> Merges { get; init; } = [];

    public List<DataBar> DataBars { get; init; } = [];

    /// <summary>Widths of the first columns, in the character units of an .xlsx file.</summary>
    public List<double> ColumnWidths { get; init; } = [];

    public Color? TabColor { get; init; }
}

/// <summary>A data bar drawn in the cells of a range such as "B2:B10", as an .xlsx conditional format.</summary>
public sealed record DataBar(string Range, Color Color);
