/*
 * Tests ReferenceListCache through CodeList, which is fetched by criteria through the data portal,
 * and CodeFactory, which serves lists by key. Static and instance gates hold a fetch open so a
 * test can see the list that GetList returns before it is filled. Each test starts with a new,
 * started WorkManager.Instance and a flushed cache that uses a fresh CodeFactory. Dispose opens
 * the gates, disposes the manager and resets every static switch, because the cache and the
 * CodeList statics outlive a single test. Completion callbacks put their event args into mFetched.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading;
using Alsavia.Threading;
using CSLA;
using OblaVo.CommonInterfaces;
using OblaVo.CSLAUtils.ReferenceListCache;
using OblaVo.CSLAUtils.Session;
using Xunit;

namespace Tests
{
  /// <summary>
  /// A caller's lookup list: fetched by criteria through DataPortal_Fetch, or made by CodeFactory.
  /// </summary>
  public class CodeList : ReadOnlyCollectionBase, IList, ICachedList
  {
    /// <summary>
    /// The items DataPortal_Fetch adds, which tests change so that the contents show whether a
    /// later fetch ran.
    /// </summary>
    public static string[] Source = { "a", "b" };
    /// <summary>
    /// Thrown inside DataPortal_Fetch, so DataPortal.Fetch wraps it in a DataPortalException.
    /// </summary>
    public static Exception Failure;
    /// <summary>
    /// Thrown on construction, which the data portal stand-in does not wrap in a
    /// DataPortalException, as a transport would not.
    /// </summary>
    public static Exception ConstructionFailure;
    /// <summary>
    /// Static because the data portal creates the instance it fetches into, so a test cannot reach
    /// that instance to hold it.
    /// </summary>
    public static readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
    /// <summary>
    /// Records which thread ran ReplaceList, so a test can check that the merge ran on the
    /// control's thread.
    /// </summary>
    public static Thread LastReplaceThread;

    public CodeList()
    {
      if (ConstructionFailure != null)
        throw ConstructionFailure;
    }

    public CodeList(params string[] items)
    {
      InnerList.AddRange(items);
    }

    /// <summary>
    /// Waits on Gate before adding items, so a test that has reset the gate sees the empty list
    /// that GetList returns.
    /// </summary>
    private void DataPortal_Fetch(CodeCriteria criteria)
    {
      Gate.Wait();
      if (Failure != null)
        throw Failure;
      InnerList.AddRange(Source);
    }

    public string[] Items
    {
      get { return InnerList.Cast<string>().ToArray(); }
    }

    public void ReplaceList(ReadOnlyCollectionBase list)
    {
      LastReplaceThread = Thread.CurrentThread;
      InnerList.Clear();
      MergeList(list);
    }

    public void MergeList(ReadOnlyCollectionBase list)
    {
      foreach (object item in list)
        if (!InnerList.Contains(item))
          InnerList.Add(item);
    }

    /// <summary>
    /// Unlike NameList, this list is writable through IList.
    /// </summary>
    object IList.this[int index] { get { return InnerList[index]; } set { InnerList[index] = value; } }
    bool IList.IsFixedSize { get { return false; } }
    bool IList.IsReadOnly { get { return false; } }
    int IList.Add(object value) { return InnerList.Add(value); }
    void IList.Clear() { InnerList.Clear(); }
    bool IList.Contains(object value) { return InnerList.Contains(value); }
    int IList.IndexOf(object value) { return InnerList.IndexOf(value); }
    void IList.Insert(int index, object value) { InnerList.Insert(index, value); }
    void IList.Remove(object value) { InnerList.Remove(value); }
    void IList.RemoveAt(int index) { InnerList.RemoveAt(index); }
  }

  public class CodeCriteria : CriteriaBase
  {
    public CodeCriteria() : base(typeof(CodeList))
    {
    }
  }

  public class CodeFactory : IReferenceListFactory
  {
    public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
    public readonly Inbox<string> Requested = new Inbox<string>();
    /// <summary>
    /// Incremented atomically, so each lookup result carries its sequence number: the first fetch
    /// of colours yields colours1 and the next yields colours2.
    /// </summary>
    private int mFetches;

    public IList NewReferenceList(string listKey)
    {
      return new CodeList();
    }

    public IList GetLookupList(string listKey)
    {
      // Recorded before the gate, so a test learns that the fetch has started even while the gate
      // holds it.
      Requested.Put(listKey);
      Gate.Wait();
      if (listKey == "bad")
        throw new InvalidOperationException("no such list");
      return new CodeList(listKey + Interlocked.Increment(ref mFetches));
    }
  }

  public class ReferenceListCacheTests : IDisposable
  {
    /// <summary>
    /// Lists fetched by criteria are expected under their type's name, which the tests pass to
    /// GetCachedList.
    /// </summary>
    private static readonly string CodeListKey = typeof(CodeList).ToString();
    private readonly ReferenceListCache mCache = ReferenceListCache.Instance;
    private readonly CodeFactory mFactory = new CodeFactory();
    private readonly Inbox<ListFetchedEventArgs> mFetched = new Inbox<ListFetchedEventArgs>();

    public ReferenceListCacheTests()
    {
      // A new manager per test, since the previous test's Dispose disposed the one it used.
      WorkManager.Instance = new WorkManager();
      WorkManager.Instance.Start();
      mCache.Flush();
      mCache.ReferenceListFactory = mFactory;
      CodeList.Source = new[] { "a", "b" };
    }

    public void Dispose()
    {
      // The gates are opened first so no background fetch stays blocked on them while the manager
      // shuts down.
      CodeList.Gate.Set();
      mFactory.Gate.Set();
      WorkManager.Instance.Dispose();
      // Leaves an undisposed manager in Instance for whatever uses it next.
      WorkManager.Instance = new WorkManager();
      mCache.AlwaysFetchFromDB = false;
      mCache.Control = null;
      CodeList.Failure = null;
      CodeList.ConstructionFailure = null;
      Session2.Location = null;
    }

    /// <summary>
    /// xunit's test context waits for every AsyncOperation that its test starts, and the agents of
    /// fetches by key never complete theirs.
    /// </summary>
    private static void LeaveTestContext()
    {
      SynchronizationContext.SetSynchronizationContext(null);
    }

    private GetListArgs Args()
    {
      // Each call makes its own args, so CompletedSynchronously belongs to a single GetList call.
      return new GetListArgs { CompleteCallback = (sender, e) => mFetched.Put(e) };
    }

    /// <summary>
    /// Waits for the fetched flag to be cleared: a GetList by criteria then fetches again.
    /// </summary>
    private void WaitUntilGetListFetchesAgain()
    {
      // Calls that complete synchronously just return the cached list, so the loop retries until a
      // call reports a background fetch.
      var args = Args();
      Wait.Until(() =>
      {
        mCache.GetList(new CodeCriteria(), args);
        return !args.CompletedSynchronously;
      });
    }

    [Fact]
    public void GetListByCriteriaReturnsAnEmptyListThatTheBackgroundFetchFills()
    {
      // Holding the data portal fetch keeps the returned list empty while the test checks it.
      CodeList.Gate.Reset();
      var args = Args();
      var list = (CodeList)mCache.GetList(new CodeCriteria(), args);
      Assert.False(args.CompletedSynchronously);
      Assert.Empty(list.Items);
      CodeList.Gate.Set();

      // The callback carries the fetched list, and its items have also reached the list that
      // GetList returned.
      Assert.Equal(new[] { "a", "b" }, ((CodeList)mFetched.Take().Result).Items);
      Assert.Equal(new[] { "a", "b" }, list.Items);

      args = Args();
      // Once fetched, the same instance comes back synchronously.
      Assert.Same(list, mCache.GetList(new CodeCriteria(), args));
      Assert.True(args.CompletedSynchronously);

      // AlwaysFetchFromDB forces a fetch even though the list is cached. One item fetched against
      // two cached replaces them, so the same instance ends up holding only c.
      mCache.AlwaysFetchFromDB = true;
      CodeList.Source = new[] { "c" };
      Assert.Same(list, mCache.GetList(new CodeCriteria(), args));
      Assert.False(args.CompletedSynchronously);
      mFetched.Take();
      Assert.Equal(new[] { "c" }, list.Items);

      // A null criteria is rejected with ArgumentNullException.
      Assert.Throws<ArgumentNullException>(() => mCache.GetList((CriteriaBase)null, args));
    }

    [Fact]
    public void WithAControlTheMergeRunsOnItsThread()
    {
      // With a control set, ReplaceList is expected to run on the form's thread rather than a
      // worker thread.
      mCache.Control = Ui.Form;
      var list = (CodeList)mCache.GetList(new CodeCriteria(), Args());
      mFetched.Take();
      Assert.Equal(new[] { "a", "b" }, list.Items);
      Assert.Same(Ui.Thread, CodeList.LastReplaceThread);
    }

    [Fact]
    public void OnTheServerGetListFetchesAtOnce()
    {
      // Location "Server" makes GetList fetch before returning, so no args or wait are needed.
      Session2.Location = "Server";
      Assert.Equal(new[] { "a", "b" }, ((CodeList)mCache.GetList(new CodeCriteria())).Items);
    }

    [Fact]
    public void GetListByKeyReturnsTheFactoryListThatTheQueuedFetchFills()
    {
      LeaveTestContext();
      mFactory.Gate.Reset();
      var args = Args();
      var list = (CodeList)mCache.GetList("colours", args);
      Assert.False(args.CompletedSynchronously);
      Assert.Empty(list.Items);
      mFactory.Gate.Set();

      mFetched.Take();
      // colours1, because this is the factory's first fetch.
      Assert.Equal(new[] { "colours1" }, list.Items);
      Assert.Same(list, mCache.GetList("colours", args));
      Assert.True(args.CompletedSynchronously);

      // An empty key is rejected like a null criteria.
      Assert.Throws<ArgumentNullException>(() => mCache.GetList("", args));
    }

    [Fact]
    public void RefreshListAddsReplacesOrMerges()
    {
      // Nothing cached: the fetched list itself is added.
      mCache.RefreshList(new CodeCriteria());
      // After the first refresh the fetched list itself is cached, so later refreshes change this
      // very instance.
      var list = (CodeList)mCache.GetCachedList(CodeListKey);
      Assert.Equal(new[] { "a", "b" }, list.Items);

      // More than one item fetched: replace.
      CodeList.Source = new[] { "c", "d" };
      mCache.RefreshList(new CodeCriteria());
      Assert.Equal(new[] { "c", "d" }, list.Items);

      // Fewer items fetched than cached: replace.
      CodeList.Source = new[] { "e" };
      mCache.RefreshList(new CodeCriteria());
      Assert.Equal(new[] { "e" }, list.Items);

      // One fetched and one cached: merge.
      CodeList.Source = new[] { "f" };
      mCache.RefreshList(new CodeCriteria());
      Assert.Equal(new[] { "e", "f" }, list.Items);
      // Replacing and merging both change the cached instance in place, so its identity never
      // changes.
      Assert.Same(list, mCache.GetCachedList(CodeListKey));
    }

    [Fact]
    public void UpdateListsRefreshesCachedNamesAndSkipsUnknownOnes()
    {
      LeaveTestContext();
      var list = (CodeList)mCache.GetList("colours", Args());
      mFetched.Take();
      Assert.Equal("colours", mFactory.Requested.Take());

      // One thread runs the queue in order, so an unknown name queued first would be asked first.
      WorkManager.Instance.MaxBackgroundThreads = 1;
      // unknown is not cached and is skipped, so the factory sees only the colours request, which
      // makes its second fetch and yields colours2.
      mCache.UpdateLists(new[] { "unknown", "colours" }, (sender, e) => mFetched.Put(e));
      mFetched.Take();
      // With a single thread running the queue in order, getting colours as the next request shows
      // that unknown was never requested.
      Assert.Equal("colours", mFactory.Requested.Take());
      Assert.Equal(new[] { "colours2" }, list.Items);
    }

    [Fact]
    public void CachedListsCanBeReadMergedAndFlushed()
    {
      LeaveTestContext();
      var list = (CodeList)mCache.GetList("colours", Args());
      mFetched.Take();
      Assert.True(mCache.Contains("colours"));
      Assert.Same(list, mCache.GetCachedList("colours"));

      mCache.RefreshList(new CodeCriteria());
      var byType = (CodeList)mCache.GetCachedList(CodeListKey);
      // One item against the two cached ones (a and b) is expected to replace them, as in
      // RefreshList's fewer-than-cached case, leaving only z.
      mCache.MergeList(new CodeList("z"));
      Assert.Equal(new[] { "z" }, byType.Items);

      // Flush clears both the entries by key and the entries by type.
      mCache.Flush();
      Assert.False(mCache.Contains("colours"));
      Assert.Null(mCache.GetCachedList(CodeListKey));
    }

    [Fact]
    public void AFailedFetchByCriteriaIsFetchedAgainNextTime()
    {
      mCache.Control = Ui.Form;
      CodeList.Failure = new InvalidOperationException("database down");
      // No args are passed, so the failure is seen only through the cleared flag.
      mCache.GetList(new CodeCriteria());
      // The cleared flag is the only trace on Mono, which keeps the exception re-raised through
      // Control.BeginInvoke in its async result.
      WaitUntilGetListFetchesAgain();
    }

    [Fact]
    public void AFetchFailingOutsideTheDataPortalIsFetchedAgainNextTime()
    {
      // A first successful fetch caches the list and sets its fetched flag.
      mCache.GetList(new CodeCriteria(), Args());
      mFetched.Take();
      // Thrown when the data portal creates a CodeList, before DataPortal_Fetch runs.
      CodeList.ConstructionFailure = new TimeoutException("the portal timed out");
      mCache.AlwaysFetchFromDB = true;
      mCache.GetList(new CodeCriteria());
      // Switched back at once, so only the cleared flag can make the following GetList calls fetch
      // again.
      mCache.AlwaysFetchFromDB = false;

      WaitUntilGetListFetchesAgain();
    }

    [Fact]
    public void AFailedFetchByKeyClearsTheFlagAndStillCallsTheHandler()
    {
      LeaveTestContext();
      var args = Args();
      mCache.GetList("bad", args);
      // A failed fetch still calls the handler, with a null Result.
      Assert.Null(mFetched.Take().Result);

      mCache.GetList("bad", args);
      // The failure left nothing cached, so the second request fetches again.
      Assert.False(args.CompletedSynchronously);
      mFetched.Take();
    }

    [Fact]
    public void DisposeUnregistersTheAgentsOfPendingFetches()
    {
      LeaveTestContext();
      // The held factory keeps the fetch pending while the cache is disposed.
      mFactory.Gate.Reset();
      mCache.GetList("colours", Args());
      Assert.Equal("colours", mFactory.Requested.Take());
      // The pending fetch by key has exactly one agent registered.
      Assert.Equal(1, WorkManager.Instance.MyServiceAgentRegistry.ActiveServiceAgentsCount);

      mCache.Dispose();
      Assert.Equal(0, WorkManager.Instance.MyServiceAgentRegistry.ActiveServiceAgentsCount);
      mFactory.Gate.Set();
      // After the gate opens the fetch finishes, but with its agent gone no callback arrives.
      Assert.True(mFetched.IsEmptyAfterMoment());
    }
  }
}
