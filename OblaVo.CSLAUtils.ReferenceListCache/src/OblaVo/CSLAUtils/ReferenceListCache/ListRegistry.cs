using System;
using System.Collections;

using CSLA;
using OblaVo.CSLAUtils.Session;

namespace OblaVo.CSLAUtils.ReferenceListCache
{
	/// <summary>
	/// A list registry entry
	/// </summary>
  internal class ListRegistryEntry
  {

    /// <summary>
    /// IsFetched is true once a fetch has completed or while one is in flight, because callers set
    /// it before sending the request. A false value makes the next GetList fetch again.
    /// </summary>
    public ReadOnlyCollectionBase Collection;
    public bool IsFetched;

		/// <summary>
		/// Initializes a new instance of the ListRegistryEntry class
		/// </summary>
		/// <param name="collection">The list to register.</param> 
		/// <param name="isFetched">Is Fetched value.</param> 
    public ListRegistryEntry(ReadOnlyCollectionBase collection, bool isFetched)
    {
      Collection = collection;
      IsFetched = isFetched;
    }
  }
  
	/// <summary>
	/// A list registry class. This implementation caches a lookup list a give the clien whatever
	/// single list requested. 
	/// </summary>
  public class ListRegistry
  {
    private readonly Hashtable mListCache;

    #region Constructors
		/// <summary>
		/// Initializes a new instance of the ListRegistry class
		/// </summary>
    internal ListRegistry()
    {
      // The synchronized wrapper covers single reads and writes. The check-then-add in
      // AddListToCache still needs the separate lock.
      mListCache = Hashtable.Synchronized(new Hashtable());
    }
    #endregion
    #region Methods


		/// <summary>
		/// Returns a list from the ListRegistry. 
		/// </summary>
		/// <param name="listType">The type of list needed.</param>  
		/// <param name="list">The list to be retrieved.</param>  
		/// <param name="isFetched">Wether the lsit has been fetched or not
		/// The list may or may not be from the database.</param>  
    internal void RetrieveList(Type listType, out ReadOnlyCollectionBase list, out bool isFetched)
    {
      RetrieveList(listType.ToString(), out list, out isFetched);
    } 

		/// <summary>
		/// Returns a list from the ListRegistry. 
		/// </summary>
		/// <param name="listTypeName">The requested list type name.</param>  
		/// <param name="list">The list to be retrieved.</param>  
		/// <param name="isFetched">Wether the lsit has been fetched or not
    ///	The list may or may not be from the database.</param> 
    internal void RetrieveList(string listTypeName, out ReadOnlyCollectionBase list, out bool isFetched)
    {
      // With no entry for the key, callers get a null list with isFetched false.
      list = null; 
      isFetched = false;
      ListRegistryEntry listEntry = RetrieveList(listTypeName);
      if (listEntry != null)
      {
        list = listEntry.Collection;
        isFetched = listEntry.IsFetched;
      }
    }

    private ListRegistryEntry RetrieveList(string listTypeName)
    {
      return (ListRegistryEntry) mListCache[listTypeName];
    }

    internal void AddListToCache(ReadOnlyCollectionBase list, bool isFetched)
    {
      AddListToCache(list.GetType().ToString(), list, isFetched);
    }

    internal void AddListToCache(string listTypeName, ReadOnlyCollectionBase list, bool isFetched)
    {
      // When an entry already exists, the list passed in is ignored and only the flag changes.
      // Callers keep holding the first registered collection.
      ListRegistryEntry listEntry = RetrieveList(listTypeName);
      if (listEntry == null)
      {
        lock (@lock)
        {
          // Checked again under the lock, since another thread may have added the key after the
          // unlocked lookup above.
          if (!mListCache.Contains(listTypeName))
            mListCache.Add(listTypeName, new ListRegistryEntry(list, isFetched));
        }
      }
      else
        listEntry.IsFetched = isFetched;
    }

    internal bool Contains(string listName)
    {
      bool contains;
      lock (@lock)
      {
        contains = mListCache.Contains(listName);
      }
      return contains;
    }

    internal void UpdateCachedList(ReadOnlyCollectionBase newList, bool replace)
    {
      UpdateCachedList(newList.GetType().ToString(), newList, replace);
    }

    internal void UpdateCachedList(string listKey, ReadOnlyCollectionBase newList, bool replace)
    {
      ListRegistryEntry listEntry = RetrieveList(listKey);
      if (listEntry != null)
      {
        ICachedList cachedList = listEntry.Collection as ICachedList;
        if (cachedList != null)
        {
          if (replace)
            cachedList.ReplaceList(newList);
          else
            cachedList.MergeList(newList);
        }
        // The flag is set even when the cached collection is not an ICachedList. In that case
        // newList is not kept.
        listEntry.IsFetched = true ;
      }
    }

    internal void SetListFetched(string listTypeName, bool fetchedValue)
    {
      ListRegistryEntry listEntry = RetrieveList(listTypeName);
      if (listEntry != null)
        listEntry.IsFetched = fetchedValue;
    }

    internal void SetListFetched(Type listType, bool fetchedValue)
    {
      SetListFetched(listType.ToString(), fetchedValue);
    }

    internal void Flush()
    {
      // Lists already handed out stay with their holders. Only the registry forgets them, so the
      // next GetList creates and fetches a new instance.
      mListCache.Clear();
    }
    #endregion
    
    /// <summary>
    /// Static, so every ListRegistry instance shares this one lock.
    /// </summary>
    private static readonly object @lock = new object();

  }
}
