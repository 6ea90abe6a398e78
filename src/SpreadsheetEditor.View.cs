using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;
using SpreadsheetEditor.Controls.Xlsx;

namespace SpreadsheetEditor.Controls;

// The formula bar above the sheet grid, the sheet tabs below it, and opening an .xlsx file.
public partial class SpreadsheetEditor
{
    private const int InitialRowCount = 100;
    private const int InitialColumnCount = 26;

    private readonly List<SpreadsheetViewModel> sheets = [];
    // Sheets whose full data has not arrived yet: placeholders, previews and failed ones.
    private readonly HashSet<SpreadsheetViewModel> loadingSheets = [];
    private readonly Dictionary<SpreadsheetViewModel, HashSet<string>> sheetDependencies = [];
    private readonly HashSet<SpreadsheetViewModel> pendingUserRecalculations = [];
    private readonly HashSet<SpreadsheetViewModel> deferredEditRecalculations = [];
    private readonly Dictionary<SpreadsheetViewModel, CancellationTokenSource> editRecalculationDelays = [];
    // A sheet's index in the opened file, which the sets below hold.
    private readonly Dictionary<SpreadsheetViewModel, int> stagedSheetIndexes = [];
    private readonly HashSet<int> previewedSheetIndexes = [];
    private readonly HashSet<int> activeSheetLoadIndexes = [];
    private readonly HashSet<int> failedSheetLoadIndexes = [];
    private int? pendingSheetActivationIndex;
    private int workbookLoadGeneration;
    private CancellationTokenSource? workbookLoadCancellation;
    private byte[]? stagedWorkbookBytes;
    private IReadOnlyList<XlsxSheetMetadata>? stagedSheetMetadata;
    private XlsxWorkbookReader? stagedWorkbookReader;
    private SpreadsheetViewModel? formulaBarEditSheet;
    private bool recalculatingWorkbookDependencies;
    private SpreadsheetViewModel vm = new();
    private readonly TextBox formulaBar = new();
    private readonly WrapPanel tabs = new();

