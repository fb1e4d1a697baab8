/*
 * Holds a title and brand string as an immutable pair.
 */
namespace Wayfarer.Core
{
    public sealed class ProductPresentation
    {
        public string Title{get;}
        public string Brand{get;}
        public ProductPresentation(string title,string brand){Title=title;Brand=brand;}
    }
}
