using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting.Messaging;

using CSLA;

namespace OblaVo.CSLAUtils.Session
{
  /// <summary>
  /// The data portal session that fetches lists by criteria, at once or on a background thread.
  /// </summary>
  public class Session2
  {
    private delegate IList GetListMethod(CriteriaBase criteria);

    private static readonly Session2 mInstance = new Session2();

    /// <summary>
    /// Where this process runs; "Server" makes the reference list cache fetch at once.
    /// </summary>
    public static string Location { get; set; }

    public static Session2 Instance()
    {
      return mInstance;
    }

    public IList GetList(CriteriaBase criteria)
    {
      return (IList)DataPortal.Fetch(criteria);
    }

    /// <summary>
    /// Fetches on a background thread; state comes back as the result's AsyncState.
    /// </summary>
    public IAsyncResult BeginGetList(CriteriaBase criteria, AsyncCallback callback, object state)
    {
      GetListMethod getList = GetList;
      return getList.BeginInvoke(criteria, callback, state);
    }

    /// <summary>
    /// A failed fetch is thrown wrapped, with its DataPortalException as the InnerException.
    /// </summary>
    public IList EndGetList(IAsyncResult ar)
    {
      GetListMethod getList = (GetListMethod)((AsyncResult)ar).AsyncDelegate;
      try
      {
        return getList.EndInvoke(ar);
      }
      catch (Exception ex)
      {
        throw new TargetInvocationException(ex);
      }
    }
  }
}
