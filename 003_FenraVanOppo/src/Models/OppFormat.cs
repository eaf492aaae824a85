/*
 * Enumerates container formats, with Unknown as the zero default.
 */
namespace FenraVan.Oppo.Models;

public enum OppFormat
{
    Unknown = 0,
    OfpQc = 1,
    OfpMtk = 2,
    Ops = 3,
    Ozip = 4
}
