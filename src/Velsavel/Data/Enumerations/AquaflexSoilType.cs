/*
 * Aquaflex soil types; Fresh is an alias sharing Undefined's value 0.
 */
namespace Velsavel.Data.Enumerations
{
    public enum AquaflexSoilType
    {
        Undefined = 0,
        Sandy = 1,
        Clay = 2,
        Fresh = Undefined
    }
}
