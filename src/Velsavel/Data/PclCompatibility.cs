/*
 * Internal class with only an empty constructor and no state.
 */
namespace Velsavel.Data
{
    class PclCompatibility
    {
		public PclCompatibility()
        {

        }
    }
}
