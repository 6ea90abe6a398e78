using System.Globalization;

namespace SpreadsheetEditor.Controls.Formulas;

/// <summary>A cell's or a formula's value: a number when <see cref="Text"/> is null, else a text or an error code.</summary>
public sealed record CellValue(double Number, string? Text = null, bool IsError = false)
{
    public static readonly CellValue Empty = new(0, "");

    public static CellValue Error(string code) => new(0, code, IsError: true);

    /// <summary>Cell text that is a number is a number; other text is text.</summary>
    public static CellValue FromText(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? new CellValue(number)
            : new CellValue(0, text);

    public override string ToString() => Text ?? Number.ToString(CultureInfo.InvariantCulture);
}
