/*
 * Forward-only cursor over a SuccessExitCodesConfigElementCollection. The index starts before the
 * first item, MoveNext advances it and reports whether it is still below Count, and Current reads
 * that position through the collection's int indexer.
 */
using System.Collections;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class SuccessExitCodesConfigElementEnum : IEnumerator
    {
        #region Local member variable(s) to maintain index position
 
       private int ix;
 
       // Hold a reference to the collection object.
       private readonly SuccessExitCodesConfigElementCollection collection;
 
       public  SuccessExitCodesConfigElementEnum(SuccessExitCodesConfigElementCollection collection)
       {
          // -1 means before the first item, so the first MoveNext lands on index 0.
          ix = -1;
          this.collection = collection;
       }
        #endregion
        #region IEnumerator Members
 
       /// Implement IEnumerator MoveNext
       public bool MoveNext()
       {
          ++ix;
          // Example: with two codes, successive calls return true, true, false as ix goes 0, 1, 2.
          return (ix < collection.Count);
       }
 
       /// Implement IEnumerator Reset
       public void Reset()
       {
          // Moves the cursor back before the first item, so the next MoveNext starts again at
          // index 0.
          ix = -1;
       }
 
       /// Implement IEnumerator Current
       public object Current
       {
          get
          {
             try
             {
                return collection[ix];
             }
             catch (System.IndexOutOfRangeException)
             {
                // Turns an index error into InvalidOperationException, the IEnumerator convention
                // for reading Current outside the sequence.
                throw (new System.InvalidOperationException());
             }
            }
        }
        #endregion
    }
}
