/*
 * Polls watched files on a background thread and calls registered handlers when a file's
 * LastModified value changes. Each watched file has one FileChangedSubscription holding the last
 * seen time and its handlers, kept in either a normal list or a low-priority list. The loop starts
 * as soon as an instance is built, checks the normal list every 3 seconds and the low-priority
 * list on every fourth pass. Subscribe and unsubscribe calls lock the same list as the loop, so
 * they wait while a pass over that list, handlers included, is running.
 */
namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    using DRAVEVIO.Robotics.Paint.Logging;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class StatusEngine
    {
        /// <summary>
        /// Pause in milliseconds after each polling pass.
        /// </summary>
        private const int _sleepTime = 3000;
        private List<FileChangedSubscription> _fileChangedLowPrioritySubscription;
        private List<FileChangedSubscription> _fileChangedSubscription;
        private FileServices _fileServices;
        /// <summary>
        /// Counts normal passes since the low-priority list last ran; only the polling thread
        /// changes it.
        /// </summary>
        private int _iteration;
        private Thread _thread;
        private const int TimesToRunBeforeLowPriority = 3;

        /// <summary>
        /// Starts polling at once on a background thread with below-normal priority, so the loop
        /// never keeps the process alive; it has no stop and runs until the process ends.
        /// </summary>
        public StatusEngine(FileServices fileServices)
        {
            this._fileServices = fileServices;
            this._fileChangedSubscription = new List<FileChangedSubscription>();
            this._fileChangedLowPrioritySubscription = new List<FileChangedSubscription>();
            this._thread = new Thread(new ThreadStart(this.Run));
            this._thread.IsBackground = true;
            this._thread.Name = "StatusEngine:Run";
            this._thread.Priority = ThreadPriority.BelowNormal;
            this._thread.Start();
        }

        /// <summary>
        /// Files are matched with Equals, so one subscription per file collects all its handlers,
        /// and the same handler added twice is called twice per change. A new subscription reads
        /// the file's current LastModified as its baseline, so only later changes fire. Exceptions
        /// are logged, not thrown.
        /// </summary>
        public void SubscribeFileChanged(DRAVEVIO.Robotics.Paint.IO.FileServices.File file, Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> handler)
        {
            try
            {
                lock (this._fileChangedSubscription)
                {
                    foreach (FileChangedSubscription subscription in this._fileChangedSubscription)
                    {
                        if (subscription.File.Equals(file))
                        {
                            subscription.AddHandler(handler);
                            return;
                        }
                    }
                    FileChangedSubscription item = new FileChangedSubscription(file);
                    item.AddHandler(handler);
                    this._fileChangedSubscription.Add(item);
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Works like SubscribeFileChanged on the separate low-priority list; a file subscribed on
        /// both lists gets two independent subscriptions, each with its own baseline.
        /// </summary>
        public void SubscribeFileChangedLowPriority(DRAVEVIO.Robotics.Paint.IO.FileServices.File file, Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> handler)
        {
            try
            {
                lock (this._fileChangedLowPrioritySubscription)
                {
                    foreach (FileChangedSubscription subscription in this._fileChangedLowPrioritySubscription)
                    {
                        if (subscription.File.Equals(file))
                        {
                            subscription.AddHandler(handler);
                            return;
                        }
                    }
                    FileChangedSubscription item = new FileChangedSubscription(file);
                    item.AddHandler(handler);
                    this._fileChangedLowPrioritySubscription.Add(item);
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Never returns. Each pass updates every normal subscription while holding that list's
        /// lock, so handlers run on this thread and subscribe calls from other threads wait until
        /// the pass ends.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                lock (this._fileChangedSubscription)
                {
                    // The outer catch handles failures of the enumeration itself, such as the list
                    // changing during the pass, and ends that pass; the inner catch keeps one
                    // failing file from skipping the rest.
                    try
                    {
                        foreach (FileChangedSubscription subscription in this._fileChangedSubscription)
                        {
                            try
                            {
                                subscription.Update();
                            }
                            catch (Exception exception)
                            {
                                Log.Exception(exception);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception);
                    }
                }
                this._iteration++;
                // Low-priority files are checked every fourth pass. Passes 1–3 only count, pass 4
                // runs them and resets, giving roughly 12 seconds between checks.
                if (this._iteration > TimesToRunBeforeLowPriority)
                {
                    lock (this._fileChangedLowPrioritySubscription)
                    {
                        // The reset happens inside the lock, just before the low-priority pass.
                        this._iteration = 0;
                        try
                        {
                            foreach (FileChangedSubscription subscription in this._fileChangedLowPrioritySubscription)
                            {
                                try
                                {
                                    subscription.Update();
                                }
                                catch (Exception exception)
                                {
                                    Log.Exception(exception);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.Exception(exception);
                        }
                    }
                }
                // The sleep follows the pass, so the interval between passes is 3 seconds plus the
                // time the checks and handlers take.
                Thread.Sleep(_sleepTime);
            }
        }

        /// <summary>
        /// Removes one occurrence of the handler from the file's subscription and drops the
        /// subscription once no handlers are left. Returning straight after Remove stops the
        /// foreach from continuing over the changed list, which would throw. An unknown file or
        /// handler does nothing.
        /// </summary>
        public void UnsubscribeFileChanged(DRAVEVIO.Robotics.Paint.IO.FileServices.File file, Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> handler)
        {
            try
            {
                lock (this._fileChangedSubscription)
                {
                    foreach (FileChangedSubscription subscription in this._fileChangedSubscription)
                    {
                        if (subscription.File.Equals(file))
                        {
                            subscription.RemoveHandler(handler);
                            if (subscription.HandlerCount == 0)
                            {
                                this._fileChangedSubscription.Remove(subscription);
                            }
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Mirrors UnsubscribeFileChanged for the low-priority list; a handler must be removed from
        /// the list it was added to.
        /// </summary>
        public void UnsubscribeFileChangedLowPriority(DRAVEVIO.Robotics.Paint.IO.FileServices.File file, Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> handler)
        {
            try
            {
                lock (this._fileChangedLowPrioritySubscription)
                {
                    foreach (FileChangedSubscription subscription in this._fileChangedLowPrioritySubscription)
                    {
                        if (subscription.File.Equals(file))
                        {
                            subscription.RemoveHandler(handler);
                            if (subscription.HandlerCount == 0)
                            {
                                this._fileChangedLowPrioritySubscription.Remove(subscription);
                            }
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Holds one watched file, its last seen LastModified and its handlers; the handler list
        /// has its own lock, so adding or removing cannot overlap a notification.
        /// </summary>
        private class FileChangedSubscription
        {
            private DRAVEVIO.Robotics.Paint.IO.FileServices.File _file;
            private List<Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File>> _handlers;
            private DateTime _lastModified;

            public FileChangedSubscription(DRAVEVIO.Robotics.Paint.IO.FileServices.File file)
            {
                this._file = file;
                this._lastModified = file.LastModified;
                this._handlers = new List<Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File>>();
            }

            internal void AddHandler(Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> handler)
            {
                lock (this._handlers)
                {
                    this._handlers.Add(handler);
                }
            }

            internal void RemoveHandler(Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> handler)
            {
                lock (this._handlers)
                {
                    this._handlers.Remove(handler);
                }
            }

            /// <summary>
            /// Any difference from the stored time counts as a change, including an earlier time.
            /// The new time is stored before the handlers run, so if one handler throws, the rest
            /// are skipped for that change and it is not reported again; the exception is logged
            /// here. Handlers run on the polling thread while both the list lock and the handler
            /// lock are held.
            /// </summary>
            internal void Update()
            {
                try
                {
                    DateTime lastModified = this.File.LastModified;
                    if (lastModified != this._lastModified)
                    {
                        this._lastModified = lastModified;
                        lock (this._handlers)
                        {
                            foreach (Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> handler in this._handlers)
                            {
                                handler(this._file);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.Exception(exception);
                }
            }

            public DRAVEVIO.Robotics.Paint.IO.FileServices.File File
            {
                get
                {
                    return this._file;
                }
            }

            /// <summary>
            /// Read by the unsubscribe methods to decide when to drop the subscription.
            /// </summary>
            internal int HandlerCount
            {
                get
                {
                    return this._handlers.Count;
                }
            }
        }
    }
}
