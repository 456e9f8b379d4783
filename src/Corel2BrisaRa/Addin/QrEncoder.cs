/*
 * QR code module matrix through the Net.Codecrete.QrCodeGenerator package: the smallest version
 * (1–40) that holds the text at the chosen error correction, [row, column], true = dark, without
 * the quiet zone (the callers add it).
 */
using System;
using Net.Codecrete.QrCodeGenerator;

namespace Corel2BrisaRa.Addin;

internal static class QrEncoder
{
    public static bool[,] Encode(string text, QrEcc ecc)
    {
        QrCode.Ecc level = ecc == QrEcc.Low ? QrCode.Ecc.Low : ecc == QrEcc.Quartile ? QrCode.Ecc.Quartile : ecc == QrEcc.High ? QrCode.Ecc.High : QrCode.Ecc.Medium;
        QrCode code;
        try { code = QrCode.EncodeText(text ?? "", level); }
        catch (DataTooLongException) { throw new InvalidOperationException("Metin QR koda sığmıyor (" + (text ?? "").Length + " karakter); kısaltın ya da düzeltme düzeyini düşürün."); }
        var matrix = new bool[code.Size, code.Size];
        for (int r = 0; r < code.Size; r++)
            for (int c = 0; c < code.Size; c++) matrix[r, c] = code.GetModule(c, r);
        return matrix;
    }
}
