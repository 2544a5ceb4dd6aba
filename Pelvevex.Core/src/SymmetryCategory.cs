/*
 * Groups symmetries into Basic or Tiling, with Undefined as the zero default.
 */
namespace Pelvevex
{
    public enum SymmetryCategory
    {
        Undefined,
        Basic,
        Tiling,
    };
}
