/*
 * Tests the threading library from the work manager down to its queues and registry. Work runs on
 * a Work instance or type, called by method name through proxy contexts or by assembly and type
 * names. GenericWorkResponseAgent passes each result or exception on to an Inbox, which the test
 * then takes from. Most tests build their own WorkManager or BackgroundWorkManager with a private
 * ServiceAgentRegistry and dispose it, so no state carries over to the next test. The wrapper and
 * UI agent tests create agents on the Ui form's thread to check which thread their events arrive
 * on. The queue, registry and logger tests call their types directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Alsavia.Threading;
using Alsavia.Threading.Processor;
using Alsavia.Threading.Queue;
using Alsavia.Threading.ServiceAgentManagement;
using OblaVo.CommonStructures;
using Xunit;

namespace Tests
{
    public class ThreadingTests
    {
        /// <summary>
        /// The context names the response agent's callback method, and every payload in these tests
        /// shares it.
        /// </summary>
        private static readonly ServiceAgentContext Callback = new ServiceAgentContext(GenericWorkResponseAgent.CallbackMethodName);
        private readonly Work mWork = new Work();

        /// <summary>
        /// Builds a proxy that calls the named method on this test's Work instance.
        /// </summary>
        private ProxyContextBase Method(string name)
        {
            return new InstanceWorkMethodProxyContext(mWork, name);
        }

        private Payload NewPayload(RequestPriority priority, ServiceAgent agent, string method, params object[] data)
        {
            // A null agent gets a new random Guid that no registry holds, for payloads whose
            // results must reach nobody.
            return new Payload(priority, Method(method), agent == null ? Guid.NewGuid() : agent.Guid, Callback, data);
        }

        [Fact]
        public void QueuedWorkRunsOnlyAfterStartThroughEachOverload()
        {
            // The manager is not started yet, so queued work has to wait in the queue.
            using (var manager = new WorkManager())
            {
                var agent = new GenericWorkResponseAgent(manager.MyServiceAgentRegistry);
                var results = Inbox<object>.Listen(agent);

                manager.DoBackgroundWorkQueued(RequestPriority.Normal, Method("Square"), agent.Guid, Callback, 3);
                // Nothing arrives while the manager is unstarted, and Start then releases the
                // queued square of 3.
                Assert.True(results.IsEmptyAfterMoment());
                manager.Start();
                Assert.Equal(9, results.Take());

                // This overload takes the assembly, type and method names plus a flag, which is
                // false for the instance method Square and true for the static Twice.
                manager.DoBackgroundWorkQueued(RequestPriority.Normal, "Tests", "Tests.Work", "Square", false, agent.Guid, Callback, 4);
                Assert.Equal(16, results.Take());
                manager.DoBackgroundWorkQueued(RequestPriority.Normal, "Tests", "Tests.Work", "Twice", true, agent.Guid, Callback, 5);
                Assert.Equal(10, results.Take());
                // The explicit parameter types select Describe(object) for the int argument, so 6
                // arrives boxed and the result is object 6.
                manager.DoBackgroundWorkQueued(RequestPriority.Normal, Method("Describe"), agent.Guid, Callback, new[] { typeof(object) }, 6);
                Assert.Equal("object 6", results.Take());
            }
        }

        [Fact]
        public void HighIsServedBeforeNormalWithOneBackgroundThread()
        {
            using (var manager = new WorkManager())
            {
                // With one thread, queued items are served strictly in priority order.
                manager.MaxBackgroundThreads = 1;
                var agent = new GenericWorkResponseAgent(manager.MyServiceAgentRegistry);
                var results = Inbox<object>.Listen(agent);
                manager.DoBackgroundWorkQueued(RequestPriority.Normal, Method("Square"), agent.Guid, Callback, 1);
                manager.DoBackgroundWorkQueued(RequestPriority.Normal, Method("Square"), agent.Guid, Callback, 2);
                // Queued last but High, so its square, 9, is expected first, followed by the
                // Normal items in arrival order: 1 then 4.
                manager.DoBackgroundWorkQueued(RequestPriority.High, Method("Square"), agent.Guid, Callback, 3);
                // Starting only after all three are queued lets the single thread see the whole
                // queue.
                manager.Start();

                Assert.Equal(new object[] { 9, 1, 4 }, new[] { results.Take(), results.Take(), results.Take() });
            }
        }

        [Fact]
        public void ImmediateWorkRunsWithoutStartThroughEachOverload()
        {
            using (var manager = new WorkManager())
            {
                var agent = new GenericWorkResponseAgent(manager.MyServiceAgentRegistry);
                var results = Inbox<object>.Listen(agent);

                manager.DoBackgroundWorkNow(Method("Square"), agent.Guid, Callback, 3);
                Assert.Equal(9, results.Take());
                // Describe(object) is chosen by the types array here too.
                manager.DoBackgroundWorkNow(Method("Describe"), agent.Guid, Callback, new[] { typeof(object) }, 4);
                Assert.Equal("object 4", results.Take());
                manager.DoBackgroundWorkNow("Tests", "Tests.Work", "Square", false, agent.Guid, Callback, 5);
                Assert.Equal(25, results.Take());
                // The static Twice called by type name with an explicit int parameter type doubles
                // 6 to 12.
                manager.DoBackgroundWorkNow("Tests", "Tests.Work", "Twice", true, agent.Guid, Callback, new[] { typeof(int) }, 6);
                Assert.Equal(12, results.Take());
            }
        }

        [Fact]
        public void FailingWorkRaisesErrorAndReachesTheAgentOnBothPaths()
        {
            using (var manager = new WorkManager())
            {
                var errors = new Inbox<Exception>();
                // Handlers run on worker threads, so they put the exceptions into an inbox.
                manager.Error += (sender, args) => errors.Put(args.Exception);
                var agent = new GenericWorkResponseAgent(manager.MyServiceAgentRegistry);
                var results = Inbox<object>.Listen(agent);
                manager.Start();

                manager.DoBackgroundWorkQueued(RequestPriority.Normal, Method("Fail"), agent.Guid, Callback, "queued");
                var queued = errors.Take();
                Assert.Equal("queued", queued.Message);
                // The agent receives the very exception that Error reported, on the queued path
                // and, below, on the immediate path.
                Assert.Same(queued, results.Take());

                manager.DoBackgroundWorkNow(Method("Fail"), agent.Guid, Callback, "now");
                var now = errors.Take();
                Assert.Equal("now", now.Message);
                Assert.Same(now, results.Take());
            }
        }

        [Fact]
        public void AnErrorHandlerReplacesTheExceptionTheAgentReceives()
        {
            var registry = new ServiceAgentRegistry();
            using (var manager = new BackgroundWorkManager(registry))
            {
                var replacement = new ApplicationException("replaced");
                // Setting args.Exception replaces what is passed on, so the agent receives this
                // replacement and not the original.
                manager.Error += (sender, args) => args.Exception = replacement;
                var agent = new GenericWorkResponseAgent(registry);
                var results = Inbox<object>.Listen(agent);
                manager.Start();

                manager.SubmitPayload(NewPayload(RequestPriority.Normal, agent, "Fail", "original"));
                Assert.Same(replacement, results.Take());
            }
        }

        [Fact]
        public void BackgroundWorkManagerRaisesItsEventsForAPayload()
        {
            var registry = new ServiceAgentRegistry();
            using (var bwm = new BackgroundWorkManager(registry))
            {
                // Used through the interface so the test covers its events and members.
                IBackgroundWorkManager manager = bwm;
                var agent = new GenericWorkResponseAgent(registry);
                var results = Inbox<object>.Listen(agent);
                var requestLengths = new Inbox<int>();
                var responseLengths = new Inbox<int>();
                var successes = new Inbox<object>();
                var processed = new Inbox<int>();
                var times = new Inbox<Guid>();
                manager.RequestQueueLengthChange += (sender, args) => requestLengths.Put(args.Value);
                manager.ResponseQueueLengthChange += (sender, args) => responseLengths.Put(args.Value);
                manager.Success += (sender, args) => successes.Put(args.Result);
                manager.ProcessedPayloads += (sender, args) => processed.Put(args.Value);
                manager.ProcessingTime += (sender, args) => times.Put(args.ID);

                var payload = NewPayload(RequestPriority.Normal, agent, "Square", 7);
                // Submitting before Start is accepted and raises a request queue length of 1.
                Assert.True(manager.SubmitPayload(payload));
                Assert.Equal(1, requestLengths.Take());
                Assert.Equal(1, manager.CurrentPayloads);
                manager.Start();
                // Start also sets State, which the test reads straight back.
                Assert.Equal(ControllerState.Started, manager.State);

                Assert.Equal(49, results.Take());
                Assert.Equal(49, successes.Take());
                // The request queue drops back to 0 once the processor takes the payload.
                Assert.Equal(0, requestLengths.Take());
                // The response processor may already have taken the response when the length is read.
                Assert.InRange(responseLengths.Take(), 0, 1);
                // One payload has been processed, and the processing time event names it by its
                // ID.
                Assert.Equal(1, processed.Take());
                Assert.Equal(payload.ID, times.Take());
                // The payload leaves the current count once its result has been delivered.
                Assert.Equal(0, manager.CurrentPayloads);
            }
        }

        [Fact]
        public void SubmitPayloadAnswersFalseAtTheCapAndThrowsAfterDispose()
        {
            IBackgroundWorkManager manager = new BackgroundWorkManager(new ServiceAgentRegistry());
            // With a cap of 1 the second submission is refused without an exception. These
            // payloads never run because the manager is not started, so the first one keeps the
            // count at 1.
            manager.MaxPayloads = 1;
            Assert.True(manager.SubmitPayload(NewPayload(RequestPriority.Normal, null, "Square", 1)));
            Assert.False(manager.SubmitPayload(NewPayload(RequestPriority.Normal, null, "Square", 2)));
            Assert.Equal(1, manager.CurrentPayloads);

            manager.Dispose();
            // After Dispose, submitting throws instead of returning false.
            Assert.Throws<ObjectDisposedException>(() => manager.SubmitPayload(NewPayload(RequestPriority.Normal, null, "Square", 3)));
        }

        [Fact]
        public void AtThePayloadCapTheRefusalReachesTheAgent()
        {
            using (var manager = new WorkManager())
            {
                // Through WorkManager the refusal is not a return value; the agent receives it as
                // an InvalidOperationException.
                manager.MaxPayloads = 1;
                var agent = new GenericWorkResponseAgent(manager.MyServiceAgentRegistry);
                var results = Inbox<object>.Listen(agent);
                manager.DoBackgroundWorkQueued(RequestPriority.Normal, Method("Square"), agent.Guid, Callback, 1);
                manager.DoBackgroundWorkQueued(RequestPriority.Normal, Method("Square"), agent.Guid, Callback, 2);
                // With the manager unstarted, the first payload is still queued, so the exception
                // comes from the second submission.
                Assert.IsType<InvalidOperationException>(results.Take());
            }

            var registry = new ServiceAgentRegistry();
            using (var manager = new BackgroundWorkManager(registry))
            using (var wrapper = new BackgroundWorkWrapper(manager))
            {
                manager.MaxPayloads = 1;
                var exceptions = new Inbox<Exception>();
                wrapper.WorkException += (sender, args) => exceptions.Put(args.MyException);
                // Agents are created on the UI thread, and the wrapper reports the refusal through
                // WorkException.
                wrapper.BeginWork(RequestPriority.Normal, Method("Square"), Ui.Invoke(() => new GenericWorkServiceAgent(wrapper, registry)), 1);
                wrapper.BeginWork(RequestPriority.Normal, Method("Square"), Ui.Invoke(() => new GenericWorkServiceAgent(wrapper, registry)), 2);
                Assert.IsType<InvalidOperationException>(exceptions.Take());
            }
        }

        [Fact]
        public void ThePayloadCountStaysRightWhileSubmissionsAndCompletionsOverlap()
        {
            var registry = new ServiceAgentRegistry();
            using (var manager = new BackgroundWorkManager(registry))
            {
                var agent = new GenericWorkResponseAgent(registry);
                int completed = 0;
                agent.WorkCompleted += (sender, args) => System.Threading.Interlocked.Increment(ref completed);
                manager.Start();
                // Two threads submit 20000 payloads each while the started manager completes them.
                // The count ends at 0 only if no increment or decrement is lost.
                System.Threading.ThreadStart submit = () =>
                {
                    for (int i = 0; i < 20000; i++)
                    {
                        manager.SubmitPayload(NewPayload(RequestPriority.Normal, agent, "Square", i));
                    }
                };
                new System.Threading.Thread(submit).Start();
                submit();
                // 40000 is 2 × 20000, that is every payload from both threads.
                Wait.Until(() => completed == 40000);
                Assert.Equal(0, manager.CurrentPayloads);
            }
        }

        [Fact]
        public void DisposingTheRequestProcessorWaitsForACompletionInFlight()
        {
            var registry = new ServiceAgentRegistry();
            var requests = new RequestQueue();
            var waitHandle = new System.Threading.AutoResetEvent(false);
            var inCallback = new System.Threading.ManualResetEventSlim();
            var closedInCallback = new Inbox<bool>();
            // The processor is driven directly with its own queue, wait handle and registry so
            // that its disposal can be timed against a completion.
            var processor = new RequestProcessor(requests, waitHandle, registry)
            {
                // Gives disposal half a second to close the wait handle that the completion still
                // has to set.
                ControllerCallBack = (p, result) =>
                {
                    inCallback.Set();
                    // Reports whether disposal closed the wait handle within half a second while
                    // the completion was still running. The test expects it did not.
                    closedInCallback.Put(System.Threading.SpinWait.SpinUntil(() => waitHandle.SafeWaitHandle.IsClosed, 500));
                }
            };
            var payload = NewPayload(RequestPriority.Normal, new GenericWorkResponseAgent(registry), "Square", 2);
            // Enqueued before Start, so the processor finds the payload at once.
            requests.Enqueue(payload, payload.Priority);
            processor.Start();
            Assert.True(inCallback.Wait(Wait.Timeout));
            processor.Dispose();
            // Disposal waited for the completion in flight, and the handle is closed only after
            // the callback returns.
            Assert.False(closedInCallback.Take());
            Wait.Until(() => waitHandle.SafeWaitHandle.IsClosed);
        }

        [Fact]
        public void StopHoldsRequestsAndStopResponseProcessorHoldsResults()
        {
            var registry = new ServiceAgentRegistry();
            using (var manager = new BackgroundWorkManager(registry))
            {
                var agent = new GenericWorkResponseAgent(registry);
                var results = Inbox<object>.Listen(agent);
                manager.Start();

                // With the response processor stopped, results wait in the response queue.
                manager.StopResponseProcessor();
                manager.SubmitPayload(NewPayload(RequestPriority.Normal, agent, "Square", 2));
                Wait.Until(() => manager.ResponseQueueLength == 1);
                Assert.True(results.IsEmptyAfterMoment());
                manager.StartResponseProcessor();
                // Restarting the response processor delivers the held result, the square of 2.
                Assert.Equal(4, results.Take());

                // Stop holds new requests in the request queue until the next Start.
                manager.Stop();
                Assert.Equal(ControllerState.Stopped, manager.State);
                manager.SubmitPayload(NewPayload(RequestPriority.Normal, agent, "Square", 3));
                Assert.True(results.IsEmptyAfterMoment());
                Assert.Equal(1, manager.RequestQueueLength);
                manager.Start();
                Assert.Equal(9, results.Take());
            }
        }

        [Fact]
        public void ARemovedAgentGetsNoResultAndItsPayloadLeavesTheCount()
        {
            var registry = new ServiceAgentRegistry();
            using (var manager = new BackgroundWorkManager(registry))
            {
                // Removed while queued: the request processor drops it.
                var queued = new GenericWorkResponseAgent(registry);
                var queuedResults = Inbox<object>.Listen(queued);
                manager.SubmitPayload(NewPayload(RequestPriority.Normal, queued, "Square", 2));
                // Removed before Start, so the payload is taken from the queue but no agent can be
                // found for it.
                registry.Remove(queued.Guid);
                manager.Start();
                Wait.Until(() => manager.CurrentPayloads == 0);

                // Removed while running: the response processor drops it.
                var running = new GenericWorkResponseAgent(registry);
                var runningResults = Inbox<object>.Listen(running);
                // Holding Held keeps the work running while its agent is removed.
                mWork.Gate.Reset();
                manager.SubmitPayload(NewPayload(RequestPriority.Normal, running, "Held", 3));
                Assert.True(mWork.Started.Wait(Wait.Timeout));
                registry.Remove(running.Guid);
                mWork.Gate.Set();
                // Either way, the payload still leaves the current count.
                Wait.Until(() => manager.CurrentPayloads == 0);

                Assert.True(queuedResults.IsEmptyAfterMoment());
                Assert.True(runningResults.IsEmptyAfterMoment());
            }
        }

        [Fact]
        public void UiAgentRaisesWorkCompletedOnItsContext()
        {
            using (var manager = new WorkManager())
            {
                // Created on the UI thread, so WorkCompleted is expected there, even though the
                // work runs on a worker thread.
                var agent = Ui.Invoke(() => new GenericUIWorkResponseAgent(manager.MyServiceAgentRegistry));
                var threads = new Inbox<System.Threading.Thread>();
                agent.WorkCompleted += (sender, args) => threads.Put(System.Threading.Thread.CurrentThread);

                manager.DoBackgroundWorkNow(Method("Square"), agent.Guid, Callback, 2);
                Assert.Same(Ui.Thread, threads.Take());
            }
        }

        [Fact]
        public void WrapperRaisesWorkCompleteAndWorkExceptionOnTheAgentContextOnce()
        {
            var registry = new ServiceAgentRegistry();
            using (var manager = new BackgroundWorkManager(registry))
            using (var wrapper = new BackgroundWorkWrapper(manager))
            {
                // One thread keeps the two later BeginWork calls in order.
                manager.MaxBackgroundThreads = 1;
                manager.Start();
                var events = new Inbox<Tuple<System.Threading.Thread, object>>();
                wrapper.WorkComplete += (sender, args) => events.Put(Tuple.Create(System.Threading.Thread.CurrentThread, args.Data));
                wrapper.WorkException += (sender, args) => events.Put(Tuple.Create(System.Threading.Thread.CurrentThread, (object)args.MyException));
                var agent = Ui.Invoke(() => new GenericWorkServiceAgent(wrapper, registry));
                var failing = Ui.Invoke(() => new GenericWorkServiceAgent(wrapper, registry));

                // The wrapper sends the result to the agent, which raises WorkComplete on the UI
                // thread.
                wrapper.BeginWork(RequestPriority.Normal, Method("Square"), agent, 5);
                var complete = events.Take();
                Assert.Same(Ui.Thread, complete.Item1);
                Assert.Equal(25, complete.Item2);
                // The posted callback unregisters the agent after raising WorkComplete; this waits for it.
                Ui.Invoke(() => 0);

                // The first agent was unregistered, so only the failing agent's result arrives.
                wrapper.BeginWork(RequestPriority.Normal, Method("Square"), agent, 6);
                // This overload passes a null proxy along with assembly, type and method names,
                // and the failure reaches WorkException on the UI thread.
                wrapper.BeginWork(RequestPriority.Normal, null, "Tests", "Tests.Work", "Fail", false, failing, "boom");
                var exception = events.Take();
                Assert.Same(Ui.Thread, exception.Item1);
                Assert.Equal("boom", Assert.IsType<InvalidOperationException>(exception.Item2).Message);
                // Nothing else arrives, so the result of the unregistered agent's second call is
                // never delivered.
                Assert.True(events.IsEmptyAfterMoment());
            }
        }

        [Fact]
        public void QueuesKeepTheirOrder()
        {
            var requests = new RequestQueue();
            // No work arguments are needed, since these payloads only test ordering.
            var normal1 = NewPayload(RequestPriority.Normal, null, "Square");
            var high1 = NewPayload(RequestPriority.High, null, "Square");
            var normal2 = NewPayload(RequestPriority.Normal, null, "Square");
            var high2 = NewPayload(RequestPriority.High, null, "Square");
            foreach (var p in new[] { normal1, high1, normal2, high2 })
            {
                requests.Enqueue(p, p.Priority);
            }
            // Highs come first in arrival order, then the Normals in arrival order.
            Assert.Equal(new[] { high1, high2, normal1, normal2 }, new[] { requests.Dequeue(), requests.Dequeue(), requests.Dequeue(), requests.Dequeue() });
            // An empty request queue yields null rather than throwing.
            Assert.Null(requests.Dequeue());

            requests.Enqueue(normal1, normal1.Priority);
            // Sleeps 60 ms but checks only for 50, leaving margin for timer resolution.
            System.Threading.Thread.Sleep(60);
            Assert.True(requests.Dequeue().MillisecondsElapsed >= 50);

            var responses = new ResponseQueue();
            responses.Enqueue(new ResponseQueueMessage(normal1, 1));
            responses.Enqueue(new ResponseQueueMessage(high1, 2));
            responses.Enqueue(new ResponseQueueMessage(normal2, 3));
            // Responses are ordered by their payload's priority, so high1's result 2 comes out
            // first, then 1 and 3 in arrival order.
            Assert.Equal(new object[] { 2, 1, 3 }, new[] { responses.Dequeue().Result, responses.Dequeue().Result, responses.Dequeue().Result });
            Assert.Null(responses.Dequeue());

            var lockFree = new LockFreeQueue<string>();
            lockFree.Enqueue("a");
            lockFree.Enqueue("b");
            Assert.Equal("a", lockFree.Dequeue());
            Assert.Equal("b", lockFree.Dequeue());
            Assert.Null(lockFree.Dequeue());
            // The lock-free queue is plain first-in first-out: a priority Enqueue and Count both
            // throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => lockFree.Enqueue("c", RequestPriority.High));
            Assert.Throws<NotSupportedException>(() => lockFree.Count);
        }

        [Fact]
        public void LockFreeQueueKeepsEveryItemOfConcurrentProducers()
        {
            // Four producers are released together by go so their enqueues overlap, and every one
            // of the 4 × 100000 items must survive.
            var queue = new LockFreeQueue<object>();
            var go = new System.Threading.ManualResetEventSlim();
            System.Threading.ThreadStart produce = () =>
            {
                go.Wait();
                for (int i = 0; i < 100000; i++)
                {
                    queue.Enqueue(i);
                }
            };
            var producers = new System.Threading.Thread[4];
            for (int i = 0; i < producers.Length; i++)
            {
                producers[i] = new System.Threading.Thread(produce);
                producers[i].Start();
            }
            go.Set();
            Array.ForEach(producers, producer => producer.Join());
            int received = 0;
            // Null ends the loop, which is sound because boxed ints are never null.
            while (queue.Dequeue() != null)
            {
                received++;
            }
            Assert.Equal(400000, received);
        }

        /// <summary>
        /// Reports Guid.Empty, which the registry rejects when the base constructor registers the
        /// agent.
        /// </summary>
        private class EmptyGuidAgent : ServiceAgent
        {
            public EmptyGuidAgent(ServiceAgentRegistry registry) : base(registry)
            {
            }

            public override Guid Guid
            {
                get { return Guid.Empty; }
            }
        }

        [Fact]
        public void RegistryRegistersFindsAndRemovesAgents()
        {
            var registry = new ServiceAgentRegistry();
            // Constructing the agent registers it, so Find returns it straight away.
            var agent = new GenericWorkResponseAgent(registry);
            Assert.Same(agent, registry.Find(agent.Guid));
            Assert.Equal(1, registry.ActiveServiceAgentsCount);

            // Registering the same agent again throws ArgumentException, as does constructing an
            // agent with an empty Guid.
            Assert.Throws<ArgumentException>(() => registry.Register(agent));
            Assert.Throws<ArgumentException>(() => new EmptyGuidAgent(registry));

            registry.Remove(agent.Guid);
            Assert.Null(registry.Find(agent.Guid));
            Assert.Equal(0, registry.ActiveServiceAgentsCount);
        }

        [Fact]
        public void LoggerWritesUnderItsCategoryWhereTestIsDefined()
        {
            // Logger writes through Trace, so a listener on a string writer captures the line.
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                Logger.Write("payload queued", LoggingCategory.RequestQueue);
                listener.Flush();
                // Trace.WriteLine with a category writes the category, a colon and then the
                // message.
                Assert.Contains("RequestQueue: payload queued", writer.ToString());
            }
            finally
            {
                // The listener is removed so that later tests do not write into it.
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
