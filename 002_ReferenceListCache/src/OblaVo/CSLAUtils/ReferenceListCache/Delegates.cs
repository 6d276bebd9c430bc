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
}
