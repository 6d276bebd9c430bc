using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;

using Alsavia.Threading;
using Alsavia.Threading.ServiceAgentManagement;
using CSLA;

using OblaVo.CommonInterfaces;
using OblaVo.CommonStructures;
using OblaVo.CSLAUtils.Session;

namespace OblaVo.CSLAUtils.ReferenceListCache
{
	
	/// <summary>
	/// Threadsafe lookup list registry that retreive and caches lookup list or references lists. 
	/// This class also supports a background worker for list refresh.
	/// </summary>
  public class ReferenceListCache : IDisposable
  {
    #region Constructors
    /// <summary>
    /// Private; consumers use the static Instance.
    /// </summary>
    private ReferenceListCache()
    {
      mListRegistry = new ListRegistry();
      mServiceAgents = new List<Guid>();
      mAsyncOp = AsyncOperationManager.CreateOperation(null)  ;    
    }
    #endregion
    #region Methods
    private ReadOnlyCollectionBase AddNewList(CriteriaBase criteria)
    {
      // Passing true allows a non-public parameterless constructor. The empty list is registered
      // unfetched and returned right away as a placeholder while the fetch runs.
      ReadOnlyCollectionBase list = Activator.CreateInstance(criteria.ObjectType, true) as ReadOnlyCollectionBase;
      mListRegistry.AddListToCache(list, false); 
      return list;
    }

    /// <summary>
    /// retrieve a lookup list by passing in the read list criteria.
    /// This method supports asynchronous retrieval of the lookup 
    /// when applicable. 
    /// </summary>
    /// <param name="criteria">The criteria object that will be passed to the server.</param>
    /// <param name="completionArgs">The completion args parameter provides 
    /// a way to know whether the list was retrieved synchronously
    /// and provides a way to suply an event handler in the case of asynchronous execution of the method call.</param>
    ///<exception cref="ArgumentNullException">criteria is null</exception> 
    /// <exception cref="BadGatewayException" /> 
    ///<exception cref="ServiceUnavailableException" />
    ///<exception cref="GatewayTimeoutException" />
    ///<exception cref="UnauthorizedException" />
    ///<exception cref="MethodNotAllowedException" />
    ///<exception cref="RequestTimeoutException" />
    ///<exception cref="DataPortalException" />
    public ReadOnlyCollectionBase GetList(CriteriaBase criteria, GetListArgs completionArgs)
    {
      if (criteria == null)
        throw new ArgumentNullException("criteria");

      if (completionArgs != null)
        completionArgs.CompletedSynchronously = true;

      ReadOnlyCollectionBase list;
      bool isFetched = false ;
      mListRegistry.RetrieveList(criteria.ObjectType, out list, out isFetched);
      // A fetch starts when nothing is cached, when the cached copy is unfetched, or when
      // AlwaysFetchFromDB forces it.
      if (list == null || !isFetched || AlwaysFetchFromDB)
      {
        if (list == null)
          list = AddNewList(criteria); 
        
        // When running on the server, the list is fetched directly and returned. The placeholder
        // registered above stays unfetched.
        if (Session2.Location == "Server" && criteria != null)
          return (ReadOnlyCollectionBase)Session2.Instance().GetList(criteria);
        
        if (completionArgs != null)
          completionArgs.CompletedSynchronously = false;

        // Marked fetched before the request so concurrent callers don't start a second fetch. The
        // catch below clears the flag if the request cannot be sent.
        mListRegistry.SetListFetched(criteria.ObjectType, true);
        try
        {
          Session2.Instance().BeginGetList(criteria, delegate(IAsyncResult ar) { GetListComplete(ar, criteria.ObjectType); },
           completionArgs == null ? null : completionArgs.CompleteCallback );

        }
        catch
        {
          mListRegistry.SetListFetched(criteria.ObjectType, false);
          throw;
        }
      }

      return list;
    }

