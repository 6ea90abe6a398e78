namespace SpreadsheetEditor.Controls.Models;

/// <summary>A cell's place in a sheet, zero-based: A1 is (0, 0).</summary>
public readonly record struct CellAddress(int Row, int Column);
