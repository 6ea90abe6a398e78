using System.Collections.Generic;
using System.Threading;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using SpreadsheetEditor.Controls.Formulas;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;
using Xunit;

namespace SpreadsheetEditor.Tests;

public class FormulaTests
{
    [AvaloniaFact]
    public void A_sheet_follows_an_edit_of_the_sheet_it_reads_after_the_pause_and_not_while_the_edit_is_open()
    {
        var host = new Host();
        host.Editor.LoadWorkbook([("Sheet1", new SheetData(2, 2) { Cells = { [new(0, 0)] = "1" } }), ("Sheet2", new SheetData(2, 2))]);
        host.SelectTab(1);
        var sheet2 = host.Sheet;
        host.ClickCell(0, 0);
        host.Type("=Sheet1!A1*3", PhysicalKey.Enter);
        Assert.Equal(3, sheet2.EvaluateCell(new(0, 0))!.Number);
        PassThePause();

        host.SelectTab(0);
        host.ClickCell(0, 0);
        host.Type("2", PhysicalKey.Enter);
        Assert.Equal(3, sheet2.EvaluateCell(new(0, 0))!.Number);
        PassThePause();
        Assert.Equal(6, sheet2.EvaluateCell(new(0, 0))!.Number);

        host.FormulaBar.Focus();
        host.FormulaBar.Text = "";
        host.Type("5", PhysicalKey.Enter);
        PassThePause();
        Assert.Equal(6, sheet2.EvaluateCell(new(0, 0))!.Number);
        host.Grid.Focus();
        Host.WaitUntil(() => sheet2.EvaluateCell(new(0, 0))!.Number == 15);
    }

    [Fact]
    public void Arithmetic_follows_precedence_and_unary_minus_and_SUM_skips_text()
    {
        var sheet = Sheet("2", "3", "text", "=-A1+B1*4", "=(A1+B1)*-2", "=SUM(A1:C1, 5)", "=$A$1/ 4");
        Assert.Equal([10, -10, 10, 0.5], [Value(sheet, 3), Value(sheet, 4), Value(sheet, 5), Value(sheet, 6)]);
    }

    [Fact]
    public void Errors_are_division_by_zero_text_in_arithmetic_what_does_not_parse_and_circular_references()
    {
        var sheet = Sheet("text", "=1/0", "=A1*2", "=1+", "=SUM(A1:B1)", "=G1", "=F1", "=B1+1");
        Assert.Equal(["#DIV/0!", "#VALUE!", "#VALUE!", "#DIV/0!", "#REF!", "#DIV/0!"],
            [Text(sheet, 1), Text(sheet, 2), Text(sheet, 3), Text(sheet, 4), Text(sheet, 5), Text(sheet, 7)]);
    }

    [Fact]
    public void Other_sheets_are_read_through_the_resolver_and_a_null_answer_is_not_kept()
    {
        var sheet = Sheet("='Q1 Sales'!B2*2", "=Data!A1+SUM(Data!A1:A2)", "=Sheet1!A1");
        var cells = new Dictionary<(string, CellAddress), CellValue> { [("Q1 Sales", new(1, 1))] = new(4) };
        sheet.SetWorkbookCellResolver((name, address) => cells.GetValueOrDefault((name, address)));
        Assert.Equal(["Data", "Q1 Sales"], new SortedSet<string>(sheet.ReferencedSheetNames()));
        Assert.Equal(8, Value(sheet, 0));
        Assert.Null(sheet.EvaluateCell(new(0, 1)));

        cells[("Data", new(0, 0))] = new(1);
        cells[("Data", new(1, 0))] = new(2);
        Assert.Equal(4, Value(sheet, 1));
    }

    private static void PassThePause()
    {
        Thread.Sleep(400);
        Dispatcher.UIThread.RunJobs();
    }

    // One row of cells, A1 first.
    private static SpreadsheetViewModel Sheet(params string[] texts)
    {
        var sheet = new SpreadsheetViewModel();
        sheet.Initialize(1, texts.Length);
        for (var column = 0; column < texts.Length; column++) sheet.GetCell(new(0, column)).Text = texts[column];
        return sheet;
    }

    private static double Value(SpreadsheetViewModel sheet, int column) => sheet.EvaluateCell(new(0, column))!.Number;

    private static string Text(SpreadsheetViewModel sheet, int column) => sheet.EvaluateCell(new(0, column))!.ToString();
}
