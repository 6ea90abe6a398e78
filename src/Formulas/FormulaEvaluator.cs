using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.Formulas;

/// <summary>
/// Evaluates one formula, the text after '=', by recursive descent: numbers, references to this
/// sheet's cells (A1, $A$1) or another's (Data!B2, 'Q1 Sales'!B2), ranges inside SUM(...),
/// + - * /, unary minus and parentheses. read gets a cell (sheet name null: this sheet's) and
/// answers null while it cannot be had.
/// </summary>
internal sealed partial class FormulaEvaluator(string text, Func<string?, CellAddress, CellValue?> read)
{
    private int position;
    // Set once a read answers null; evaluation still goes on, so that every reference is read.
    private bool unavailable;

    /// <summary>The formula's value, or null when a cell it reads cannot be had yet.</summary>
    public static CellValue? Evaluate(string formula, Func<string?, CellAddress, CellValue?> read)
    {
        var evaluator = new FormulaEvaluator(formula, read);
        CellValue value;
        try
        {
            value = evaluator.Expression();
            // Text left over, e.g. "1 2" or a stray ")", means the formula does not parse.
            if (evaluator.Peek() != '\0') throw new FormatException();
        }
        catch (FormatException)
        {
            value = CellValue.Error("#VALUE!");
        }
        return evaluator.unavailable ? null : value;
    }

    // Level 0 adds and subtracts terms; level 1 multiplies and divides what Unary reads.
    private CellValue Expression(int level = 0)
    {
        var value = level == 0 ? Expression(1) : Unary();
        while (Peek() is var operation && (level == 0 ? operation is '+' or '-' : operation is '*' or '/'))
        {
            position++;
            value = Arithmetic(value, level == 0 ? Expression(1) : Unary(), operation);
        }
        return value;
    }

    private CellValue Unary() => Accept('-') ? Arithmetic(new CellValue(0), Unary(), '-') : Primary();

    private CellValue Primary()
    {
        if (Accept('('))
        {
            var value = Expression();
            Expect(')');
            return value;
        }
        if (Match(NumberPattern()) is { } number)
            return new CellValue(double.Parse(number.Value, CultureInfo.InvariantCulture));
        if (Match(SumPattern()) is not null) return Sum();
        // A range stands only inside SUM.
        if (Match(ReferencePattern()) is { } reference && !reference.Groups["lastRow"].Success)
            return Read(SheetName(reference), Address(reference, "column", "row"));
        throw new FormatException();
    }

    private CellValue Sum()
    {
        var values = new List<CellValue>();
        do
        {
            var start = position;
            if (Match(ReferencePattern()) is { } range && range.Groups["lastRow"].Success)
            {
                var first = Address(range, "column", "row");
                var last = Address(range, "lastColumn", "lastRow");
                for (var row = Math.Min(first.Row, last.Row); row <= Math.Max(first.Row, last.Row); row++)
                for (var column = Math.Min(first.Column, last.Column); column <= Math.Max(first.Column, last.Column); column++)
                    values.Add(Read(SheetName(range), new CellAddress(row, column)));
            }
            else
            {
                position = start;
                values.Add(Expression());
            }
        } while (Accept(','));
        Expect(')');
        // Texts and blanks are skipped, as a spreadsheet's SUM does; the first error wins.
        return values.FirstOrDefault(value => value.IsError)
            ?? new CellValue(values.Where(value => value.Text is null).Sum(value => value.Number));
    }

    private CellValue Read(string? sheet, CellAddress address)
    {
        var value = read(sheet, address);
        unavailable |= value is null;
        return value ?? CellValue.Empty;
    }

    private static CellValue Arithmetic(CellValue left, CellValue right, char operation)
    {
        if (left.IsError) return left;
        if (right.IsError) return right;
        // A blank cell counts as 0; any other text has no number.
        if (left.Text is { Length: > 0 } || right.Text is { Length: > 0 }) return CellValue.Error("#VALUE!");
        var (a, b) = (left.Number, right.Number);
        return operation switch
        {
            '+' => new CellValue(a + b),
            '-' => new CellValue(a - b),
            '*' => new CellValue(a * b),
            _ => b == 0 ? CellValue.Error("#DIV/0!") : new CellValue(a / b),
        };
    }

    private static string? SheetName(Match reference) =>
        reference.Groups["sheet"].Success ? reference.Groups["sheet"].Value.Replace("''", "'") : null;

    private static CellAddress Address(Match reference, string columnGroup, string rowGroup)
    {
        var row = int.Parse(reference.Groups[rowGroup].Value, CultureInfo.InvariantCulture);
        if (row == 0) throw new FormatException();
        var column = 0;
        foreach (var letter in reference.Groups[columnGroup].Value.ToUpperInvariant()) column = column * 26 + letter - 'A' + 1;
        return new CellAddress(row - 1, column - 1);
    }

    private char Peek()
    {
        while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
        return position < text.Length ? text[position] : '\0';
    }

    private bool Accept(char expected)
    {
        if (Peek() != expected) return false;
        position++;
        return true;
    }

    private void Expect(char expected)
    {
        if (!Accept(expected)) throw new FormatException();
    }

    private Match? Match(Regex pattern)
    {
        Peek();
        var match = pattern.Match(text, position);
        if (!match.Success) return null;
        position += match.Length;
        return match;
    }

    [GeneratedRegex(@"\G(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?")]
    private static partial Regex NumberPattern();

    [GeneratedRegex(@"\GSUM\s*\(", RegexOptions.IgnoreCase)]
    private static partial Regex SumPattern();

    // A sheet name is quoted when it holds other characters than letters, digits, '_' and '.',
    // a quote inside doubled.
    [GeneratedRegex(@"\G(?:(?:'(?<sheet>(?:[^']|'')+)'|(?<sheet>[^\W\d][\w.]*))!)?\$?(?<column>[A-Za-z]{1,3})\$?(?<row>\d+)(?::\$?(?<lastColumn>[A-Za-z]{1,3})\$?(?<lastRow>\d+))?")]
    private static partial Regex ReferencePattern();
}
