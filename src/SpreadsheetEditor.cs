/*
 * Loads workbooks into sheet view models, loads worksheets of a staged xlsx workbook lazily, and
 * keeps formulas that reference other sheets recalculated. LoadWorkbook gives sheets unique names
 * and installs fully built view models. The staged path installs placeholder sheets, and
 * LoadStagedSheetAsync then reads a preview and the full worksheet off the UI thread. Each result
 * is swapped in through ReplaceStagedSheet on the dispatcher, guarded by workbookLoadGeneration so
 * results from a superseded load are dropped. Edits go through RequestUserEditRecalculation, which
 * waits for a typing pause, defers while editing, or queues the sheet until the sheets it
 * references have loaded. RecalculateWorkbookFrom then walks sheetDependencies outward from the
 * changed sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using ClosedXML.Excel;
using CellValue = SpreadsheetEditor.Controls.Formulas.CellValue;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;
using SpreadsheetEditor.Controls.Xlsx;
using CellAddress = SpreadsheetEditor.Controls.Models.CellAddress;

namespace SpreadsheetEditor.Controls;

public partial class SpreadsheetEditor : UserControl
{
    /// <summary>
    /// Writes the active view model vm: its names, merges, data bars, tab colour and column widths,
    /// with the widths listed in column order.
    /// </summary>
    public void SaveXlsx(Stream stream) => XlsxFile.Write(stream, GetCellData(), vm.Names, vm.Merges, vm.Name,
        vm.DataBars, Grid.BuildChartWriteData(vm.Name), vm.Columns.Select(c => c.Width).ToList(), vm.TabColor);

    /// <summary>
    /// A single sheet is loaded as a one-sheet workbook named "Sheet1".
    /// </summary>
    public void LoadSheet(SheetData sheet) => LoadWorkbook([("Sheet1", sheet)]);

    public void LoadWorkbook(IReadOnlyList<(string Name, SheetData Data)> sheets)
    {
        // Bumping the load generation first makes callbacks still running from an earlier staged
        // load discard their results. An empty list falls back to a blank sheet of the initial
        // size.
        CancelWorkbookLoad();
        if (sheets.Count == 0) { NewSheet(InitialRowCount, InitialColumnCount); return; }
        LoadPreparedWorkbook(PrepareWorkbook(sheets));
    }

    private static List<SpreadsheetViewModel> PrepareWorkbook(
        IReadOnlyList<(string Name, SheetData Data)> sheets)
    {
        // Names are compared case-insensitively. Inputs "Sales", "sales" and " " become "Sales",
        // "sales2" and "Sheet", because "sales" collides with "Sales" and gets suffix 2.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var prepared = new List<SpreadsheetViewModel>(sheets.Count);
        foreach (var (inputName, data) in sheets)
        {
            var baseName = string.IsNullOrWhiteSpace(inputName) ? "Sheet" : inputName.Trim();
            var unique = baseName;
            // Suffixes are tried from 2 upward until HashSet.Add succeeds, so a third "Sales"
            // becomes "Sales3".
            for (var duplicate = 2; !names.Add(unique); duplicate++) unique = $"{baseName}{duplicate}";
            prepared.Add(PrepareSheet(unique, data));
        }
        return prepared;
    }

    /// <summary>
    /// Every sheet here is fully loaded, so dependencies are recorded immediately rather than when
    /// a staged load completes.
    /// </summary>
    private void LoadPreparedWorkbook(IReadOnlyList<SpreadsheetViewModel> prepared)
    {
        DetachActiveCell();
        loadingSheets.Clear();
        sheetDependencies.Clear();
        pendingUserRecalculations.Clear();
        sheets.Clear();
        foreach (var sheet in prepared)
        {
            sheets.Add(sheet);
            ConfigureWorkbookFormulaResolution(sheet);
            sheetDependencies[sheet] = new HashSet<string>(
                sheet.ReferencedSheetNames(),
                StringComparer.OrdinalIgnoreCase);
        }
        // Activation happens only after every sheet and its dependency set are registered, so the
        // first sheet can resolve references to later sheets.
        ActivateSheet(0);
        RebuildTabs();
    }

    private static SpreadsheetViewModel PrepareSheet(string name, SheetData data)
    {
        var sheet = new SpreadsheetViewModel { Name = name };
        ApplySheetData(sheet, data);
        return sheet;
    }

    /// <summary>
    /// Only the first sheet gets real content, taken from the preview's FirstSheet. Every other tab
    /// is a 1x1 placeholder that keeps its tab colour and uses the same unique naming as
    /// PrepareWorkbook.
    /// </summary>
    private static List<SpreadsheetViewModel> PreparePreviewWorkbook(XlsxWorkbookPreview preview)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var prepared = new List<SpreadsheetViewModel>(preview.Sheets.Count);
        for (var sheetIndex = 0; sheetIndex < preview.Sheets.Count; sheetIndex++)
        {
            var sheetPreview = preview.Sheets[sheetIndex];
            var baseName = string.IsNullOrWhiteSpace(sheetPreview.Name) ? "Sheet" : sheetPreview.Name.Trim();
            var name = baseName;
            for (var duplicate = 2; !names.Add(name); duplicate++) name = $"{baseName}{duplicate}";
            if (sheetIndex == 0)
            {
                prepared.Add(PrepareSheet(name, preview.FirstSheet));
                continue;
            }
            var placeholder = new SpreadsheetViewModel { Name = name };
            placeholder.Initialize(1, 1);
            // MarkStagedSheetLoadFailed compares against this exact text, so both strings must
            // stay identical.
            placeholder.GetCell(new CellAddress(0, 0)).Text = "Select this tab to load the worksheet";
            placeholder.TabColor = sheetPreview.TabColor;
            prepared.Add(placeholder);
        }
        return prepared;
    }

    /// <summary>
    /// Every staged sheet starts in loadingSheets, including sheet 0, which holds only a preview.
    /// ResolveWorkbookCell therefore returns null for all of them until their full data arrives.
    /// Index 0 is marked as previewed so its later load goes straight to the full read.
    /// </summary>
    private void LoadStagedWorkbook(IReadOnlyList<SpreadsheetViewModel> staged)
    {
        DetachActiveCell();
        sheets.Clear();
        loadingSheets.Clear();
        stagedSheetIndexes.Clear();
        previewedSheetIndexes.Clear();
        activeSheetLoadIndexes.Clear();
        failedSheetLoadIndexes.Clear();
        sheetDependencies.Clear();
        pendingUserRecalculations.Clear();
        pendingSheetActivationIndex = null;
        for (var sheetIndex = 0; sheetIndex < staged.Count; sheetIndex++)
        {
            var sheet = staged[sheetIndex];
            sheets.Add(sheet);
            loadingSheets.Add(sheet);
            // Maps each view model to its worksheet position in the staged file, which is how
            // later loads find the worksheet to read.
            stagedSheetIndexes[sheet] = sheetIndex;
            ConfigureWorkbookFormulaResolution(sheet);
        }
        previewedSheetIndexes.Add(0);
        ActivateSheet(0);
        RebuildTabs();
    }

    /// <summary>
    /// Returns without doing anything when the generation is stale, the sheet is already loaded or
    /// not staged, or a load for the same index is already running (HashSet.Add returns false). A
    /// previous failure is cleared so selecting the tab again retries.
    /// </summary>
    private void StartStagedSheetLoad(
        SpreadsheetViewModel sheet,
        int generation,
        CancellationToken cancellationToken,
        bool requireActive = true)
    {
        if (generation != workbookLoadGeneration || !loadingSheets.Contains(sheet) ||
            !stagedSheetIndexes.TryGetValue(sheet, out var sheetIndex) ||
            !activeSheetLoadIndexes.Add(sheetIndex))
            return;
        failedSheetLoadIndexes.Remove(sheetIndex);
        var (previewRows, previewColumns) = Grid.SuggestedPreviewSize();
        RebuildTabs();
        // The task is not awaited; LoadStagedSheetAsync reports its own outcome through the
        // dispatcher.
        _ = LoadStagedSheetAsync(
            sheet,
            sheetIndex,
            previewRows,
            previewColumns,
            generation,
            cancellationToken,
            requireActive);
    }

    private async Task LoadStagedSheetAsync(
        SpreadsheetViewModel target,
        int sheetIndex,
        int previewRows,
        int previewColumns,
        int generation,
        CancellationToken cancellationToken,
        bool requireActive)
    {
        // Tracks whichever view model currently occupies the slot, because applying the preview
        // replaces the placeholder.
        var current = target;
        try
        {
            // These throws end in the general catch below, which marks the sheet as failed.
            var bytes = stagedWorkbookBytes ?? throw new InvalidOperationException("The staged workbook is unavailable.");
            var metadata = stagedSheetMetadata ?? throw new InvalidOperationException("The staged workbook metadata is unavailable.");
            var reader = stagedWorkbookReader ?? throw new InvalidOperationException("The staged workbook reader is unavailable.");
            if (sheetIndex < 0 || sheetIndex >= metadata.Count)
                throw new ArgumentOutOfRangeException(nameof(sheetIndex));
            if (!previewedSheetIndexes.Contains(sheetIndex))
            {
                var previewName = current.Name;
                var preview = await Task.Run(
                    () => PrepareSheet(
                        previewName,
                        XlsxFile.ReadWorksheetPreview(
                            bytes,
                            metadata[sheetIndex],
                            previewRows,
                            previewColumns,
                            cancellationToken)),
                    cancellationToken);
                // ReplaceStagedSheet returns null when the load generation changed or the slot was
                // replaced in the meantime, which ends this load.
                var previewApplied = await Dispatcher.UIThread.InvokeAsync(
                    () => ReplaceStagedSheet(
                        generation,
                        sheetIndex,
                        current,
                        preview,
                        completed: false),
                    DispatcherPriority.Background);
                if (previewApplied is null) return;
                current = previewApplied;
            }
            // Waiting 150 ms and then checking that the active sheet vm still maps to this index
            // avoids full reads while the user flips quickly through tabs. Loads started for
            // dependencies pass requireActive false and skip this check.
            if (requireActive)
            {
                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
                // After ConfigureAwait(false) the code may be off the UI thread, so the check on
                // vm goes through the dispatcher.
                var stillActive = await Dispatcher.UIThread.InvokeAsync(
                    () => stagedSheetIndexes.TryGetValue(vm, out var activeIndex) && activeIndex == sheetIndex,
                    DispatcherPriority.Background);
                if (!stillActive) return;
            }

            var fullData = await reader.ReadWorksheetAsync(sheetIndex, cancellationToken).ConfigureAwait(false);
            var loadedName = current.Name;
            // The sheet and its referenced-sheet names are both computed off the UI thread, so the
            // dispatcher callback only swaps references.
            var completedSheet = await Task.Run(() =>
            {
                var completed = PrepareSheet(loadedName, fullData);
                return (
                    Sheet: completed,
                    Dependencies: new HashSet<string>(
                        completed.ReferencedSheetNames(),
                        StringComparer.OrdinalIgnoreCase));
            }, cancellationToken).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(
                () => ReplaceStagedSheet(
                    generation,
                    sheetIndex,
                    current,
                    completedSheet.Sheet,
                    completed: true,
                    dependencies: completedSheet.Dependencies,
                    cancellationToken: cancellationToken),
                DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            // Cancellation also reaches here from the 150 ms delay. MarkStagedSheetLoadFailed
            // ignores the call if a newer load has started.
            await Dispatcher.UIThread.InvokeAsync(
                () => MarkStagedSheetLoadFailed(
                    generation,
                    sheetIndex,
                    "Worksheet loading canceled"),
                DispatcherPriority.Background);
        }
        catch
        {
            await Dispatcher.UIThread.InvokeAsync(
                () => MarkStagedSheetLoadFailed(
                    generation,
                    sheetIndex,
                    "Worksheet could not be loaded"),
                DispatcherPriority.Background);
        }
        finally
        {
            // Frees the index so StartStagedSheetLoad can run again for it. When the generation
            // changed, CancelWorkbookLoad has already cleared the set.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (generation == workbookLoadGeneration)
                {
                    activeSheetLoadIndexes.Remove(sheetIndex);
                    RebuildTabs();
                }
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Swaps a staged slot's view model for a preview (completed false) or for the full sheet
    /// (completed true) and moves all per-sheet bookkeeping from target to replacement. Returns
    /// null without changes when the request is stale.
    /// </summary>
    private SpreadsheetViewModel? ReplaceStagedSheet(
        int generation,
        int sheetIndex,
        SpreadsheetViewModel target,
        SpreadsheetViewModel replacement,
        bool completed,
        IReadOnlySet<string>? dependencies = null,
        CancellationToken cancellationToken = default)
    {
        if (generation != workbookLoadGeneration ||
            !stagedSheetIndexes.TryGetValue(target, out var currentIndex) ||
            currentIndex != sheetIndex)
            return null;
        var tabIndex = sheets.IndexOf(target);
        if (tabIndex < 0) return null;
        // The replacement keeps the tab's name. It takes the old tab colour only when it has none
        // of its own.
        replacement.Name = target.Name;
        replacement.TabColor ??= target.TabColor;
        ConfigureWorkbookFormulaResolution(replacement);
        // Both flags are read before the swap, because it changes what vm and
        // pendingSheetActivationIndex refer to.
        var activeTarget = target == vm;
        var activePending = !completed && pendingSheetActivationIndex == sheetIndex;
        var activeCell = target.ActiveCell;
        sheets[tabIndex] = replacement;
        stagedSheetIndexes.Remove(target);
        stagedSheetIndexes[replacement] = sheetIndex;
        sheetDependencies.Remove(target);
        if (pendingUserRecalculations.Remove(target)) pendingUserRecalculations.Add(replacement);
        loadingSheets.Remove(target);
        if (completed)
        {
            failedSheetLoadIndexes.Remove(sheetIndex);
            sheetDependencies[replacement] = new HashSet<string>(
                dependencies ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // A preview is still incomplete, so it stays in loadingSheets and its index is marked
            // as previewed.
            loadingSheets.Add(replacement);
            previewedSheetIndexes.Add(sheetIndex);
        }
        if (activeTarget || activePending)
        {
            if (activePending) pendingSheetActivationIndex = null;
            DetachActiveCell();
            vm = replacement;
            DataContext = replacement;
            Grid.Sheet = replacement;
            // The old active cell is clamped into the new bounds. For example, (40, 3) on a sheet
            // of 30 rows and 10 columns becomes (29, 3).
            SetActiveCell(new CellAddress(
                Math.Clamp(activeCell.Row, 0, replacement.RowCount - 1),
                Math.Clamp(activeCell.Column, 0, replacement.ColumnCount - 1)));
            HookSheet();
            ApplyReadOnly(false);
        }
        RebuildTabs();
        // A completed sheet may be the last missing dependency of sheets that are waiting to
        // recalculate.
        if (completed) TryRunPendingUserRecalculations();
        // Once no sheet is still loading, the staged bytes, metadata, reader and cancellation
        // source are released.
        if (completed && loadingSheets.Count == 0)
        {
            stagedWorkbookBytes = null;
            stagedSheetMetadata = null;
            stagedWorkbookReader?.DisposeWhenIdle();
            stagedWorkbookReader = null;
            workbookLoadCancellation?.Dispose();
            workbookLoadCancellation = null;
        }
        return replacement;
    }

    /// <summary>
    /// Every sheet, including previews and replacements, gets the workbook resolver and the edit
    /// gate, so cross-sheet references and edits route through this control.
    /// </summary>
    private void ConfigureWorkbookFormulaResolution(SpreadsheetViewModel sheet)
    {
        sheet.SetWorkbookCellResolver(ResolveWorkbookCell);
        sheet.SetEditRecalculationGate(() => RequestUserEditRecalculation(sheet));
    }

    /// <summary>
    /// Called by the sheet after a user edit. It recalculates after a 300 ms pause, defers while
    /// the cell is still being edited, or queues the sheet until the sheets it references have
    /// loaded. It always returns false.
    /// </summary>
    private bool RequestUserEditRecalculation(SpreadsheetViewModel sheet)
    {
        // The edit may have added or dropped a reference to another sheet.
        sheetDependencies[sheet] = new HashSet<string>(sheet.ReferencedSheetNames(), StringComparer.OrdinalIgnoreCase);
        // Only the most recent edit's timer survives, so a burst of keystrokes produces one
        // recalculation.
        CancelScheduledEditRecalculation(sheet);
        if (IsActivelyEditing(sheet))
        {
            deferredEditRecalculations.Add(sheet);
        }
        else if (AreDependenciesReady(sheet))
        {
            var delay = new CancellationTokenSource();
            editRecalculationDelays[sheet] = delay;
            // The generation is captured so a workbook load that starts during the pause drops
            // this recalculation.
            _ = RecalculateAfterTypingPauseAsync(sheet, delay, workbookLoadGeneration);
        }
        else QueuePendingUserRecalculation(sheet);
        ContentChanged?.Invoke(this, EventArgs.Empty);
        return false;
    }

    /// <summary>
    /// A sheet counts as being edited only if it is the active sheet and either the in-grid editor
    /// or the formula bar editing this sheet has focus.
    /// </summary>
    private bool IsActivelyEditing(SpreadsheetViewModel sheet) =>
        sheet == vm && (Grid.IsEditing || formulaBarEditSheet == sheet && formulaBar.IsFocused);

    /// <summary>
    /// The check is repeated in a later Background dispatcher pass. A sheet that is still being
    /// edited by then stays deferred.
    /// </summary>
    private void CompleteDeferredEditRecalculation(SpreadsheetViewModel sheet)
    {
        if (!deferredEditRecalculations.Contains(sheet)) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (!deferredEditRecalculations.Contains(sheet) || IsActivelyEditing(sheet)) return;
            deferredEditRecalculations.Remove(sheet);
            CancelScheduledEditRecalculation(sheet);
            if (AreDependenciesReady(sheet))
                RecalculateWorkbookFrom(sheet.Name, recalculateSource: true, recalculateAll: false);
            else QueuePendingUserRecalculation(sheet);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// While a staged load is in progress, the sheets this one references are loaded immediately,
    /// so the queued recalculation can eventually run.
    /// </summary>
    private void QueuePendingUserRecalculation(SpreadsheetViewModel sheet)
    {
        pendingUserRecalculations.Add(sheet);
        var cancellation = workbookLoadCancellation;
        if (cancellation is not null)
            QueueReferencedSheetLoads(sheet, workbookLoadGeneration, cancellation.Token);
    }

    private async Task RecalculateAfterTypingPauseAsync(
        SpreadsheetViewModel sheet,
        CancellationTokenSource delay,
        int generation)
    {
        try
        {
            // This is the debounce. Canceling the token from CancelScheduledEditRecalculation ends
            // the wait early.
            await Task.Delay(300, delay.Token).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Proceeds only if this exact token source is still the scheduled one; a newer
                // edit or a workbook load makes it stale.
                if (generation != workbookLoadGeneration || !sheets.Contains(sheet) ||
                    !editRecalculationDelays.TryGetValue(sheet, out var current) ||
                    !ReferenceEquals(current, delay)) return;
                editRecalculationDelays.Remove(sheet);
                delay.Dispose();
                RecalculateWorkbookFrom(sheet.Name, recalculateSource: true, recalculateAll: false);
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke or workbook operation superseded this typing pause.
        }
    }

    private void CancelScheduledEditRecalculation(SpreadsheetViewModel sheet)
    {
        // Remove succeeds only for a scheduled timer, so calling this twice is harmless.
        if (!editRecalculationDelays.Remove(sheet, out var delay)) return;
        delay.Cancel();
        delay.Dispose();
    }

    private void CancelScheduledEditRecalculations()
    {
        foreach (var delay in editRecalculationDelays.Values)
        {
            delay.Cancel();
            delay.Dispose();
        }
        editRecalculationDelays.Clear();
    }

    /// <summary>
    /// Matches sheet names case-insensitively. Returns null for an unknown sheet or one still
    /// loading, so formulas never read placeholder or preview cells.
    /// </summary>
    private CellValue? ResolveWorkbookCell(string sheetName, CellAddress address)
    {
        var sheet = sheets.FirstOrDefault(candidate => candidate.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
        return sheet is not null && !loadingSheets.Contains(sheet) ? sheet.EvaluateCell(address) : null;
    }

    /// <summary>
    /// Starts background loads, without the active-tab wait, for each referenced sheet that is
    /// still loading. Names with no matching sheet are skipped.
    /// </summary>
    private void QueueReferencedSheetLoads(SpreadsheetViewModel source, int generation, CancellationToken cancellationToken)
    {
        if (!sheetDependencies.TryGetValue(source, out var dependencies)) return;
        foreach (var sheetName in dependencies)
        {
            var target = sheets.FirstOrDefault(candidate =>
                candidate.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
            if (target is not null && loadingSheets.Contains(target))
                StartStagedSheetLoad(
                    target,
                    generation,
                    cancellationToken,
                    requireActive: false);
        }
    }

    /// <summary>
    /// Recalculates a breadth-first wave of dependents. For example, if Summary references Data and
    /// Report references Summary, a change to Data recalculates Data, then Summary, then Report.
    /// The flag makes nested calls return immediately.
    /// </summary>
    private void RecalculateWorkbookFrom(string changedSheetName, bool recalculateSource, bool recalculateAll = false)
    {
        if (recalculatingWorkbookDependencies) return;
        recalculatingWorkbookDependencies = true;
        try
        {
            if (recalculateAll)
            {
                // Sheets still loading are skipped because their cells are placeholders or
                // previews.
                foreach (var sheet in sheets.Where(sheet => !loadingSheets.Contains(sheet))) sheet.Recalculate();
                return;
            }
            var visited = new HashSet<SpreadsheetViewModel>();
            var pending = new Queue<string>();
            pending.Enqueue(changedSheetName);
            var changedSheet = sheets.FirstOrDefault(sheet => sheet.Name.Equals(changedSheetName, StringComparison.OrdinalIgnoreCase));
            if (recalculateSource && changedSheet is not null && !loadingSheets.Contains(changedSheet))
            {
                changedSheet.Recalculate();
                // Marking the source as visited keeps it from being recalculated again when a
                // reference cycle leads back to it.
                visited.Add(changedSheet);
            }
            while (pending.Count > 0)
            {
                var currentName = pending.Dequeue();
                foreach (var (sheet, dependencies) in sheetDependencies)
                {
                    if (visited.Contains(sheet) || loadingSheets.Contains(sheet)) continue;
                    if (!dependencies.Contains(currentName)) continue;
                    // A dependent with unloaded references is parked in the pending set and does
                    // not spread the wave further until those sheets arrive.
                    if (!AreDependenciesReady(sheet))
                    {
                        pendingUserRecalculations.Add(sheet);
                        var cancellation = workbookLoadCancellation;
                        if (cancellation is not null)
                            QueueReferencedSheetLoads(sheet, workbookLoadGeneration, cancellation.Token);
                        continue;
                    }
                    sheet.Recalculate();
                    visited.Add(sheet);
                    pending.Enqueue(sheet.Name);
                }
            }
        }
        finally { recalculatingWorkbookDependencies = false; }
    }

    private void TryRunPendingUserRecalculations()
    {
        if (recalculatingWorkbookDependencies) return;
        // The snapshot is needed because RecalculateWorkbookFrom can add sheets to
        // pendingUserRecalculations during the loop.
        foreach (var sheet in pendingUserRecalculations.Where(sheet =>
                     !loadingSheets.Contains(sheet) && AreDependenciesReady(sheet)).ToList())
        {
            pendingUserRecalculations.Remove(sheet);
            CancelScheduledEditRecalculation(sheet);
            RecalculateWorkbookFrom(sheet.Name, recalculateSource: true, recalculateAll: false);
        }
    }

    /// <summary>
    /// A sheet with no recorded dependencies is ready. Otherwise every referenced name must match
    /// an existing sheet that is not loading, so a reference to a missing sheet name keeps the
    /// sheet from being ready.
    /// </summary>
    private bool AreDependenciesReady(SpreadsheetViewModel sheet) =>
        !sheetDependencies.TryGetValue(sheet, out var dependencies) ||
        dependencies.All(sheetName =>
        {
            var target = sheets.FirstOrDefault(candidate =>
                candidate.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
            return target is not null && !loadingSheets.Contains(target);
        });

    /// <summary>
    /// Replaces the placeholder text only if it is still the original prompt, so a preview's real
    /// top-left cell is never overwritten.
    /// </summary>
    private void MarkStagedSheetLoadFailed(int generation, int sheetIndex, string placeholderText)
    {
        if (generation != workbookLoadGeneration) return;
        failedSheetLoadIndexes.Add(sheetIndex);
        // When no sheet has this index, FirstOrDefault yields a default pair with a null Key, and
        // the null-conditional calls skip the cell.
        var target = stagedSheetIndexes.FirstOrDefault(pair => pair.Value == sheetIndex).Key;
        var placeholder = target?.GetCell(new CellAddress(0, 0));
        if (placeholder?.Text == "Select this tab to load the worksheet")
            placeholder.Text = placeholderText;
        ApplyReadOnly(false);
        RebuildTabs();
    }

    /// <summary>
    /// Incrementing the generation first invalidates every outstanding async callback, which all
    /// compare against it before touching state. The remaining lines drop the staged resources and
    /// all per-sheet bookkeeping.
    /// </summary>
    private void CancelWorkbookLoad()
    {
        workbookLoadGeneration++;
        workbookLoadCancellation?.Cancel();
        workbookLoadCancellation?.Dispose();
        workbookLoadCancellation = null;
        stagedWorkbookBytes = null;
        stagedSheetMetadata = null;
        stagedWorkbookReader?.DisposeWhenIdle();
        stagedWorkbookReader = null;
        loadingSheets.Clear();
        stagedSheetIndexes.Clear();
        previewedSheetIndexes.Clear();
        activeSheetLoadIndexes.Clear();
        failedSheetLoadIndexes.Clear();
        sheetDependencies.Clear();
        pendingUserRecalculations.Clear();
        deferredEditRecalculations.Clear();
        formulaBarEditSheet = null;
        pendingSheetActivationIndex = null;
        CancelScheduledEditRecalculations();
    }
}
