// Stand-in for the CSLA data portal, which no registry here serves: the members that the reference
// list cache and its session call. The fetch runs in this process; there is no remote portal.
using System;
using System.Reflection;

namespace CSLA
{
  /// <summary>
  /// Criteria of a fetch. ObjectType is the type of business object that the criteria fetches.
  /// </summary>
  public abstract class CriteriaBase
  {
    private readonly Type mObjectType;

    protected CriteriaBase(Type objectType)
    {
      mObjectType = objectType;
    }

    public Type ObjectType
    {
      get { return mObjectType; }
    }
  }

  public static class DataPortal
  {
    /// <summary>
    /// Creates an object of the criteria's ObjectType and calls its DataPortal_Fetch(criteria).
    /// </summary>
    public static object Fetch(object criteria)
    {
      Type objectType = ((CriteriaBase)criteria).ObjectType;
      object businessObject = Activator.CreateInstance(objectType, true);
      MethodInfo fetch = objectType.GetMethod("DataPortal_Fetch",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      try
      {
        fetch.Invoke(businessObject, new object[] { criteria });
      }
      catch (TargetInvocationException ex)
      {
        throw new DataPortalException("DataPortal.Fetch failed", ex.InnerException, businessObject);
      }
      return businessObject;
    }
  }

  /// <summary>
  /// A failed data portal call: the original exception and the object it was working on.
  /// </summary>
  public class DataPortalException : Exception
  {
    private readonly object mBusinessObject;

    public DataPortalException(string message, Exception innerException, object businessObject)
      : base(message, innerException)
    {
      mBusinessObject = businessObject;
    }

    public object BusinessObject
    {
      get { return mBusinessObject; }
    }
  }
}
