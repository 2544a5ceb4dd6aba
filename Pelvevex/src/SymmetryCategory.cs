/*
 * Descriptor category: Basic or Tiling, with Undefined as the default.
 */
namespace Pelvevex
{
    public enum SymmetryCategory
    {
        Undefined,
        Basic,
        Tiling
    }
}
