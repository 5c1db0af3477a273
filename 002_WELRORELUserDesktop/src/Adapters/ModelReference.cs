/*
 * Pairs a referenced object with a dependency flag and a level, and exposes that object as the
 * document source.
 */
namespace WELROREL.User.Desktop.Adapters
{
    public record ModelReference<T>(T Reference, bool IsDependency = true, int Level = 0) : IDocumentSourceProvider where T : class
    {
        public object DocumentSource => Reference;
    }
}
