/*
 * Shared test helpers for work that finishes on other threads. Work supplies methods that are run
 * by name, including one that can be held mid-run. Inbox collects values that handlers put from
 * other threads, and its Take fails the test on a timeout instead of hanging. Ui starts a single
 * form with its own message loop that the tests use as a UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Alsavia.Threading.ServiceAgentManagement;
using Xunit;

// WorkManager.Instance and ReferenceListCache.Instance are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Work methods run by name from the tests.
    /// </summary>
    public class Work
    {
        /// <summary>
        /// Starts open so Held returns at once, and a test resets it to keep Held blocked until it
        /// sets it again.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
        /// <summary>
        /// Set when Held begins, so a test can tell that the work is actually running before it
        /// acts.
        /// </summary>
        public readonly ManualResetEventSlim Started = new ManualResetEventSlim(false);

        public int Square(int x)
        {
            return x * x;
        }

        public static int Twice(int x)
        {
            return 2 * x;
        }

        public string Describe(object o)
        {
            return "object " + o;
        }

        public int Fail(string message)
        {
            throw new InvalidOperationException(message);
        }

        public int Held(int x)
        {
            Started.Set();
            Gate.Wait();
            return x;
        }
    }

    /// <summary>
    /// Collects what arrives on other threads; Take waits for the next item.
    /// </summary>
    public class Inbox<T>
    {
        private readonly BlockingCollection<T> mItems = new BlockingCollection<T>();

        public void Put(T item)
        {
            mItems.Add(item);
        }

        public T Take()
        {
            T item;
            // TryTake returns false after the timeout, and the assert then fails the test instead
            // of returning a default value.
            Assert.True(mItems.TryTake(out item, Wait.Timeout), "nothing arrived in time");
            return item;
        }

        /// <summary>
        /// For checking that nothing arrives: waits only a moment.
        /// </summary>
        public bool IsEmptyAfterMoment()
        {
            T item;
            // Waits 300 ms, which is a heuristic: an item that arrives later than that goes
            // unnoticed.
            return !mItems.TryTake(out item, 300);
        }

        public static Inbox<object> Listen(ServiceAgent agent)
        {
            var inbox = new Inbox<object>();
            // The agent passes a failed work's exception as its Result, so the inbox then receives
            // the exception.
            agent.WorkCompleted += (sender, args) => inbox.Put(args.Result);
            return inbox;
        }
    }

    public static class Wait
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public static void Until(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, Timeout), "condition not met in time");
        }
    }

    /// <summary>
    /// One form with a running message loop on its own background thread, shared by the tests.
    /// </summary>
    public static class Ui
    {
        public static readonly Form Form;
        public static readonly Thread Thread;

        /// <summary>
        /// The form is created on its own thread because a form belongs to the thread that makes
        /// it, and Windows Forms needs that thread to be STA. The thread is a background one, so it
        /// does not keep the test process alive.
        /// </summary>
        static Ui()
        {
            var shown = new ManualResetEventSlim();
            Form form = null;
            Thread = new Thread(() =>
            {
                form = new Form();
                form.Shown += (sender, args) => shown.Set();
                Application.Run(form);
            });
            Thread.IsBackground = true;
            Thread.SetApartmentState(ApartmentState.STA);
            Thread.Start();
            // Invoke needs the form's handle, which exists once Shown has fired. Setting the event
            // also makes the form variable's write visible to this thread.
            Assert.True(shown.Wait(Wait.Timeout), "the form was not shown");
            Form = form;
        }

        public static T Invoke<T>(Func<T> func)
        {
            // Runs func on the form's thread and blocks until it returns, so whatever func creates
            // is made on the UI thread.
            return (T)Form.Invoke(func);
        }
    }
}
