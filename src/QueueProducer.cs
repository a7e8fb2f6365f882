using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WPS_DLL
{
    public class QueueProducer : IDisposable
    {
        #region Private Variables

        private QueueConsumer _consumer;
        private static ulong totalBytes;
        private bool disposedValue;

        #endregion

        #region Public Properties

        /// <summary>
        /// Check the consumer is running. Throws the exception of a failed write, so the caller
        /// learns that the output is incomplete.
        /// </summary>
        public bool IsConsumerRunning
        {
            get
            {
                // Read first: a failed write sets WriteError before it clears IsRunning.
                bool running = _consumer.IsRunning;
                if (_consumer.WriteError != null)
                    throw _consumer.WriteError;
                return running;
            }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// The consumer gets a clone, so the caller may reuse or overwrite its buffer as soon as
        /// this returns. The byte total still grows after the consumer has been disposed and set to
        /// null.
        /// </summary>
        public void AddData(byte[] data)
        {
            if (_consumer != null)
                _consumer.Add((byte[])data.Clone());
            // totalBytes is static, so it accumulates across every producer instance in the
            // process and is never reset here.
            totalBytes += (ulong)data.Length;
        }
        /// <summary>
        /// Start Process
        /// </summary>
        public void StartConsumer()
        {
            // Throws if called after Dispose, because Dispose sets the consumer to null.
            _consumer.Start();
        }

        /// <summary>
        /// Stop Process
        /// </summary>
        public void StopConsumer()
        {
            _consumer.Stop();
        }

        public void EndOfProduce()
        {
            // Completes adding only while the consumer loop runs; after Stop, the queue stays open
            // and IsCompleted never becomes true.
            if (_consumer.IsRunning)
                _consumer.EndOfData();
        }
        
        #endregion

        #region dispose

        /// <summary>
        /// Produce Queue
        /// </summary>
        public QueueProducer(BinaryWriter prnWriter, BinaryWriter fileWriter)
        {
            _consumer = new QueueConsumer(prnWriter, fileWriter);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_consumer != null)
                        _consumer.Dispose();
                }
                _consumer = null;

                // Marks this producer as disposed even when called with disposing false, so a
                // second Dispose call does nothing.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを Dispose(bool disposing) メソッドに記述します
            Dispose(disposing: true);
        }

        #endregion

    }


    /// <summary>
    /// Consumer Queue
    /// </summary>
    internal class QueueConsumer : IDisposable
    {
        #region Private consts, Events, Variables

        /// <summary>
        /// Upper bound in bytes for data that is queued but not yet written; Add spins while one
        /// more chunk would reach it.
        /// </summary>
        private const long MAX_QUE = 1797408000;
        private CancellationTokenSource _processCancellationTokenSource;
        private ManualResetEvent _queueAddedEvent;
        private BlockingCollection<byte[]> _queue = new BlockingCollection<byte[]>();
        private BinaryWriter _prnWriter;
        private BinaryWriter _fileWriter;
        /// <summary>
        /// bufferedData and TotalData belong to this consumer and change under its lock.
        /// </summary>
        private long bufferedData;  //for buffering and Consumer state
        private long TotalData;  //for buffering
        private object lockObj = new object(); 
        private volatile bool _isRunning;
        private bool _disposedValue;
        #endregion

        #region Internal Properties

        /// <summary>
        /// Check the consumer is running.
        /// </summary>
        internal bool IsRunning { get { return _isRunning; } private set => _isRunning = value; } //For Check Consumer State

        /// <summary>
        /// The exception of a failed write, or null.
        /// </summary>
        internal Exception WriteError { get; private set; }

        #endregion

        #region Private Functions

        /// <summary>
        /// Runs on a worker task. It drains the queue to both writers until its own token source
        /// is cancelled, until adding is complete and the queue is empty, or until a write fails.
        /// </summary>
        private void Process(CancellationTokenSource tokenSource)
        {
            while (!tokenSource.IsCancellationRequested)
            {
                if (!(_queue.IsCompleted))
                {
                    if (_queue?.Count > 0)
                    {
                        do
                        {
                            byte[] data = _queue.Take();
                            try
                            {
                                if (_prnWriter != null)
                                    _prnWriter.Write(data);
                                if (_fileWriter != null)
                                    _fileWriter.Write(data);
                            }
                            catch (Exception ex)
                            {
                                // The producer hands the exception to its caller. The failure
                                // marks the consumer as not running so that pending and future
                                // Add calls return at once.
                                WriteError = ex;
                                IsRunning = false;
                                return;

                            }
                            // Uses the same lock as Add, so the buffered count stays consistent
                            // with enqueues from other threads.
                            lock (lockObj)
                            {
                                bufferedData -= data.Length;
                                TotalData += data.Length;
                            }
                            if (tokenSource.IsCancellationRequested)
                            {
                                break;
                            }

                        } while (_queue?.Count > 0);
                        // Clears the signal only after the queue has been drained, so the next Add
                        // wakes the wait again.
                        _queueAddedEvent?.Reset();
                    }
                    else
                    {
                        if (_queueAddedEvent == null)
                        {
                            break;
                        }
                        else
                        {
                            // Blocks until Stop cancels the token (index 0) or Add or EndOfData
                            // sets the event (index 1).
                            var index = WaitHandle.WaitAny(new WaitHandle[] {
                            tokenSource.Token.WaitHandle,
                            _queueAddedEvent});

                            if (index == 0)
                            {
                                break;
                            }
                            else
                            {
                                // A set event with an empty queue comes from EndOfData or a stale
                                // set. Resetting it avoids a busy loop while the outer check picks
                                // up completion.
                                if (_queue?.Count == 0)
                                    _queueAddedEvent?.Reset();
                            }
                        }
                    }
                }
                else
                    break;
            } //while End
            // Clears IsRunning only on a natural end; after cancellation, Stop has already cleared
            // it.
            if (_queue.IsCompleted)
                IsRunning=false;
        }
        #endregion

        #region internal Functions

        /// <summary>
        /// Although marked async, this method has no await, so it runs fully synchronously on the
        /// caller's thread, including the busy-wait.
        /// </summary>
        internal async void Add(byte[] data)
        {
            // Spins with no sleep while the buffer is full. It gives up, dropping the data, only
            // when the consumer stops running. A single chunk of MAX_QUE bytes or more can
            // therefore never be queued while the consumer runs.
            while (bufferedData + data.Length >= MAX_QUE)
                if (!IsRunning)
                    return;

            try
            {
                lock (lockObj)
                {
                    // Data added before Start, after Stop or after EndOfData is discarded without
                    // any error.
                    if (!this.IsRunning || _queue.IsAddingCompleted)
                    {
                        return;
                    }
                    _queue.Add(data, _processCancellationTokenSource.Token);
                    bufferedData += data.Length;
                }
                // Wakes the consumer if it is waiting; setting the event repeatedly has no further
                // effect.
                _ = _queueAddedEvent?.Set();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Producer add data completed
        /// </summary>
        internal void EndOfData()
        {
            // After this call, any later Add is discarded; a consumer cannot be restarted for
            // another job once adding is complete.
            _queue.CompleteAdding();
            _queueAddedEvent?.Set();
        }

        internal void Start()
        {
            if (!IsRunning)
            {
                // IsRunning is set before the task starts, so Add accepts data right away and it
                // buffers until Process runs.
                IsRunning = true;

                if (_processCancellationTokenSource != null)
                {
                    _processCancellationTokenSource.Dispose();
                    _processCancellationTokenSource = null;
                }
                if (_processCancellationTokenSource == null)
                    _processCancellationTokenSource = new CancellationTokenSource();
                bufferedData = 0;
                // The task is not kept or awaited; a failed write is kept in WriteError.
                var tokenSource = _processCancellationTokenSource;
                Task.Run(() => this.Process(tokenSource), tokenSource.Token);
            }
        }
        /// <summary>
        /// Consumer Stop
        /// </summary>
        internal void Stop()
        {
            if (IsRunning)
            {
                // Cancels at once, so the worker ends before a new Start replaces its token source.
                if (!(_processCancellationTokenSource?.IsCancellationRequested ?? true))
                    _processCancellationTokenSource?.Cancel();
                IsRunning = false;
            }
        }
        #endregion

        #region Constructor 
        internal QueueConsumer(BinaryWriter prnWriter, BinaryWriter fileWriter)
        {
            _queue = new BlockingCollection<byte[]>();
            _queueAddedEvent = new ManualResetEvent(initialState: false);
            this._fileWriter = fileWriter;
            this._prnWriter = prnWriter;
        }
        #endregion

        #region dispose

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Stops the worker before disposing the queue and events, although the worker
                    // may still be using them briefly.
                    this.Stop();
                    if (_queue!=null)
                        _queue.Dispose();
                    if(_processCancellationTokenSource!=null)
                        _processCancellationTokenSource.Dispose();
                    if (_queueAddedEvent!=null)
                        _queueAddedEvent.Dispose();

                }
                _queue = null;
                _processCancellationTokenSource = null;
                _queueAddedEvent = null;

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを Dispose(bool disposing) メソッドに記述します
            Dispose(disposing: true);
        }
        #endregion
    }

}
