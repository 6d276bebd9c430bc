using System;
using System.Collections;

using CSLA;


namespace OblaVo.CSLAUtils.ReferenceListCache
{
  /// <summary>
  /// Merge the incoming list with the cached list. 
  /// </summary>
  /// <param name="list"></param>
  public delegate void MergeDelegate(ReadOnlyCollectionBase list);

  /// <summary>
  /// Lets ReRaiseException be marshalled through Control.BeginInvoke.
  /// </summary>
  internal delegate void RaiseExceptionDelegate(Exception e);

  /// <summary>
  /// Called when a background list fetch has completed.
  /// </summary>
  public delegate void ListFetchedEventHandler(object sender, ListFetchedEventArgs e);
}
