/*
 * Checks through Host how LoadWorkbook names sheets and handles an empty list, and that a grid
 * edit reaches the sheet and formula bar while Escape drops one.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using SpreadsheetEditor.Controls.Models;
using Xunit;

namespace SpreadsheetEditor.Tests;

public class WorkbookTests
{
    [AvaloniaFact]
    public void LoadWorkbook_names_sheets_uniquely_and_an_empty_list_gives_one_blank_sheet()
    {
        var host = new Host();
        var data = new SheetData(2, 2) { Cells = { [new(1, 1)] = "x" }, ColumnWidths = { 20 } };
        // Expected tabs: the second name gets 2 and the third gets 3, even though "data" differs
        // only in case. The blank name becomes "Sheet".
        host.Editor.LoadWorkbook([("Data", data), ("data", data), ("Data", data), (" ", data)]);

        Assert.Equal(["Data", "data2", "Data3", "Sheet"], host.Tabs);
        host.SelectTab(2);
        // The third tab keeps the shared data: x in B2 and a first column 20 wide.
        Assert.Equal(("Data3", "x", 20.0), (host.Sheet.Name, host.Sheet.GetCell(new(1, 1)).Text, host.Sheet.Columns[0].Width));

        host.Editor.LoadWorkbook([]);
        Assert.Equal(["Sheet1"], host.Tabs);
        // An empty list gives one blank Sheet1 of 100 rows and 26 columns.
        Assert.Equal((100, 26), (host.Sheet.RowCount, host.Sheet.ColumnCount));
        Assert.DoesNotContain(host.Sheet.Cells.Values, cell => cell.Text != "");
    }

    [AvaloniaFact]
    public void A_grid_edit_reaches_the_sheet_and_Escape_cancels_one()
    {
        var host = new Host();
        host.Editor.LoadSheet(new SheetData(3, 3));
        host.ClickCell(1, 1);
        host.Type("42", PhysicalKey.Enter);
        Assert.Equal("42", host.Sheet.GetCell(new(1, 1)).Text);
        Assert.Equal("42", host.FormulaBar.Text);

        // Typing 7 and pressing Escape leaves B2 at 42.
        host.Type("7", PhysicalKey.Escape);
        Assert.Equal("42", host.Sheet.GetCell(new(1, 1)).Text);
    }
}
