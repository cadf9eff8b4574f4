/*
 * Tests ErrorGuard's routing of exceptions, FeatureHost's feature lifecycle and keyed task
 * dispatch. Each test builds a Scene before it subscribes to the static handler events or reads
 * the SuperController logs. Script errors go to errorHandlers, or to the message log when a result
 * is wanted. Any other exception goes to fatalHandlers, with its message and stack trace logged.
 * Probe records every callback it gets, so the tests can check which features a Host drives and
 * when. The host's passes only start after Activate, and a FeatureException tears the features
 * down once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Core;
using UnityEngine;
using UnityThreading;
using Xunit;

namespace Tests
{
    public class ErrorGuardTests
    {
        [Fact]
        public void SafeInvokeSendsScriptErrorsToTheHostHandlersAndOthersWithTheirStackToTheFatalHandlers()
        {
            new Scene();
            var errors = new List<Exception>();
            var fatals = new List<Exception>();
            ErrorGuard.errorHandlers += errors.Add;
            ErrorGuard.fatalHandlers += fatals.Add;
            var reported = new ScriptException(StringResources.GetString156());
            var fatal = new InvalidOperationException(StringResources.GetString158());

            // A ScriptException is passed to errorHandlers and nothing else.
            ErrorGuard.SafeInvoke(() => throw reported);
            // Any other exception type counts as fatal and goes to fatalHandlers.
            ErrorGuard.SafeInvoke(() => throw fatal);

            Assert.Equal(new Exception[] { reported }, errors);
            Assert.Equal(new Exception[] { fatal }, fatals);
            // The script error logs only its message. The fatal one logs its message and stack
            // trace joined by the fixed pieces.
            Assert.Equal(new[] { reported.Message, Scene.Name(51) + Scene.Name(52) + fatal.Message + Scene.Name(53) + fatal.StackTrace }, SuperController.Errors);
            // The throw inside the lambda fills the stack trace, so the trace names this test
            // method.
            Assert.Contains(nameof(SafeInvokeSendsScriptErrorsToTheHostHandlersAndOthersWithTheirStackToTheFatalHandlers), fatal.StackTrace);
        }

        [Fact]
        public void SafeInvokeResultGivesTheDefaultOnAScriptErrorAndRethrowsOthers()
        {
            new Scene();
            var handled = new List<Exception>();
            ErrorGuard.errorHandlers += handled.Add;
            ErrorGuard.fatalHandlers += handled.Add;
            var fatal = new InvalidOperationException(StringResources.GetString158());

            // On a ScriptException, the result is default(int), which is 0, and no handler is
            // called.
            Assert.Equal(0, ErrorGuard.SafeInvokeResult<int>(() => throw new ScriptException(StringResources.GetString156())));
            Assert.Empty(handled);
            Assert.Same(fatal, Assert.Throws<InvalidOperationException>(() => ErrorGuard.SafeInvokeResult<int>(() => throw fatal)));

            Assert.Equal(new Exception[] { fatal }, handled);
            // The swallowed script error is logged as a message instead.
            Assert.Contains(StringResources.GetString156(), SuperController.Messages);
        }

        [Fact]
        public void FeatureHostDropsDeclinedFeaturesAndRunsNoPassBeforeActivateCompletes()
        {
            new Scene();
            var declined = new Probe(false);
            var accepted = new Probe(true);
            var host = new Host(declined, accepted);
            var failing = new Probe(true);
            // The second feature throws from Setup, so Activate fails partway through.
            var failed = new Host(failing, new Probe(true, new InvalidOperationException()));

            // Passes before Activate record nothing.
            RunPasses(host);
            failed.Activate(null);
            // After a failed Activate, even the feature that accepted gets no passes.
            RunPasses(failed);
            host.Activate(null);
            RunPasses(host);

            // A feature whose Setup returns false is dropped and never updated.
            Assert.Equal(new[] { nameof(Probe.Setup) }, declined.Calls);
            // The order here is the order in which RunPasses makes the host call each callback.
            Assert.Equal(new[] { nameof(Probe.Setup), nameof(Probe.OnUpdate), nameof(Probe.OnLateUpdate), nameof(Probe.OnEnable), nameof(Probe.OnDisable) }, accepted.Calls);
            Assert.Equal(new[] { nameof(Probe.Setup) }, failing.Calls);
        }

        [Fact]
        public void FeatureExceptionDisposesTheFeaturesOnceAndUnhooksTheHost()
        {
            new Scene();
            var probe = new Probe(true);
            var host = new Host(probe);
            host.Activate(null);

            // A plain script error leaves the features running.
            ErrorGuard.SafeInvoke(() => throw new ScriptException(StringResources.GetString156()));
            Assert.DoesNotContain(nameof(Probe.OnDestroy), probe.Calls);
            ErrorGuard.SafeInvoke(() => throw new FeatureException(StringResources.GetString156()));
            // A second FeatureException does not dispose again, and RunPasses afterwards reaches
            // no feature.
            ErrorGuard.SafeInvoke(() => throw new FeatureException(StringResources.GetString156()));
            RunPasses(host);

            Assert.Equal(new[] { nameof(Probe.Setup), nameof(Probe.OnDestroy) }, probe.Calls);
            // The event is null when it has no subscribers, so an empty list stands in.
            Assert.DoesNotContain(ErrorGuard.errorHandlers?.GetInvocationList() ?? new Delegate[0], handler => handler.Target == host);
        }

        [Fact]
        public void KeyedDispatchMergesRequestsUnderAPendingKeyAndFreesTheKeyWhenTheTaskEnds()
        {
            new Scene();
            var dispatcher = new KeyedTaskDispatcher(UnityThreadHelper.Dispatcher);
            var key = StringResources.GetString98();
            int first = 0, second = 0;

            var pending = dispatcher.ScheduleKeyed(key, () => first++);
            // While the task is pending, a request with the same key returns that task, and its
            // action is never run.
            Assert.Same(pending, dispatcher.ScheduleKeyed(key, () => second++));
            Assert.True(Engine.RunFramesUntil(() => pending.IsEnded));
            // Once the task has ended, the key is free, so a new task is made.
            var next = dispatcher.ScheduleKeyed(key, () => second++);
            Assert.True(Engine.RunFramesUntil(() => next.IsEnded));

            Assert.NotSame(pending, next);
            // first ran once, and second ran only from the third request.
            Assert.Equal((1, 1), (first, second));
        }

        /// <summary>
        /// Calls all four host passes in a fixed order, so a test can see which callbacks they
        /// reach.
        /// </summary>
        private static void RunPasses(FeatureHost host)
        {
            host.StartFeatures();
            host.UpdateFeatures();
            host.RefreshFeatures();
            host.StopFeatures();
        }

        private class Host : FeatureHost
        {
            internal Host(params PluginBase[] features) : base(features) { }
        }

        /// <summary>
        /// Records each callback's name. Setup returns the given answer, or throws the given error
        /// when there is one.
        /// </summary>
        private class Probe : PluginBase
        {
            internal readonly List<string> Calls = new List<string>();
            private readonly bool accept;
            private readonly Exception error;

            internal Probe(bool accept, Exception error = null) { this.accept = accept; this.error = error; }

            internal override bool Setup(BRAMETO.BodyNet.BodyNet p)
            {
                Calls.Add(nameof(Setup));
                return error == null ? accept : throw error;
            }

            internal override void OnUpdate() => Calls.Add(nameof(OnUpdate));
            internal override void OnLateUpdate() => Calls.Add(nameof(OnLateUpdate));
            internal override void OnEnable() => Calls.Add(nameof(OnEnable));
            internal override void OnDisable() => Calls.Add(nameof(OnDisable));
            internal override void OnDestroy() => Calls.Add(nameof(OnDestroy));
        }
    }
}
