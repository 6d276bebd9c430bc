using System.Collections;

namespace OblaVo.CommonInterfaces
{
  /// <summary>
  /// Makes and fetches the lists that ReferenceListCache caches by key. The cache runs
  /// GetLookupList by name on a background thread, so it must be a public instance method.
  /// </summary>
  public interface IReferenceListFactory
  {
    IList NewReferenceList(string listKey);
    IList GetLookupList(string listKey);
  }
}
