/*
 * Units of measure; Piece is zero, so it is the default unit.
 */
namespace Plumber.Domain;

public enum UnitKind
{
    Piece,
    Metre,
    Coil,
    Box,
    Pack,
    Litre,
    Kilogram
}
