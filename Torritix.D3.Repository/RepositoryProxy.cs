/*
 * Declares an empty class holding only a parameterless constructor.
 */
namespace Torritix.D3.Repository
{
    public class RepositoryProxy
    {
        public RepositoryProxy()
        {
        }
    }
}
