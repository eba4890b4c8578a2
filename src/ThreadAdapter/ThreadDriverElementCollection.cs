/*
 * Read-only collection type for driver elements; the protected constructor leaves the static From
 * factory as the way other code creates one.
 */
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing.ThreadAdapter
{
    public class ThreadDriverElementCollection : System.Collections.ReadOnlyCollectionBase, IDriverElementCollection
    {
        protected ThreadDriverElementCollection ()
        {}

        public static ThreadDriverElementCollection From (IDriverElementCollection collection)
        {
            return new ThreadDriverElementCollection();
        }
    }
}
