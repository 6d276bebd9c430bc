/*
 * Shows the work manager and the reference list cache working together. Main starts the
 * process-wide work manager and registers a response agent. It runs Sum through the request queue
 * and Product at once, and waits on a countdown until the agent has reported both results. It then
 * gives the cache a SizeFactory and asks for one list by key and one by ColourCriteria. Both
 * GetList calls return a list at once, and Main prints the lists only after both completion
 * callbacks have signalled. The exit code is 0 on success and 1 when either wait times out.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using Alsavia.Threading;
using Alsavia.Threading.ServiceAgentManagement;
using CSLA;
using OblaVo.CommonInterfaces;
using OblaVo.CommonStructures;
using OblaVo.CSLAUtils.ReferenceListCache;
using OblaVo.CSLAUtils.Session;

namespace Example
{
  public class Calculator
  {
    public int Sum(int a, int b)
    {
      return a + b;
    }

    public int Product(int a, int b)
    {
      return a * b;
    }
  }

  /// <summary>
  /// A read-only lookup list of names: fetched by criteria through the data portal, or made by
  /// SizeFactory.
  /// </summary>
  public class NameList : ReadOnlyCollectionBase, IList, ICachedList
  {
    /// <summary>
    /// DataPortal.Fetch builds the list through this parameterless constructor with
    /// Activator.CreateInstance, and so does SizeFactory.NewReferenceList.
    /// </summary>
    public NameList()
    {
    }

    public NameList(params string[] names)
    {
      InnerList.AddRange(names);
    }

    /// <summary>
    /// DataPortal.Fetch finds this private method by reflection with NonPublic binding flags, so it
    /// needs no public access.
    /// </summary>
    private void DataPortal_Fetch(ColourCriteria criteria)
    {
      InnerList.AddRange(new[] { "red", "green", "blue" });
    }

    /// <summary>
    /// Replacing is a merge into an emptied list, so duplicates in the incoming list are still
    /// dropped.
    /// </summary>
    public void ReplaceList(ReadOnlyCollectionBase list)
    {
      InnerList.Clear();
      MergeList(list);
    }

    /// <summary>
    /// Adds only names not yet present: merging red and blue into a list holding red gives red,
    /// blue.
    /// </summary>
    public void MergeList(ReadOnlyCollectionBase list)
    {
      foreach (object name in list)
        if (!InnerList.Contains(name))
          InnerList.Add(name);
    }

    /// <summary>
    /// Through IList the list reports itself read-only and fixed size, and every mutator throws, so
    /// its contents change only through ReplaceList and MergeList.
    /// </summary>
    object IList.this[int index] { get { return InnerList[index]; } set { throw new NotSupportedException(); } }
    bool IList.IsFixedSize { get { return true; } }
    bool IList.IsReadOnly { get { return true; } }
    int IList.Add(object value) { throw new NotSupportedException(); }
    void IList.Clear() { throw new NotSupportedException(); }
    bool IList.Contains(object value) { return InnerList.Contains(value); }
    int IList.IndexOf(object value) { return InnerList.IndexOf(value); }
    void IList.Insert(int index, object value) { throw new NotSupportedException(); }
    void IList.Remove(object value) { throw new NotSupportedException(); }
    void IList.RemoveAt(int index) { throw new NotSupportedException(); }
  }

  public class ColourCriteria : CriteriaBase
  {
    /// <summary>
    /// The object type tells DataPortal.Fetch to create a NameList and call its DataPortal_Fetch.
    /// </summary>
    public ColourCriteria() : base(typeof(NameList))
    {
    }
  }

  public class SizeFactory : IReferenceListFactory
  {
    public IList NewReferenceList(string listKey)
    {
      return new NameList();
    }

    public IList GetLookupList(string listKey)
    {
      return new NameList("small", "medium", "large");
    }
  }

  public static class Program
  {
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static int Main()
    {
      WorkManager.Instance.Start();
      try
      {
        var agent = new GenericWorkResponseAgent(WorkManager.Instance.MyServiceAgentRegistry);
        // One signal is expected per result, and the handler runs on a worker thread, so Main
        // blocks here rather than reading a shared flag.
        var results = new CountdownEvent(2);
        agent.WorkCompleted += (sender, args) =>
        {
          Console.WriteLine("work result: " + args.Result);
          results.Signal();
        };
        // The context names the agent method that receives each result, and both requests share
        // it.
        var callback = new ServiceAgentContext(GenericWorkResponseAgent.CallbackMethodName);
        var calculator = new Calculator();
        WorkManager.Instance.DoBackgroundWorkQueued(RequestPriority.Normal,
          new InstanceWorkMethodProxyContext(calculator, "Sum"), agent.Guid, callback, 3, 4);
        WorkManager.Instance.DoBackgroundWorkNow(
          new InstanceWorkMethodProxyContext(calculator, "Product"), agent.Guid, callback, 6, 7);
        // Wait returns false when the timeout passes before both signals arrive.
        if (!results.Wait(Timeout))
          return Fail("the work results");

        ReferenceListCache cache = ReferenceListCache.Instance;
        cache.ReferenceListFactory = new SizeFactory();
        var fetched = new CountdownEvent(2);
        // The returned list may still be empty at this point, and the callback only signals that
        // the background fetch has finished.
        var sizes = cache.GetList("sizes", new GetListArgs { CompleteCallback = (sender, args) => fetched.Signal() });
        var colours = cache.GetList(new ColourCriteria(), new GetListArgs { CompleteCallback = (sender, args) => fetched.Signal() });
        if (!fetched.Wait(Timeout))
          return Fail("the lists");
        Console.WriteLine("sizes: " + string.Join(", ", sizes.Cast<object>()));
        Console.WriteLine("colours: " + string.Join(", ", colours.Cast<object>()));
        return 0;
      }
      finally
      {
        // No fetch is pending once both callbacks ran, and the cache's Dispose only unregisters
        // pending fetches, so only the work manager, whose threads keep the process alive, is disposed.
        WorkManager.Instance.Dispose();
      }
    }

    private static int Fail(string what)
    {
      Console.WriteLine("timed out waiting for " + what);
      return 1;
    }
  }
}
