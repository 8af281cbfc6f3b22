/*
 * ExecuteByWorker runs a call in a new process, one call at a time. Under a lock it starts the
 * worker with a new instance name and builds a duplex channel factory. The factory's binding comes
 * from the worker's .config file and its endpoint from the instance name. Connect retries until
 * SubscribeEvents succeeds. Then the call runs, the worker is told to exit and the channel is
 * aborted. Finally the factory is aborted and the process is given 10 s before it is killed. While
 * the worker runs, WorkerEventsLogger receives its log callbacks and writes them to ULS.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using ThumbnailServiceCommon.ThumbnailWorker;

namespace ThumbnailServiceApplication.ThumbnailWorker
{
    /// <summary>
    /// Runs one call in a fresh worker process: starts it from the service's bin folder, connects,
    /// passes its log lines to ULS, runs the call and tells the worker to exit.
    /// </summary>
    internal static class ThumbnailWorkerClient
    {
        /// <summary>
        /// The file is resolved in the bin folder, and its settings are read from this name plus
        /// ".config".
        /// </summary>
        private const string WorkerFileName = "ThumbnailWorker.exe";
        private const string BindingName = "netPipeBinding";
        /// <summary>
        /// Measured from Connect's first try. With 200 ms pauses, that allows roughly 150 attempts
        /// at most.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 30000;

        /// <summary>
        /// The workers share one port, so one runs at a time.
        /// </summary>
        private static readonly object s_workerLock = new object();

        /// <summary>
        /// Multiple concurrency and no synchronization context let log callbacks run while the
        /// calling thread is still blocked in SubscribeEvents or in the call itself.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class WorkerEventsLogger : IThumbnailWorkerEvents
        {
            public void Log(string message, LogType type)
            {
                // Error and Warning keep their level, and every other type is written at Medium.
                switch (type)
                {
                    case LogType.Error:
                        ULS.Error(ULS.LogCategory.ThumbnailWorker, message);
                        break;
                    case LogType.Warning:
                        ULS.Warning(ULS.LogCategory.ThumbnailWorker, message);
                        break;
                    default:
                        ULS.Medium(ULS.LogCategory.ThumbnailWorker, message);
                        break;
                }
            }
        }

        public static T ExecuteByWorker<T>(Func<IThumbnailWorkerContract, T> call)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call");
            }

            string workerPath = Path.Combine(Consts.GetBinPath(), WorkerFileName);
            // The "N" format gives 32 hex digits without hyphens. The name is passed both as the
            // worker's argument and into the endpoint address, so the client reaches only the
            // process it started.
            string instanceName = Guid.NewGuid().ToString("N");

            // The lock covers the worker's whole life, including up to 30 s of connecting and 10 s
            // of waiting for exit, so concurrent callers queue here.
            lock (s_workerLock)
            {
                ULS.Medium(ULS.LogCategory.ThumbnailWorker, string.Format("Starting worker {0} as {1}", workerPath, instanceName));
                // Disposing the Process releases only its handle; the process itself is ended by
                // the finally below.
                using (Process process = StartWorker(workerPath, instanceName))
                {
                    var factory = new DuplexChannelFactory<IThumbnailWorkerContract>(
                        new InstanceContext(new WorkerEventsLogger()),
                        Utils.GetTcpBinding(workerPath + ".config", BindingName),
                        Utils.GetEndpointAddress(instanceName));
                    try
                    {
                        IThumbnailWorkerContract worker = Connect(factory, process);
                        try
                        {
                            // The result reaches the caller only after both finally blocks have
                            // run, so a slow exit delays it by up to 10 s.
                            return call(worker);
                        }
                        finally
                        {
                            // Exit asks the worker to stop, and Abort then drops the channel
                            // without a close handshake.
                            worker.Exit();
                            ((IClientChannel)worker).Abort();
                        }
                    }
                    finally
                    {
                        // This also runs when Connect threw, so a worker that never answered still
                        // gets 10 s to exit before it is killed.
                        factory.Abort();
                        if (!process.WaitForExit(10000))
                        {
                            process.Kill();
                        }

                        ULS.Medium(ULS.LogCategory.ThumbnailWorker, string.Format("Worker {0} ended", instanceName));
                    }
                }
            }
        }

        /// <summary>
        /// A managed program is started by the runtime that runs this process when that is Mono.
        /// </summary>
        private static Process StartWorker(string workerPath, string instanceName)
        {
            // The type Mono.Runtime exists only under Mono. In that case the current runtime's
            // executable is started with the quoted worker path as its first argument, followed by
            // the instance name.
            var startInfo = Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, string.Format("\"{0}\" {1}", workerPath, instanceName))
                : new ProcessStartInfo(workerPath, instanceName);
            // With UseShellExecute off, CreateNoWindow takes effect. The bin folder as working
            // directory makes the worker's relative paths resolve there.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = Path.GetDirectoryName(workerPath);
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Retries until the worker listens and takes the subscription, or it ends, or time runs out.
        /// </summary>
        private static IThumbnailWorkerContract Connect(DuplexChannelFactory<IThumbnailWorkerContract> factory, Process process)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                IThumbnailWorkerContract worker = null;
                try
                {
                    // CreateChannel does not contact the worker. SubscribeEvents is the first real
                    // call, so it fails until the worker listens, and its success registers the
                    // log callback.
                    worker = factory.CreateChannel();
                    worker.SubscribeEvents();
                    return worker;
                }
                catch (Exception)
                {
                    // A channel whose call failed cannot be reused, so it is aborted and the next
                    // round makes a new one.
                    if (worker != null)
                    {
                        ((IClientChannel)worker).Abort();
                    }

                    if (process.HasExited || watch.ElapsedMilliseconds > ConnectTimeoutMilliseconds)
                    {
                        // The original exception propagates with its stack. For a worker that
                        // ended at start-up, this is the last connection error, not the reason the
                        // process stopped.
                        throw;
                    }

                    Thread.Sleep(200);
                }
            }
        }
    }
}
