/*
 * Placement record holding page, X and Y, and value index.
 */
namespace Corel2BrisaRa.Addin;

internal struct SheetSlot
{
    public int Page;
    public double X;
    public double Y;
    public long Index;
}
