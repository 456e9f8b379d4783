/*
 * Option enums shared by the add-in; every member has an explicit integer value, so casts to and
 * from int give exactly the listed numbers.
 */
namespace Corel2BrisaRa.Addin;

internal enum BarcodeKind
{
    PlainText = 0,
    Code128 = 1,
    Code39 = 2,
    Ean13 = 3,
}

internal enum ContourMode
{
    None = 0,
    Alpha = 1,
    BackgroundColor = 2,
    Auto = 3,
}

internal enum DamlaFillMode
{
    Mixed = 0,
    DropsOnly = 1,
    LinesOnly = 2,
}

internal enum DamlaLinePattern
{
    Auto = 0,
    Angled = 1,
    Contour = 2,
}

internal enum GhostscriptMode
{
    Curves = 0,
    CurvesAndFlatten = 1,
}

internal enum QrEcc
{
    Low = 0,
    Medium = 1,
    Quartile = 2,
    High = 3,
}
