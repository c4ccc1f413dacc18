/*
 * Materials; Unspecified is zero, so a default value falls to it.
 */
namespace Plumber.Domain;

public enum Material
{
    Unspecified,
    Ppr,
    Pvc,
    Pex,
    Polyethylene,
    Copper,
    Brass,
    Steel,
    StainlessSteel,
    CastIron,
    Ceramic,
    Rubber,
    Other
}