    public SpreadsheetEditor()
    {
        Grid.CellSelected += SetActiveCell;
        Grid.EditEnded += () => CompleteDeferredEditRecalculation(vm);
        formulaBar.GotFocus += (_, _) => formulaBarEditSheet = vm;
        formulaBar.LostFocus += (_, _) =>
        {
            if (formulaBarEditSheet is { } sheet) CompleteDeferredEditRecalculation(sheet);
        };
        formulaBar.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !formulaBar.IsReadOnly) vm.EditCell(vm.ActiveCell, formulaBar.Text ?? "");
        };
        DockPanel.SetDock(formulaBar, Dock.Top);
        DockPanel.SetDock(tabs, Dock.Bottom);
        Content = new DockPanel { Children = { formulaBar, tabs, Grid } };
        NewSheet(InitialRowCount, InitialColumnCount);
    }

    /// <summary>Raised on each edit the user makes.</summary>
    public event EventHandler? ContentChanged;

    // The name hides Avalonia's Grid inside this class.
    private SheetGrid Grid { get; } = new();

    /// <summary>
    /// Opens an .xlsx file: the first sheet shows its visible part at once, then whole; any other
    /// loads when its tab is selected. Bytes that are no .xlsx file throw.
    /// </summary>
    public async Task LoadXlsxAsync(Stream stream)
    {
        CancelWorkbookLoad();
        var generation = workbookLoadGeneration;
        var (rows, columns) = Grid.SuggestedPreviewSize();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        var bytes = buffer.ToArray();
        var (preview, staged) = await Task.Run(() =>
        {
            var preview = XlsxFile.ReadWorkbookPreview(bytes, rows, columns);
            return (preview, PreparePreviewWorkbook(preview));
        });
        // A newer load, or a workbook loaded meanwhile, replaces this one.
        if (generation != workbookLoadGeneration) return;
        workbookLoadCancellation = new CancellationTokenSource();
        stagedWorkbookBytes = bytes;
        stagedSheetMetadata = preview.Sheets;
        stagedWorkbookReader = new XlsxWorkbookReader(bytes, preview.Sheets);
        LoadStagedWorkbook(staged);
        StartStagedSheetLoad(sheets[0], generation, workbookLoadCancellation.Token);
    }

    private Dictionary<CellAddress, string> GetCellData() =>
        vm.Cells.Where(cell => cell.Value.Text.Length > 0).ToDictionary(cell => cell.Key, cell => cell.Value.Text);

    private void NewSheet(int rows, int columns)
    {
        var sheet = new SpreadsheetViewModel { Name = "Sheet1" };
        sheet.Initialize(rows, columns);
        LoadPreparedWorkbook([sheet]);
    }

    // Runs on a worker thread, on a sheet that nothing shows yet.
    private static void ApplySheetData(SpreadsheetViewModel sheet, SheetData data)
    {
        // At least a new sheet's size, so that there is room to type beside the data.
        sheet.Initialize(Math.Max(data.RowCount, InitialRowCount), Math.Max(data.ColumnCount, InitialColumnCount));
        foreach (var (address, text) in data.Cells) sheet.GetCell(address).Text = text;
        foreach (var (name, reference) in data.Names) sheet.Names[name] = reference;
        sheet.Merges.AddRange(data.Merges);
        sheet.DataBars.AddRange(data.DataBars);
        foreach (var (column, width) in sheet.Columns.Zip(data.ColumnWidths)) column.Width = width;
        sheet.TabColor = data.TabColor;
    }

    private void SelectSheet(int index)
    {
        ActivateSheet(index);
        // Selecting a sheet still loading starts its load; a failed one is tried again.
        if (loadingSheets.Contains(vm) && workbookLoadCancellation is { } cancellation)
        {
            pendingSheetActivationIndex = stagedSheetIndexes[vm];
            StartStagedSheetLoad(vm, workbookLoadGeneration, cancellation.Token);
        }
        RebuildTabs();
    }

    private void ActivateSheet(int index)
    {
        DetachActiveCell();
        pendingSheetActivationIndex = null;
        vm = sheets[index];
        DataContext = vm;
        Grid.Sheet = vm;
        SetActiveCell(vm.ActiveCell);
        HookSheet();
        ApplyReadOnly(false);
    }

    private void RebuildTabs()
    {
        tabs.Children.Clear();
        for (var index = 0; index < sheets.Count; index++)
        {
            var sheet = sheets[index];
            var fileIndex = stagedSheetIndexes.GetValueOrDefault(sheet, -1);
            var state = activeSheetLoadIndexes.Contains(fileIndex) ? " (loading)"
                : failedSheetLoadIndexes.Contains(fileIndex) ? " (failed)" : "";
            var tab = new Button { Content = sheet.Name + state, FontWeight = sheet == vm ? FontWeight.Bold : FontWeight.Normal };
            if (sheet.TabColor is { } color) tab.Background = new SolidColorBrush(color);
            var tabIndex = index;
            tab.Click += (_, _) => SelectSheet(tabIndex);
            tabs.Children.Add(tab);
        }
    }

    private void SetActiveCell(CellAddress address)
    {
        vm.ActiveCell = address;
        OnSheetChanged(this, EventArgs.Empty);
    }

    // While a sheet is shown, its changes redraw the grid and keep the formula bar on the active cell.
    private void HookSheet() => vm.Changed += OnSheetChanged;

    private void DetachActiveCell() => vm.Changed -= OnSheetChanged;

    private void OnSheetChanged(object? sender, EventArgs e)
    {
        Grid.InvalidateVisual();
        // The bar is left alone while the user types in it.
        if (!formulaBar.IsFocused) formulaBar.Text = vm.GetCell(vm.ActiveCell).Text;
    }

    // A sheet still loading is replaced whole when its data arrives, so an edit to it would be lost.
    private void ApplyReadOnly(bool readOnly)
    {
        var locked = readOnly || loadingSheets.Contains(vm);
        Grid.IsReadOnly = locked;
        formulaBar.IsReadOnly = locked;
    }
}
