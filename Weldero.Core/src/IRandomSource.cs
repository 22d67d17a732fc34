/*
 * Supplies random integers from zero up to, but not including, a caller-given bound.
 */
namespace Weldero.Core
{
    public interface IRandomSource
    {
        int NextInt(int exclusiveUpperBound);
    }
}
