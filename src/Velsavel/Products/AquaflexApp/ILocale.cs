/*
 * Abstracts how the app reads its current locale as a string.
 */
namespace Velsavel.Products.AquaflexApp
{
    public interface ILocale
    {
        string GetCurrent();
    }
}