    /// <summary>
    /// retrieve a lookup list by passing in the read list criteria.
    /// </summary>
    /// <param name="criteria">The criteria object that will be passed to the server.</param>
    ///<exception cref="ArgumentNullException">criteria is null</exception> 
    public ReadOnlyCollectionBase GetList(CriteriaBase criteria)
    {
      return GetList(criteria, null);
    }

		/// <summary>
		/// interface for Asynchronous method call completion. 
		/// </summary>
    /// <param name="ar">interface for Asynchronous method call completion result.
    /// ar.AsyncState is expected to be a ListFetchedEventHandler delegate type. 
    /// when not null the delegate will be invoked an a ListFetchedEventArgs
    /// will be set as the method argument. ListFetchedEventArgs.Result will be a null value 
    /// for this implementation of the GetListComplete(IAsyncResult) method. 
    /// The expectation is that consumers are going to query the ListRegistry using GetCachedList(String)
    /// for an updated copy of the requested list. </param>
    /// <param name="listType">The list type that was requested, whose fetched flag a failure clears.</param>
    private void GetListComplete(IAsyncResult ar, Type listType)
    {

      //The AsyncState is the completionArgs object initially passed into GetList(CriteriaBase, GetListArgs) method 
      try
      {
        // An exception is always expected to be throw here in case of failure.
        // and not the above catch clause of the GetList method. 
        IList list = Session2.Instance().EndGetList(ar);
        // Invoke is synchronous, so the merge into the cache finishes before the completion
        // handler below runs.
        MergeDelegate mergeDelegate = MergeList;

        if (Control != null && Control.InvokeRequired)
          Control.Invoke(mergeDelegate, new object[] { list }); // This is the callback from the BeginxxxMethod
        else
         mergeDelegate((ReadOnlyCollectionBase)list);

        // AsyncState is the CompleteCallback passed to BeginGetList, expected to be a
        // ListFetchedEventHandler.
        if (ar.AsyncState != null)
          (ar.AsyncState as ListFetchedEventHandler).Invoke(this, new ListFetchedEventArgs(list));  
      }
      catch (Exception ex)
      {
        // A failure clears the fetched flag, so a later GetList retries: keyed by the business
        // object's type for a DataPortalException, by the requested list type for any other
        // failure, such as a timeout.
        if (ex.InnerException is DataPortalException)
        {
          DataPortalException dpex = (DataPortalException)ex.InnerException; 
          mListRegistry.SetListFetched(dpex.BusinessObject.GetType(), false);
        }
        else
          mListRegistry.SetListFetched(listType, false);
        
        RaiseExceptionDelegate workingMethod = ReRaiseException;
        // BeginInvoke lets the rethrow surface on the control's thread instead of the callback
        // thread. Without a Control nothing could catch it on the callback thread, so it is not
        // raised again.
        if (Control != null && Control.InvokeRequired)
          Control.BeginInvoke(workingMethod, new object[] { ex }); // This is the callback from the BeginxxxMethod
        else if (Control != null)
          workingMethod(ex);
      }
    }

    private void ReRaiseException(Exception e)
    {
      throw e;
    }

		/// <summary>
		/// This method allows access to the cached list using the list type.
		/// </summary>
    /// <param name="listType"></param> 
    public ReadOnlyCollectionBase GetCachedList(string listType)
    {
      ReadOnlyCollectionBase list;
      bool isFetched;
      mListRegistry.RetrieveList(listType, out list, out isFetched);
      return list;
    }

