/*
 * Runs one of two native tone-mapping routines on a fixed number of worker slots in parallel and
 * blocks the caller until every slot has finished. A public entry point starts one delegate per
 * slot through BeginInvoke, and each worker pins the shared arrays and calls InteropPM with its
 * slot index and the slot count. Any exception a worker raises is caught into that slot of
 * processExceptions, so nothing is lost on the pool thread. WaitForThreads then polls the stored
 * IAsyncResults until all are complete, and CheckForErrors turns any stored exceptions into one
 * exception on the caller's thread. Both entry points share results and processExceptions, so on
 * one instance a call must return before the next starts, and Dispose drops both arrays.
 */
using System;
using System.Text;
using System.Threading;

using Quarevel.Utils;
using AldeFen.Utils;
using GarroLio;
using GarroLio.Exceptions;

namespace AldeFen.Processing
{
    /// <summary>
    /// Does parallel computing using multi-threading
    /// </summary>
    public class ProcessThreader : IDisposable
    {
        /// <summary>
        /// Class constructor
        /// </summary>
        public ProcessThreader()
            : this(RegistryAccess.NumberOfProcessors)
        {
        }

        /// <summary>
        /// Worker slot count. The constructors always overwrite it, and it sizes both per-slot
        /// arrays and bounds every loop below.
        /// </summary>
        private int nbProc = 1;
        /// <summary>
        /// Class constructor
        /// </summary>
        public ProcessThreader(int nbProc)
        {
            // A zero count allocates empty arrays, so the entry points start nothing and return
            // without error. A negative count makes the array allocation throw.
            this.nbProc = nbProc;
            this.processExceptions = new Exception[this.nbProc];
            for (int k = 0; k < this.nbProc; k++)
                this.processExceptions[k] = null;
            // Holds one IAsyncResult per slot. Each entry point refills it and WaitForThreads
            // reads it.
            this.results = new IAsyncResult[this.nbProc];
        }

        /// <summary>
        /// Each worker writes only the slot given by its own _idxProc, so workers never write the
        /// same element.
        /// </summary>
        private volatile Exception[] processExceptions;
        private IAsyncResult[] results;
        /// <summary>
        /// Matches ToneMapSimpleThreaded so that BeginInvoke can run it asynchronously with the
        /// full argument list plus a callback and a state object.
        /// </summary>
        private delegate void ToneMapSimpleThreadedDelegate(
                int isBatch,
                int width, int height,
                int spp,
                int rowStrideOut,
                float adapt,
                float exponent,
                float factor,
                float whiteValue,
                float blackValue,
                int colorTemp,
                int colorSaturation,
                int bpsOut,
                float[] pixDim,
                float[] expLut,
                byte[] inHdrImage,
                int[] histogram,
                byte[] outLdrImage,
                int idxProc,
                int nbProc);
        /// <summary>
        /// Body run on each worker. Every worker receives the same arrays and scalars, and only
        /// _idxProc differs, going from 0 to _nbProc-1.
        /// </summary>
        private void ToneMapSimpleThreaded(
                int _isBatch,
                int _width, int _height,
                int _spp,
                int _rowStrideOut,
                float _adapt,
                float _exponent,
                float _factor,
                float _whiteValue,
                float _blackValue,
                int _colorTemp,
                int _colorSaturation,
                int _bpsOut,
                float[] _pixDim,
                float[] _expLut,
                byte[] _inHdrImage,
                int[] _histogram,
                byte[] _outLdrImage,
                int _idxProc,
                int _nbProc)
        {

            unsafe
            {
                // Pins the managed arrays so the GC cannot move them while the native code holds
                // their addresses. A null or empty array yields a null pointer here rather than an
                // exception.
                fixed (float* _pPixDim = _pixDim)
                fixed (float* _pExpLut = _expLut)
                fixed (byte* _pInHdrImage = _inHdrImage)
                fixed (int* _pHistogram = _histogram)
                fixed (byte* _pOutLdrImage = _outLdrImage)
                {
                    // The catch keeps a failure from staying unseen on the pool thread.
                    // CheckForErrors reports it later on the calling thread.
                    try
                    {
                        InteropPM.ToneMapSimpleThreaded(
                            _isBatch,
                            _width, _height,
                            _spp,
                            _rowStrideOut,
                            _adapt,
                            _exponent,
                            _factor,
                            _whiteValue,
                            _blackValue,
                            _colorTemp,
                            _colorSaturation,
                            _bpsOut,
                            _pPixDim,
                            _pExpLut,
                            _pInHdrImage,
                            _pHistogram,
                            _pOutLdrImage,
                            _idxProc,
                            _nbProc);
                    }
                    catch (Exception ex)
                    {
                        // Recorded under this worker's own index, so a failure in slot 2 of 4 is
                        // reported as thread 2.
                        this.processExceptions[_idxProc] = ex;
                    }
                }
            }
        }


