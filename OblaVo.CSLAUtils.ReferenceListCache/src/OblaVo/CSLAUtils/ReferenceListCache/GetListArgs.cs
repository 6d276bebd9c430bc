namespace OblaVo.CSLAUtils.ReferenceListCache
{
  /// <summary>
  /// Tells a GetList caller whether the list came synchronously, and whom to call when a
  /// background fetch completes.
  /// </summary>
  public class GetListArgs
  {
    public bool CompletedSynchronously { get; set; }

    public ListFetchedEventHandler CompleteCallback { get; set; }
  }
}
