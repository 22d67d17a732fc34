/*
 * Builds English or German display strings for the odds saved on items and their rolled perks,
 * with the german flag choosing the language. Each label first checks whether odds were stored
 * and, if not, says they are unavailable. Every stored probability goes through Percentage, which
 * rejects values outside 0 to 1. Details joins the quality and inclusion labels with explanatory
 * text and adds one line per parameter.
 */
using System.Globalization;

namespace Weldero.Core;

/// <summary>Bilingual presentation for saved historical odds.</summary>
public static class ProbabilityText
{
    public static string Explanation(bool german = false) => german
        ? "\"Dropchance\" bedeutet: die Chance auf diese PQS oder höher, nachdem dieser Perk ausgewählt wurde. Die Seltenheitschance steht separat im Kopfbereich. Gespeicherte Chancen bleiben unverändert; aktuelle Regeln können fehlende historische Chancen älterer Items nicht rekonstruieren."
        : "\"Drop chance\" means the chance for this PQS or higher after receiving this perk. Rarity chance appears separately in the header. Saved probabilities stay unchanged; current settings cannot reconstruct historical odds missing from older items.";

    /// <summary>
    /// The property pattern binds the odds only when they are present.
    /// </summary>
    public static string RarityLabel(Fateprint fate, bool german = false)
        => fate.Odds is not { } odds
            ? german ? "Historische Seltenheitschance nicht gespeichert" : "Historical rarity odds unavailable"
            : (german ? "Chance dieser Seltenheit: " : "Chance of this rarity: ") + Percentage(odds.RarityProbability);

    public static string Compact(RolledPerk perk, bool german = false)
        => perk.Odds is null
            ? german ? "Roll-Chancen nicht gespeichert" : "Roll odds not saved"
            : (german ? "Dropchance: " : "Drop chance: ") + Percentage(perk.Odds.QualityOrBetterProbability);

    public static string QualityLabel(RolledPerk perk, bool german = false)
        => perk.Odds is null
            ? german ? "Historische PQS-Chance nicht gespeichert" : "Historical PQS odds unavailable"
            : (german ? "Diese PQS oder höher: " : "This PQS or higher: ") + Percentage(perk.Odds.QualityOrBetterProbability);

    /// <summary>
    /// When the item-wide inclusion probability was not stored, the label falls back to the
    /// probability of the single selection step and shows the step number formatted in invariant
    /// culture.
    /// </summary>
    public static string InclusionLabel(RolledPerk perk, bool german = false)
        => perk.Odds is null
            ? german ? "Historische Perk-Chance nicht gespeichert" : "Historical perk odds unavailable"
            : perk.Odds.InclusionProbability is double probability
                ? (german ? "Perk enthalten (Item/Rang): " : "Perk inclusion (item/rank): ") + Percentage(probability)
                : (german
                    ? "Perk-Gesamtchance nicht verfügbar; Auswahlschritt " : "Perk inclusion unavailable; selection step ")
                    + perk.Odds.SelectionStep.ToString(CultureInfo.InvariantCulture) + ": "
                    + Percentage(perk.Odds.SelectionStepProbability);

    /// <summary>
    /// Positive values below 0.0001 show as "&lt;0.01%" so they do not round down toward zero.
    /// Other valid values are scaled to percent, so 0.25 is passed on as 25. Invalid values give
    /// "unavailable" in either language.
    /// </summary>
    public static string Percentage(double probability)
        => Valid(probability) ? probability > 0 && probability < 0.0001
            ? "<0.01%" : PercentageText.Format(probability * 100, false) : "unavailable";

    public static string Details(RolledPerk perk, bool german = false)
    {
        if (perk.Odds is null) return german
            ? "Für dieses ältere Item wurden keine historischen Wahrscheinlichkeiten gespeichert."
            : "Historical probabilities were not saved for this older item.";
        var quality = QualityLabel(perk, german);
        var inclusion = InclusionLabel(perk, german);
        var text = quality + "\n" + inclusion + (german
            ? "\nPQS-Chance gilt nach Auswahl des Perks für den auf 0,01% gerundeten Mittelwert unabhängiger Parameter. Bei Nachteilen bedeutet höher mehr Schwere. Perk-Chance gilt für die damalige Item-Eignung und diesen Rang."
            : "\nPQS odds are conditional on receiving this perk and use the mean of independent parameters rounded to 0.01%. Higher means greater severity for penalties. Inclusion is conditional on the original item's eligibility and this rank.");
        // The caveat is added only when the label fell back to step odds.
        if (perk.Odds.InclusionProbability is null) text += german
            ? " Die Schrittchance gilt nur nach den vorherigen Auswahlen, nicht für das gesamte Item."
            : " Step odds are conditional on previous selections, not the whole item.";
        // Adds one line per parameter, in the dictionary's enumeration order.
        foreach (var parameter in perk.Odds.ParameterQualityOrBetterProbabilities)
            text += "\n" + parameter.Key + (german ? " — diese Qualität oder höher: " : " — this quality or higher: ")
                + Percentage(parameter.Value);
        return text;
    }

    /// <summary>
    /// Accepts only finite values in the closed range 0 to 1, so NaN, infinities and anything
    /// outside that range fail.
    /// </summary>
    internal static bool Valid(double value) => !double.IsNaN(value)
        && !double.IsInfinity(value) && value >= 0 && value <= 1;
}
