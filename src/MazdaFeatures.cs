/*
 * Exposes a single static array of MazdaFeature values through a read-only field.
 */
namespace TortaTra
{
    public static partial class MazdaFeatures
    {
        /// <summary>
        /// Readonly fixes only the array reference; its elements can still be replaced.
        /// </summary>
        public static readonly MazdaFeature[] All;
    }
}
