using System;

namespace Alsavia.Threading
{
    /// <summary>
    /// Delegate used to invoke the target method of the background work
    /// </summary>
    /// <param name="typesOfTargetMethod">Represents the types in order  for the TargetMethod</param>
    /// <param name="dataToPassIn">Represents the data to pass in to the targetmethod</param>
    /// <returns>The result of the work</returns>
    public delegate object WorkMethod(Type[] typesOfTargetMethod, Object[] dataToPassIn);
}
