/*
 * Holds one strike row of an option chain as display text, with call (Ce) and put (Pe) fields
 * paired by name and a flag for the at-the-money strike. Every string starts empty rather than
 * null, so a row with missing values shows blanks.
 */
namespace QuaroDor._01_Classes;

public class OptionRecords
{
    /// <summary>
    /// Kept as text, like the other fields. Convert with ParseOrZero before comparing strikes as
    /// numbers, since text order puts 10000 before 9000.
    /// </summary>
    public string Strike { get; set; } = string.Empty;

    public string CeLtp { get; set; } = string.Empty;
    public string CeChange { get; set; } = string.Empty;
    public string CeIv { get; set; } = string.Empty;
    public string CeChangeOi { get; set; } = string.Empty;
    public string CeTotalOi { get; set; } = string.Empty;
    public string CeInterpretation { get; set; } = string.Empty;
    public string CeVolume { get; set; } = string.Empty;
    public string CeDelta { get; set; } = string.Empty;
    public string CeGamma { get; set; } = string.Empty;
    public string CeTheta { get; set; } = string.Empty;
    public string CeVega { get; set; } = string.Empty;

    public string PeLtp { get; set; } = string.Empty;
    public string PeChange { get; set; } = string.Empty;
    public string PeIv { get; set; } = string.Empty;
    public string PeChangeOi { get; set; } = string.Empty;
    public string PeTotalOi { get; set; } = string.Empty;
    public string PeInterpretation { get; set; } = string.Empty;
    public string PeVolume { get; set; } = string.Empty;
    public string PeDelta { get; set; } = string.Empty;
    public string PeGamma { get; set; } = string.Empty;
    public string PeTheta { get; set; } = string.Empty;
    public string PeVega { get; set; } = string.Empty;

    public bool IsAtmStrike { get; set; }
}