		/// <summary>
		/// Synhcronously retrieves the latest list from the database and will merge the list
		/// with the exsiting local cached list. If no local cached list is found
		/// a new instance will be created initially containing it's content.  
		/// </summary>
		/// <param name="criteria"></param> 
    /// <exception cref="ArgumentNullException">listType is null</exception> 
    /// <exception cref="BadGatewayException" /> 
    ///<exception cref="ServiceUnavailableException" />
    ///<exception cref="GatewayTimeoutException" />
    ///<exception cref="UnauthorizedException" />
    ///<exception cref="MethodNotAllowedException" />
    ///<exception cref="RequestTimeoutException" />
    ///<exception cref="DataPortalException" />
    public void RefreshList(CriteriaBase criteria)
    {
      if (criteria == null)
        throw new ArgumentNullException("criteria");

      bool isFetched;
      ReadOnlyCollectionBase list;
      mListRegistry.RetrieveList(criteria.ObjectType, out list, out isFetched);
      // The server call runs before the cache is touched, so a thrown exception leaves the cache
      // as it was.
      ReadOnlyCollectionBase newList = (ReadOnlyCollectionBase)Session2.Instance().GetList(criteria);
      // NO list in the database or list not exists locally
      if (newList == null && list == null)
      {
        // No data on the server and none locally, so an empty unfetched placeholder is registered.
        AddNewList(criteria);
        return;
      }

      // A new list but no list exists locally
      if (list == null)
      {
        // A list seen for the first time is registered as already fetched.
        mListRegistry.AddListToCache(newList, true);
        return;
      }

      if (newList != null)
      {
        // Replace when the server returns more than one item or fewer items than are cached,
        // otherwise merge. For example, 5 cached and 1 returned replaces, while 0 or 1 cached with
        // 1 returned merges.
        mListRegistry.UpdateCachedList(newList, newList.Count > 1 ||
          list.Count > newList.Count);

        return;
      }

      // No new list but a list exists locally
      if (newList == null && list != null)
      {
        // The entry already exists here, so this only clears its fetched flag and the next GetList
        // fetches again.
        mListRegistry.AddListToCache(list, false);
      }
    }


		/// <summary>
		/// checks if there are any pending list requests.
		/// </summary> 
		/// <param name="listName">list name</param> 
    public bool Contains(string listName)
    {
      return mListRegistry.Contains(listName);
    }

    /// <summary>
    /// merge the incoming list with the internal lookup list cache
    /// </summary>
    /// <param name="list"></param>
    public void MergeList(ReadOnlyCollectionBase list)
    {
      // Always calls with replace set to true, keyed by the incoming list's type name.
      mListRegistry.UpdateCachedList(list, true);
    }

    /// <summary>
    /// Agents that already completed were removed from the registry in ListFetchRequestCompleted,
    /// so Find skips them.
    /// </summary>
    private void UnregisterPendingServiceAgents()
    {
      ReferenceListCacheServiceAgent serviceAgent; 
      foreach(Guid guid in mServiceAgents)
      {
        serviceAgent = WorkManager.Instance.MyServiceAgentRegistry.Find(guid) as ReferenceListCacheServiceAgent;
        if (serviceAgent != null)
        {
          WorkManager.Instance.MyServiceAgentRegistry.Remove(guid) ;
          serviceAgent.UnRegister() ;
        }
      }
      mServiceAgents.Clear(); 
    }

    private ReadOnlyCollectionBase AddNewList(string listTypeName)
    {
      IList list = ReferenceListFactory.NewReferenceList(listTypeName);
      mListRegistry.AddListToCache(listTypeName, list as ReadOnlyCollectionBase, false);
      return list as ReadOnlyCollectionBase; 
    }

    /// <summary>
    /// retrieve a lookup list by passing in the read list criteria.
    /// This method supports asynchronous retrieval of the lookup 
    /// when applicable. 
    /// </summary>
    /// <param name="listTypeName">The list type name to get.</param>
    ///<exception cref="ArgumentNullException">criteria is null</exception> 
    /// <exception cref="BadGatewayException" /> 
    ///<exception cref="ServiceUnavailableException" />
    ///<exception cref="GatewayTimeoutException" />
    ///<exception cref="UnauthorizedException" />
    ///<exception cref="MethodNotAllowedException" />
    ///<exception cref="RequestTimeoutException" />
    ///<exception cref="DataPortalException" />
    public ReadOnlyCollectionBase GetList(string listTypeName)
    {
      return GetList(listTypeName, null);
    }

