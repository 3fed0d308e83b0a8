/*
 * Contract for views that are initialised with a CyvevoDatabase instance.
 */
using Velsavel.Data.Database;


namespace Velsavel.Products.AquaflexApp
{
    public interface IVelsavelAppView
    {
        void InitView(CyvevoDatabase Db);
    }
}
