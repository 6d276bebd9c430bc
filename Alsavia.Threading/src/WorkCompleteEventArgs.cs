/*
 * Carries a completed work's data, which is set once in the constructor and read-only afterwards.
 */
using System;

namespace Alsavia.Threading
{
    public class WorkCompleteEventArgs : EventArgs
    {
        private readonly object mData;

        public Object Data
        {
            get { return mData; }
        }

        public WorkCompleteEventArgs(Object data)
        {
            mData = data;
        }
    }
}