    /// <summary>
    /// retrieve a lookup list by passing in the read list criteria.
    /// This method supports asynchronous retrieval of the lookup 
    /// when applicable. 
    /// </summary>
    /// <param name="listKey">The cache key for the type to be retrieved</param>
    /// <param name="completionArgs">The completion args parameter provides 
    /// a way to know whether the list was retrieved synchronously
    /// and provides a way to suply an event handler in the case of asynchronous execution of the method call.</param>
    ///<exception cref="ArgumentNullException">criteria is null</exception> 
    /// <exception cref="BadGatewayException" /> 
    ///<exception cref="ServiceUnavailableException" />
    ///<exception cref="GatewayTimeoutException" />
    ///<exception cref="UnauthorizedException" />
    ///<exception cref="MethodNotAllowedException" />
    ///<exception cref="RequestTimeoutException" />
    ///<exception cref="DataPortalException" />
    public ReadOnlyCollectionBase GetList(string listKey, GetListArgs completionArgs)
    {

      // A null and an empty key both throw ArgumentNullException.
      if (string.IsNullOrEmpty(listKey))
        throw new ArgumentNullException("listKey"); 

      if (completionArgs != null)
        completionArgs.CompletedSynchronously = true;

      ReadOnlyCollectionBase list;
      bool isFetched = false ;
      mListRegistry.RetrieveList(listKey, out list, out isFetched);
      if (list == null || !isFetched || AlwaysFetchFromDB)
      {
        if (list == null)
          list = AddNewList(listKey); 
        
        if (completionArgs != null)
          completionArgs.CompletedSynchronously = false;

        // Set before queuing so repeat calls while the background fetch runs return the cached
        // list without queuing again.
        mListRegistry.SetListFetched(listKey, true);
        // Using a service agent to use the framework and run in a background
        // thread.
        SubmitPayload(listKey, completionArgs == null ? null : completionArgs.CompleteCallback, true);        
       }
      return list;
    }

    private void ListFetchRequestCompleted(object sender, WorkResultArgs args)
    {
      ReferenceListCacheServiceAgent serviceAgent = (ReferenceListCacheServiceAgent)sender;
      try
      {

        // On failure the flag is cleared only for replacing fetches. Every SubmitPayload call
        // shown passes true.
        if (args.Result is Exception)
        {
          if (serviceAgent.ReplaceOnMerge)
            mListRegistry.SetListFetched(serviceAgent.ListKey, false); 
          return;
        }
        //The self initializing list factory also supports this type conversion.
        //Consume unit test should still work normally.  
        ReadOnlyCollectionBase resultList = (ReadOnlyCollectionBase)args.Result;

        mListRegistry.UpdateCachedList(serviceAgent.ListKey, resultList ,serviceAgent.ReplaceOnMerge);
      }
      finally
      {
        // the handler is saved from the serviceAgent in the SubmitPayload method.
        if (serviceAgent.ListFetchedHandler != null)
          serviceAgent.ListFetchedHandler(this, new ListFetchedEventArgs(null));
        serviceAgent.WorkCompleted -= ListFetchRequestCompleted;
        WorkManager.Instance.MyServiceAgentRegistry.Remove(serviceAgent.Guid);
        mServiceAgents.Remove(serviceAgent.Guid);
      }
    }

    /// <summary>
    /// Updates a list of registered lists that are cached. Fetches the list from the database
    /// asynchronously and launches and event handler when the list fetch has completed. 
    /// </summary>
    ///<exception cref="BadGatewayException" /> 
    ///<exception cref="ServiceUnavailableException" />
    ///<exception cref="GatewayTimeoutException" />
    ///<exception cref="UnauthorizedException" />
    ///<exception cref="MethodNotAllowedException" />
    ///<exception cref="RequestTimeoutException" />
    ///<exception cref="DataPortalException" />
    /// <param name="args">An array of list type to be updated in the local cache.</param>
    /// <param name="handler">The ListFetchedEventHandler is invoked when the list is successfully retrieved
    /// from the database and merged with the local cached lists.</param>
    /// 
    public void UpdateLists(string[] args, ListFetchedEventHandler handler)
    {
      // Only names already in the cache are refreshed. Unknown names are skipped without error.
      foreach (string name in args)
      {
        if (this.Contains(name))
          SubmitPayload(name, handler, true ); 
      }
    }

