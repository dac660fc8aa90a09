/*
 * Checks a chest's price bounds and category chances, optionally against a drop pool, and reports
 * problems as errors or warnings instead of throwing. EffectiveChances computes the chances that
 * actually apply once categories without candidates are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UltimateCombatArena.Core.Chests;

/// <summary>
/// One immutable finding: a severity, a stable code such as chest.sumNot100, and a readable
/// message.
/// </summary>
public sealed class ValidationIssue
{
    public ValidationIssue(IssueSeverity severity, string code, string message)
    {
        Severity = severity;
        Code = code;
        Message = message;
    }

    public IssueSeverity Severity { get; }
    public string Code { get; }
    public string Message { get; }
    public override string ToString() => $"[{Severity}] {Code}: {Message}";
}

public static class ChestRulesValidator
{
    public const double SumTolerance = 0.01; // процентов

    /// <summary>
    /// Every check runs and adds its own issue, so one rules object can yield several issues.
    /// </summary>
    public static List<ValidationIssue> Validate(ChestRules rules, DropPool pool = null)
    {
        var issues = new List<ValidationIssue>();
        var label = rules.Type + " chest";
        if (!rules.Enabled)
        {
            return issues; // выключенный сундук не валидируется
        }

        if (rules.BaseCost < 0)
        {
            issues.Add(new ValidationIssue(IssueSeverity.Error, "chest.negativeCost", $"{label}: base cost is negative."));
        }

        if (rules.MaxCost > 0 && rules.MinCost > rules.MaxCost)
        {
            issues.Add(new ValidationIssue(IssueSeverity.Error, "chest.minAboveMax", $"{label}: minimum cost is above maximum cost."));
        }

        foreach (var kv in rules.CategoryWeights)
        {
            // NaN and infinity are flagged here together with negative values.
            if (kv.Value < 0 || double.IsNaN(kv.Value) || double.IsInfinity(kv.Value))
            {
                issues.Add(new ValidationIssue(IssueSeverity.Error, "chest.negativeChance",
                    $"{label}: chance of {kv.Key} is invalid ({kv.Value})."));
            }
        }

        // Any positive White chance in a Large chest is an error; a White weight of 0 passes.
        if (rules.Type == ChestType.Large && rules.CategoryWeights.TryGetValue(DropCategory.White, out var whiteLargeIn) && whiteLargeIn > 0)
        {
            issues.Add(new ValidationIssue(IssueSeverity.Error, "chest.largeWhite", $"{label}: white items are not allowed in the large chest."));
        }

        // Сумма считается только по положительным шансам.
        var activeWeights = rules.CategoryWeights.Values.Where(v => v > 0).ToList();
        // Weights 50, 30 and 20 sum to 100 and pass, while 60, 30 and 20 give 110 and an error.
        // Zero and negative weights are left out of the sum.
        var sum = activeWeights.Sum();
        if (Math.Abs(sum - 100) > SumTolerance)
        {
            issues.Add(new ValidationIssue(IssueSeverity.Error, "chest.sumNot100",
                $"{label}: category chances add up to {sum:0.##}%, expected 100%."));
        }

        // Skipped when no pool is given. With a pool, each positive category that has no
        // candidates gets a warning, and the others add to allowed.
        if (pool != null)
        {
            double allowed = 0;
            foreach (var kv in rules.CategoryWeights)
            {
                if (kv.Value <= 0)
                {
                    continue;
                }

                if (pool.CountIn(kv.Key) == 0)
                {
                    issues.Add(new ValidationIssue(IssueSeverity.Warning, "chest.emptyCategory",
                        $"{label}: category {kv.Key} ({kv.Value:0.##}%) has no allowed items; its chance is redistributed proportionally."));
                }
                else
                {
                    allowed += kv.Value;
                }
            }

            // An error only when no positively weighted category has any candidate.
            if (allowed <= 0)
            {
                issues.Add(new ValidationIssue(IssueSeverity.Error, "chest.emptyTable",
                    $"{label}: the drop table is empty. The chest cannot be opened; disable it or allow more items."));
            }
        }

        return issues;
    }

    // Фактические шансы категорий: шанс категорий без разрешённых предметов
    // перераспределяется пропорционально между остальными, в сумме 100.
    public static Dictionary<DropCategory, double> EffectiveChances(ChestRules rules, DropPool pool)
    {
        var result = new Dictionary<DropCategory, double>();
        // Suppose the weights are 50, 30 and 20 and the third category has no candidates. allowed
        // is then 80, so the chances become 62.5, 37.5 and 0.
        var allowed = rules.CategoryWeights
            .Where(kv => kv.Value > 0 && pool.CountIn(kv.Key) > 0)
            .Sum(kv => kv.Value);
        foreach (var kv in rules.CategoryWeights)
        {
            // Every configured category gets an entry. Zero-weight or empty categories, and all
            // categories when allowed is 0, get 0.
            result[kv.Key] = allowed > 0 && kv.Value > 0 && pool.CountIn(kv.Key) > 0
                ? kv.Value / allowed * 100.0
                : 0;
        }

        return result;
    }
}
