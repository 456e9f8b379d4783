/*
 * Indexed values, each readable whole or split into columns.
 */
namespace Corel2BrisaRa.Addin;

internal interface IValueSource
{
    long Count { get; }
    string ValueAt(long index);
    string[] ColumnsAt(long index);
}