    private void SubmitPayload(string listKey, ListFetchedEventHandler listFetchedHandler, bool replaceCachedList)
    {
      ReferenceListCacheServiceAgent serviceAgent= new ReferenceListCacheServiceAgent(
        listKey, WorkManager.Instance.MyServiceAgentRegistry );

      serviceAgent.ListFetchedHandler = listFetchedHandler;
      serviceAgent.ReplaceOnMerge = replaceCachedList; 
      serviceAgent.WorkCompleted += ListFetchRequestCompleted;
      // The Guid is tracked so Dispose can unregister agents still pending.
      mServiceAgents.Add(serviceAgent.Guid);
      // The factory method is named by a string, so renaming it must be matched here. listKey is
      // the argument passed to GetLookupList.
      WorkManager.Instance.DoBackgroundWorkQueued(RequestPriority.Normal,
      new InstanceWorkMethodProxyContext(ReferenceListFactory, "GetLookupList") , serviceAgent.Guid ,
      new ServiceAgentContext(GenericWorkResponseAgent.CallbackMethodName) , listKey);
    }

    /// <summary>
    /// flush out any registered lists so the next GetLookupList() call will do
    /// a refresh
    /// </summary>
    public void Flush()
    {
      mListRegistry.Flush();
    }
    #endregion 
    #region Properties


    /// <summary>
    /// The default instance of ReferenceListCache that consumers can use.
    /// </summary>
    public static readonly ReferenceListCache Instance = new ReferenceListCache();



    /// <summary>
    /// When set and called off its thread, completion work is marshalled to this control's thread.
    /// </summary>
    public Control Control
    {
      get;
      set;
    }

    /// <summary>
    /// When true the InvokeRequired property will return  a value that indicates whether the calling thread 
    /// must call GetList.
    /// This property is mainly useful for Windows services. 
    /// </summary> 
    public bool InvokeRequired
    { get; set; }


		/// <summary>
		/// To be insync with the currently logged on user profile, the developer should set AlwaysFetchFromDB to true
		/// </summary>  
    public bool AlwaysFetchFromDB
    {
      set;
      get;
    }

    
    public IReferenceListFactory ReferenceListFactory
    { get; set; }


    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!mDisposed)
      {
        if (disposing)
        {
          // Service agents are managed objects, so they are released only from Dispose and never
          // from the finalizer.
          if (mServiceAgents.Count > 0)
          {
            UnregisterPendingServiceAgents();
          }
          ReferenceListFactory = null;
        }
      }
      // Set on both paths, so a later Dispose call does nothing.
      mDisposed = true;
    }

    #endregion

    #region Destructor

    /// <summary>
    /// Passes false, so the finalizer touches no managed state.
    /// </summary>
    ~ReferenceListCache()
    {
      Dispose(false);
    }
    #endregion

    #region MemberFields
    private readonly ListRegistry mListRegistry;
    private List<Guid> mServiceAgents; 
    private readonly AsyncOperation mAsyncOp;
    private bool mDisposed;
    #endregion

  }


  internal class ReferenceListCacheServiceAgent : GenericUIWorkResponseAgent
  {
    private readonly string mListKey;
    #region Constructors
    internal ReferenceListCacheServiceAgent(string listKey, ServiceAgentRegistry registry) : base(registry)
    {
      mListKey = listKey; 
    }
    #endregion

    #region Properties
    public bool ReplaceOnMerge
    {
      get;
      set; 
    }

    public string ListKey
    {
      get { return mListKey; }
    }

    public ListFetchedEventHandler ListFetchedHandler
    {
      get;
      set; 
    }
    #endregion

  }

}