        /// <summary>
        /// Delegate with the same signature as ToneMapStep3Threaded, used to start it through
        /// BeginInvoke.
        /// </summary>
        private delegate void ToneMapStep3ThreadedDelegate(
                    int _docType,
                    int _width, int _height,
                    int _spp,
                    int _rowStrideOut,
                    int[] _tmParam,
                    int _ldrBits,
                    float[] _lumParam,
                    float[] _expLut,
                    float[] _camCurve,
                    byte[] _pImage,
                    float[] _map,
                    int[] _histo,
                    byte[] _resLdrImage,
                    int _idxProc,
                    int _nbProc);
        /// <summary>
        /// Worker body for step 3, with the same pin, call and catch pattern as
        /// ToneMapSimpleThreaded.
        /// </summary>
        private void ToneMapStep3Threaded(
                int _docType,
                int _width, int _height,
                int _spp,
                int _rowStrideOut,
                int[] _tmParam,
                int _ldrBits,
                float[] _lumParam,
                float[] _expLut,
                float[] _camCurve,
                byte[] _pImage,
                float[] _map,
                int[] _histo,
                byte[] _resLdrImage,
                int _idxProc,
                int _nbProc
                )
        {
            unsafe
            {
                // The exp lookup table pinned here comes from PreCalculated.Instance.GetExpLut(),
                // not from the _expLut argument, and that is the table the native call receives.
                fixed (float* _pLumParam = _lumParam)
                fixed (float* _pExpLut = PreCalculated.Instance.GetExpLut())
                fixed (float* _pCamCurve = _camCurve)
                fixed (byte* _pImageBuf = _pImage)
                fixed (float* _pMap = _map)
                fixed (int* _pTMParam = _tmParam)
                fixed (int* _pHisto = _histo)
                fixed (byte* _pResLdrImage = _resLdrImage)
                {
                    try
                    {
                        InteropPM.ToneMapStep3Threaded(
                            _docType,
                            _width, _height,
                            _spp,
                            _rowStrideOut,
                            _pTMParam,
                            _ldrBits,
                            _pLumParam,
                            _pExpLut,
                            _pCamCurve,
                            _pImageBuf,
                            _pMap,
                            _pHisto,
                            _pResLdrImage,
                            _idxProc,
                            _nbProc);

                    }
                    catch (Exception e)
                    {
                        this.processExceptions[_idxProc] = e;
                    }
                }
            }
        }

        /// <summary>
        /// Spins without sleeping, re-checking every slot's IsCompleted, until one full pass finds
        /// all of them complete. The next pass starts over from slot 0, so each finished slot is
        /// checked again.
        /// </summary>
        private void WaitForThreads()
        {
            bool wait = true;
            while (wait)
            {
                wait = false;
                for (int k = 0; k < this.nbProc; k++)
                    if (!this.results[k].IsCompleted)
                        wait = true;
            }
        }

        /// <summary>
        /// Called only after WaitForThreads, so every slot's exception, if any, has already been
        /// written.
        /// </summary>
        private void CheckForErrors()
        {
            StringBuilder errorStrB = new StringBuilder("");
            Exception storedException = null;
            // Check for exceptions
            for (int k = 0; k < this.nbProc; k++)
            {
                storedException = this.processExceptions[k];
                if (storedException != null)
                {
                    // Each failing slot is traced on its own before the combined exception is
                    // built.
                    MiscUtils.TraceMsg("Thread #{0} for TM simple got following exception:\n{1}", k, this.processExceptions[k]);
                    // The slot is emptied once reported, so the next run of this threader starts clean.
                    this.processExceptions[k] = null;
                    // Messages accumulate in slot order, so failures in slots 0 and 3 give one
                    // text containing both, 0 first.
                    errorStrB.Append(string.Format("Got Tone Mapping exception on thread {0}:\n{1}",k, storedException));
                 }
            }
            // Throws only if at least one slot failed. With no failures the method returns and the
            // entry point completes normally.
            if(errorStrB.Length > 0)
                throw new GarroLio.Exceptions.QuarevelException(errorStrB.ToString(), storedException);
        }

