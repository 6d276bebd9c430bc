using System.Collections;

namespace OblaVo.CSLAUtils.Session
{
  /// <summary>
  /// A cached list that takes in the items of a newly fetched list of its own type.
  /// </summary>
  public interface ICachedList
  {
    void ReplaceList(ReadOnlyCollectionBase list);
    void MergeList(ReadOnlyCollectionBase list);
  }
}
