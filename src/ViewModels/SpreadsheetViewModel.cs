using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using SpreadsheetEditor.Controls.Formulas;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.ViewModels;

/// <summary>
/// One sheet: its cell texts, what a file keeps beside them, and the values of its formulas,
/// evaluated on demand and kept until <see cref="Recalculate"/> drops them.
/// </summary>
public sealed class SpreadsheetViewModel
{
    // Sparse, so that a large sheet costs only the cells that hold something.
    private readonly Dictionary<CellAddress, SheetCell> cells = [];
    // The cells whose formulas are being evaluated; meeting one again is a circular reference.
    private readonly HashSet<CellAddress> evaluating = [];
    private Func<string, CellAddress, CellValue?>? workbookCellResolver;
    private Func<bool>? editRecalculationGate;

    public string Name { get; set; } = "Sheet1";
    public Color? TabColor { get; set; }
    public Dictionary<string, string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Merges { get; } = [];
    public List<DataBar> DataBars { get; } = [];
    public List<ColumnViewModel> Columns { get; } = [];
    public int RowCount { get; private set; }
    public int ColumnCount => Columns.Count;
    public CellAddress ActiveCell { get; set; }
    public IReadOnlyDictionary<CellAddress, SheetCell> Cells => cells;

    /// <summary>Raised when a cell's text changes or the values are dropped, so that views redraw.</summary>
    public event EventHandler? Changed;

    public void Initialize(int rows, int columns)
    {
        cells.Clear();
        RowCount = rows;
        Columns.Clear();
        for (var column = 0; column < columns; column++) Columns.Add(new ColumnViewModel());
    }

    public SheetCell GetCell(CellAddress address)
    {
        if (!cells.TryGetValue(address, out var cell)) cells[address] = cell = new SheetCell(this);
        return cell;
    }

    /// <summary>A user's edit: the gate says whether to recalculate at once; with no gate it does.</summary>
    public void EditCell(CellAddress address, string text)
    {
        GetCell(address).Text = text;
        if (editRecalculationGate?.Invoke() ?? true) Recalculate();
    }

    public void SetWorkbookCellResolver(Func<string, CellAddress, CellValue?> resolver) => workbookCellResolver = resolver;

    public void SetEditRecalculationGate(Func<bool> gate) => editRecalculationGate = gate;

    /// <summary>The value of a cell, or null while a cell its formula reads cannot be had yet.</summary>
    public CellValue? EvaluateCell(CellAddress address)
    {
        if (!cells.TryGetValue(address, out var cell)) return CellValue.Empty;
        if (cell.Value is { } known) return known;
        if (!cell.Text.StartsWith('=')) return cell.Value = CellValue.FromText(cell.Text);
        if (!evaluating.Add(address)) return CellValue.Error("#REF!");
        try
        {
            // A null value is not kept, so that the next evaluation reads the other sheet again.
            return cell.Value = FormulaEvaluator.Evaluate(cell.Text[1..], (sheet, target) =>
                sheet is null ? EvaluateCell(target) : workbookCellResolver?.Invoke(sheet, target));
        }
        finally
        {
            evaluating.Remove(address);
        }
    }

    public void Recalculate()
    {
        foreach (var cell in cells.Values) cell.Value = null;
        OnChanged();
    }

    /// <summary>The other sheets that the formulas refer to. It reads no cell, so any thread may call it.</summary>
    public IEnumerable<string> ReferencedSheetNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in cells.Values.Where(cell => cell.Text.StartsWith('=')))
            FormulaEvaluator.Evaluate(cell.Text[1..], (sheet, _) =>
            {
                if (sheet is not null) names.Add(sheet);
                return CellValue.Empty;
            });
        names.Remove(Name);
        return names;
    }

    internal void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}

public sealed class SheetCell(SpreadsheetViewModel sheet)
{
    private string text = "";

    public string Text
    {
        get => text;
        set
        {
            text = value;
            // Only this cell's value is dropped; cells that read it keep theirs until the sheet recalculates.
            Value = null;
            sheet.OnChanged();
        }
    }

    internal CellValue? Value { get; set; }
}

public sealed class ColumnViewModel
{
    /// <summary>In the character units of an .xlsx file; 8.43 is a spreadsheet's default.</summary>
    public double Width { get; set; } = 8.43;
}
