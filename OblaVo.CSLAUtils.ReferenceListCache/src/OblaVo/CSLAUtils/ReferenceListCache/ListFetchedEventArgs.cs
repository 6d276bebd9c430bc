using System;
using System.Collections;

namespace OblaVo.CSLAUtils.ReferenceListCache
{
  /// <summary>
  /// Carries the fetched list to a ListFetchedEventHandler; null where the cache holds the result.
  /// </summary>
  public class ListFetchedEventArgs : EventArgs
  {
    private readonly IList mResult;

    public ListFetchedEventArgs(IList result)
    {
      mResult = result;
    }

    public IList Result
    {
      get { return mResult; }
    }
  }
}
