/*
 * Checks formula evaluation in SpreadsheetViewModel three ways. The first test edits cells through
 * Host and watches another sheet recalculate. The other tests build a one-row sheet with the Sheet
 * helper and call EvaluateCell directly, once for arithmetic, SUM and error results, and once for
 * cells of other sheets supplied by a resolver callback.
 */
using System.Collections.Generic;
using System.Linq;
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
        // Sheet1 starts with 1 in A1, so the Sheet2 formula entered below evaluates to 1*3 = 3.
        host.Editor.LoadWorkbook([("Sheet1", new SheetData(2, 2) { Cells = { [new(0, 0)] = "1" } }), ("Sheet2", new SheetData(2, 2))]);
        host.SelectTab(1);
        var sheet2 = host.Sheet;
        // Reads Sheet2's A1 again on each call, so the waits below see the value change.
        double A1() => sheet2.EvaluateCell(new(0, 0))!.Number;
        host.ClickCell(0, 0);
        host.Type("=Sheet1!A1*3", PhysicalKey.Enter);
        Assert.Equal(3, A1());
        var recalculated = false;
        // Waits for sheet2 to raise Changed before Sheet1 is edited.
        sheet2.Changed += (_, _) => recalculated = true;
        Host.WaitUntil(() => recalculated);

        host.SelectTab(0);
        host.ClickCell(0, 0);
        host.Type("2", PhysicalKey.Enter);
        // Right after the edit Sheet2 still shows 3; the new value 2*3 = 6 only arrives later.
        Assert.Equal(3, A1());
        Host.WaitUntil(() => A1() == 6);

        host.FormulaBar.Focus();
        host.FormulaBar.Text = "";
        host.Type("5", PhysicalKey.Enter);
        // The formula bar still has focus, so after 400 ms and the queued jobs Sheet2 must still
        // read 6.
        Thread.Sleep(400);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(6, A1());
        // Once focus leaves the formula bar, the 5 reaches Sheet2 as 5*3 = 15.
        host.Grid.Focus();
        Host.WaitUntil(() => A1() == 15);
    }

    [Fact]
    public void Arithmetic_follows_precedence_SUM_skips_text_and_errors_are_kept_apart()
    {
        // Results start at D1: -2+3*4 = 10, (2+3)*-2 = -10, SUM of 2, 3 and 5 skips the text to
        // give 10, and 2/4 = 0.5. K1 takes H1's #DIV/0! through its range. L1 and M1 refer to each
        // other and both give #REF!.
        var sheet = Sheet("2", "3", "text", "=-A1+B1*4", "=(A1+B1)*-2", "=SUM(A1:C1, 5)", "=$A$1/ 4",
            "=1/0", "=C1*2", "=1+", "=SUM(A1:H1)", "=M1", "=L1", "=H1+1");
        Assert.Equal(["10", "-10", "10", "0.5", "#DIV/0!", "#VALUE!", "#VALUE!", "#DIV/0!", "#REF!", "#REF!", "#DIV/0!"],
            Enumerable.Range(3, 11).Select(column => sheet.EvaluateCell(new(0, column))!.ToString()));
    }

    [Fact]
    public void Other_sheets_are_read_through_the_resolver_and_a_null_answer_is_not_kept()
    {
        var sheet = Sheet("='Q1 Sales'!B2*2", "=Data!A1+SUM(Data!A1:A2)", "=Sheet1!A1");
        var cells = new Dictionary<(string, CellAddress), CellValue> { [("Q1 Sales", new(1, 1))] = new(4) };
        // GetValueOrDefault answers null for any cell not in the dictionary.
        sheet.SetWorkbookCellResolver((name, address) => cells.GetValueOrDefault((name, address)));
        // The Sheet1 reference in C1 is not among the listed names.
        Assert.Equal(["Data", "Q1 Sales"], new SortedSet<string>(sheet.ReferencedSheetNames()));
        Assert.Equal(8, sheet.EvaluateCell(new(0, 0))!.Number);
        // The Data cells are still unknown, so B1 has no value.
        Assert.Null(sheet.EvaluateCell(new(0, 1)));

        cells[("Data", new(0, 0))] = new(1);
        cells[("Data", new(1, 0))] = new(2);
        // After the resolver learns the Data cells, B1 gives 1 + SUM(1, 2) = 4, so the earlier
        // null was not kept.
        Assert.Equal(4, sheet.EvaluateCell(new(0, 1))!.Number);
    }

    // One row of cells, A1 first.
    private static SpreadsheetViewModel Sheet(params string[] texts)
    {
        var sheet = new SpreadsheetViewModel();
        sheet.Initialize(1, texts.Length);
        for (var column = 0; column < texts.Length; column++) sheet.GetCell(new(0, column)).Text = texts[column];
        return sheet;
    }
}