        /// <summary>
        /// Run tone mapping using multithreading
        /// </summary>
        public void ToneMapSimple(
                int isBatch,
                int width, int height,
                int spp,
                int rowStrideOut,
                float adapt,
                float exponent,
                float factor,
                float whiteValue,
                float blackValue,
                int colorTemp,
                int colorSaturation,
                int bpsOut,
                float[] pixDim,
                float[] expLut,
                byte[] inHdrImage,
                int[] histogram,
                byte[] outLdrImage
               )
        {
            // The instance's slot count decides how many workers start. The caller cannot vary it
            // per call.
            MiscUtils.TraceMsg("About to start {0} process for TMS", nbProc);
            // start threads
            for (int k = 0; k < nbProc; k++)
            {
                // A fresh delegate for each slot. BeginInvoke queues the call, and the loop moves
                // on without waiting.
                ToneMapSimpleThreadedDelegate taskDelegate = new ToneMapSimpleThreadedDelegate(ToneMapSimpleThreaded);
                // The two trailing nulls are the completion callback and the state object, which
                // are not used. Completion is detected only by polling results[k].
                results[k] = taskDelegate.BeginInvoke(
                    isBatch,
                    width,
                    height,
                    spp,
                    rowStrideOut,
                    adapt,
                    exponent,
                    factor,
                    whiteValue,
                    blackValue,
                    colorTemp,
                    colorSaturation,
                    bpsOut,
                    pixDim,
                    expLut,
                    inHdrImage,
                    histogram,
                    outLdrImage,
                    k,
                    nbProc,
                    null,
                    null);
                // Logged once the work is queued. The worker may not have started running yet.
                MiscUtils.TraceMsg("process TMS #{0} started", k);
            }
            // The caller's arrays must stay valid until this returns, because workers still hold
            // pinned pointers into them until they complete.
            WaitForThreads();
            // Clears the failed slots as it reports them, so the next run on this instance starts
            // with all slots empty.
            CheckForErrors();
        }

        /// <summary>
        /// Run tone mapping step 3 using multithreading
        /// </summary>
        public void ToneMapStep3(
                int docType,
                int width, int height,
                int spp,
                int rowStrideOut,
                int[] tmParam,
                int ldrBits,
                float[] lumParam,
                float[] expLut,
                float[] camCurve,
                byte[] pImage,
                float[] map,
                int[] histo,
                byte[] resLdrImage
                )
        {
            MiscUtils.TraceMsg("About to start {0} process for TM3", nbProc);
            // start threads
            for (int k = 0; k < nbProc; k++)
            {
                // Same start, wait and check sequence as ToneMapSimple, reusing the same results
                // and processExceptions slots.
                ToneMapStep3ThreadedDelegate taskDelegate = new ToneMapStep3ThreadedDelegate(ToneMapStep3Threaded);
                // The expLut passed here reaches the worker, but the worker pins PreCalculated's
                // table in its place.
                results[k] = taskDelegate.BeginInvoke(
                    docType,
                    width, height,
                    spp,
                    rowStrideOut,
                    tmParam,
                    ldrBits,
                    lumParam,
                    expLut,
                    camCurve,
                    pImage,
                    map,
                    histo,
                    resLdrImage,
                    k,
                    nbProc,
                    null,
                    null);
                MiscUtils.TraceMsg("process TM3 #{0} started", k);
            }
            // Returns only after every slot is complete. Any stored failure then makes
            // CheckForErrors throw.
            WaitForThreads();
            CheckForErrors();
        }

        /// <summary>
        /// Releases only the two per-slot arrays. After this, either entry point fails with a
        /// NullReferenceException on results.
        /// </summary>
        public void Dispose()
        {            
            // The null checks do not change the outcome; both fields end up null either way.
            if(this.results != null)
                this.results = null;
            if(this.processExceptions != null)
                this.processExceptions = null;

      }
    }
}
