// Stand-in for the SolidFramework SDK (not served): the job statuses and the processor that runs
// conversion jobs on worker threads.
using System;
using System.Collections.Generic;
using System.Threading;
using SolidFramework.Services.Plumbing;

namespace SolidFramework.Services.Plumbing
{
    public enum JobStatus
    {
        Pending, Running, Finished, Cancelled, NotFound, NoImages, PasswordRequired,
        IncorrectlyTagged, PdfAError, ConversionFailure
    }
}

namespace SolidFramework.Services
{
    /// <summary>Runs submitted envelopes on up to WorkerCount worker threads; a progress dialog polls it.</summary>
    public class JobProcessor
    {
        private readonly Queue<JobEnvelope> pending = new Queue<JobEnvelope>();
        private readonly List<Thread> workers = new List<Thread>();
        private int total;
        private int finished;

        public JobProcessor()
        {
            WorkerCount = Environment.ProcessorCount;
        }

        public int WorkerCount { get; set; }

        /// <summary>The stand-in holds no finished job either way: the envelopes stay the caller's to read and dispose.</summary>
        public bool KeepJobs { get; set; }

        public int TotalJobs
        {
            get { lock (pending) { return total; } }
        }

        public int FinishedJobs
        {
            get { lock (pending) { return finished; } }
        }

        public bool IsFinished
        {
            get { lock (pending) { return finished == total; } }
        }

        public void SubmitJob(JobEnvelope envelope)
        {
            lock (pending)
            {
                envelope.Status = JobStatus.Pending;
                total++;
                pending.Enqueue(envelope);
                if (workers.Count < Math.Max(1, WorkerCount))
                {
                    var worker = new Thread(Work);
                    worker.IsBackground = true;
                    worker.Name = "JobProcessor worker";
                    workers.Add(worker);
                    worker.Start();
                }
            }
        }

        /// <summary>Jobs not started yet end as Cancelled; running ones finish.</summary>
        public void Cancel()
        {
            lock (pending)
            {
                while (pending.Count > 0)
                {
                    pending.Dequeue().Status = JobStatus.Cancelled;
                    finished++;
                }
            }
        }

        /// <summary>Cancels what has not started and waits for the running jobs.</summary>
        public void Close()
        {
            Cancel();
            Thread[] running;
            lock (pending)
            {
                running = workers.ToArray();
            }

            foreach (Thread worker in running)
            {
                worker.Join();
            }
        }

        private void Work()
        {
            while (true)
            {
                JobEnvelope envelope;
                lock (pending)
                {
                    if (pending.Count == 0)
                    {
                        workers.Remove(Thread.CurrentThread);
                        return;
                    }

                    envelope = pending.Dequeue();
                    envelope.Status = JobStatus.Running;
                }

                envelope.Run();
                lock (pending)
                {
                    finished++;
                }
            }
        }
    }
}
