using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;

namespace SpreadsheetEditor.Controls;

/// <summary>
/// Draws a sheet's cell values with its column widths and the active cell, scrolls with the wheel
/// (Shift: sideways), selects a cell by click and edits it in place: typing or F2 starts, Enter
/// commits, Escape cancels.
/// </summary>
public sealed class SheetGrid : Control
{
    private const double RowHeight = 22;
    private readonly TextBox editor = new() { IsVisible = false, MinHeight = 0, Padding = new Thickness(3, 0) };
    private SpreadsheetViewModel? sheet;
    private CellAddress editingCell;
    private Rect editingRect;
    private int firstRow;
    private int firstColumn;

    public SheetGrid()
    {
        Focusable = true;
        ClipToBounds = true;
        VisualChildren.Add(editor);
        LogicalChildren.Add(editor);
        // Tunnelling, so that Enter and Escape reach the grid before the cell editor takes them.
        AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);
        editor.LostFocus += (_, _) => EndEdit(commit: true);
    }

    public event Action<CellAddress>? CellSelected;

    public event Action? EditEnded;

    public bool IsEditing { get; private set; }

    public bool IsReadOnly { get; set; }

    /// <summary>The sheet shown, from its top-left cell.</summary>
    public SpreadsheetViewModel? Sheet
    {
        get => sheet;
        set
        {
            sheet = value;
            firstRow = firstColumn = 0;
            InvalidateVisual();
        }
    }

    /// <summary>The rows and columns that fit the visible area at the default column width.</summary>
    public (int rows, int columns) SuggestedPreviewSize() =>
        ((int)Math.Ceiling(Bounds.Height / RowHeight) + 1, (int)(Bounds.Width / PixelWidth(new ColumnViewModel())) + 1);

    /// <summary>Nothing here makes a chart, so there is none to write.</summary>
    public IReadOnlyList<object> BuildChartWriteData(string sheetName) => [];

    public override void Render(DrawingContext context)
    {
        // The fill also makes every point of the grid take clicks.
        context.FillRectangle(Brushes.White, new Rect(Bounds.Size));
        if (sheet is null) return;
        var lines = new Pen(Brushes.LightGray);
        foreach (var (row, column, cell) in VisibleCells())
        {
            context.DrawRectangle(lines, cell);
            // A value that cannot be had yet (another sheet still loading) shows blank.
            if (sheet.EvaluateCell(new CellAddress(row, column)) is not { } value || value.ToString() is not { Length: > 0 } text)
                continue;
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 12, Brushes.Black);
            // Numbers stand to the right, as in a spreadsheet program.
            var x = value.Text is null ? cell.Right - formatted.Width - 3 : cell.X + 3;
            using (context.PushClip(cell)) context.DrawText(formatted, new Point(x, cell.Y + 3));
        }
        if (CellRect(sheet.ActiveCell) is { } active) context.DrawRectangle(new Pen(Brushes.SeaGreen, 2), active);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        editor.Arrange(editingRect);
        return finalSize;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        EndEdit(commit: true);
        Focus();
        var point = e.GetPosition(this);
        foreach (var (row, column, cell) in VisibleCells())
            if (cell.Contains(point)) CellSelected?.Invoke(new CellAddress(row, column));
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        if (sheet is null || IsEditing) return;
        var notches = (int)Math.Round(e.Delta.Y + e.Delta.X);
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.Delta.X != 0)
            firstColumn = Math.Clamp(firstColumn - notches, 0, sheet.ColumnCount - 1);
        else firstRow = Math.Clamp(firstRow - 3 * notches, 0, sheet.RowCount - 1);
        InvalidateVisual();
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        // Typing on a selected cell starts an edit that replaces its text.
        if (!IsEditing && !string.IsNullOrEmpty(e.Text)) e.Handled = BeginEdit(e.Text);
    }

    private void OnKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        if (!IsEditing)
        {
            if (e.Key == Key.F2 && sheet is not null) e.Handled = BeginEdit(sheet.GetCell(sheet.ActiveCell).Text);
            return;
        }
        if (e.Key is not (Key.Enter or Key.Escape)) return;
        EndEdit(commit: e.Key == Key.Enter);
        Focus();
        e.Handled = true;
    }

    private bool BeginEdit(string text)
    {
        if (IsReadOnly || sheet is null || CellRect(sheet.ActiveCell) is not { } cell) return false;
        editingCell = sheet.ActiveCell;
        editingRect = cell;
        IsEditing = true;
        editor.Text = text;
        editor.IsVisible = true;
        InvalidateMeasure();
        editor.Focus();
        editor.CaretIndex = text.Length;
        return true;
    }

    private void EndEdit(bool commit)
    {
        if (!IsEditing) return;
        // Editing ends before the text is set, so that the edit is not held back as one still open.
        IsEditing = false;
        editor.IsVisible = false;
        var text = editor.Text ?? "";
        if (commit && sheet is not null && sheet.GetCell(editingCell).Text != text) sheet.EditCell(editingCell, text);
        EditEnded?.Invoke();
    }

    private IEnumerable<(int Row, int Column, Rect Cell)> VisibleCells()
    {
        for (var (row, y) = (firstRow, 0.0); sheet is not null && row < sheet.RowCount && y < Bounds.Height; row++, y += RowHeight)
        for (var (column, x) = (firstColumn, 0.0); column < sheet.ColumnCount && x < Bounds.Width; column++)
        {
            var width = PixelWidth(sheet.Columns[column]);
            yield return (row, column, new Rect(x, y, width, RowHeight));
            x += width;
        }
    }

    private Rect? CellRect(CellAddress address)
    {
        foreach (var (row, column, cell) in VisibleCells())
            if (row == address.Row && column == address.Column) return cell;
        return null;
    }

    // A spreadsheet program shows a column of width w, in character units, as w * 7 + 5 pixels.
    private static double PixelWidth(ColumnViewModel column) => column.Width * 7 + 5;
}
