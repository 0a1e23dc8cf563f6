/*
 * Builds preview bitmaps off the caller's thread. The AddPhoto overloads queue a photo, a target
 * size and a callback under a lock on the queue, and a background listener thread polls that
 * queue. For each pending item the listener starts one worker thread and joins it, so previews are
 * built one at a time in queue order. The worker hands its result to the callback through
 * BeginInvoke, and Dispose aborts both threads.
 */
using System;
using System.Collections;
using System.Threading;
using System.Drawing;

namespace AldeFen
{
	public class Previewer: IDisposable
	{
		#region Private fields

		private Queue photoQueue;
		private Thread mainThread;
		private Thread workerThread;

		#endregion

		#region PreviewLoadedHandler delegate

		public delegate void PreviewLoadedHandler(Bitmap preview);
		private class PreviewQueueItem
		{
			private PreviewLoadedHandler callBack;
			private PhotoImage photo;
			internal int w, h;

			public PhotoImage Photo
			{
				get
				{
					return photo;
				}
			}

			public Previewer.PreviewLoadedHandler CallBack
			{
				get
				{
					return callBack;
				}
			}

			internal PreviewQueueItem(PhotoImage photo, PreviewLoadedHandler callBack, int w, int h)
			{
				this.photo = photo;
				this.callBack = callBack;
				this.w = w;
				this.h = h;
			}

			/// <summary>
			/// Default preview size is 120 by 90, the same size the two-argument AddPhoto overloads
			/// pass.
			/// </summary>
			internal PreviewQueueItem(PhotoImage photo, PreviewLoadedHandler callBack)
				: this(photo, callBack, 120, 90)
			{
			}
		}
		#endregion

		public Previewer()
		{
			photoQueue = new Queue();
			mainThread = new Thread(new ThreadStart(ImageListener));
			mainThread.IsBackground = true;
			mainThread.Start();
		}

		public void AddPhoto(PhotoImage photo, PreviewLoadedHandler callBack, int w, int h)
		{
			lock (photoQueue)
			{
				photoQueue.Enqueue(new PreviewQueueItem(photo, callBack, w, h));
			}
		}

		public void AddPhoto(PhotoImage photo, PreviewLoadedHandler callBack)
		{
			AddPhoto(photo, callBack, 120, 90);
		}

		public void AddPhoto(string photoFileName, PreviewLoadedHandler callBack, int w, int h)
		{
			PhotoImage photo = new PhotoImage(photoFileName, false);
			AddPhoto(photo, callBack, w, h);
		}

		public void AddPhoto(string photoFileName, PreviewLoadedHandler callBack)
		{
			AddPhoto(photoFileName, callBack, 120, 90);
		}

		private void ImageLoader()
		{
			Previewer.PreviewQueueItem job = null;
			Bitmap preview = null;
			try
			{
				lock (photoQueue)	job = (PreviewQueueItem) photoQueue.Dequeue();
				PhotoImage photo = job.Photo;
				if (photo != null)
				{
					preview = photo.GetPreview(job.w, job.h);
				}
			}
			catch (Exception e)
			{
				string s = e.ToString();
			}
			finally 
			{
				// Runs whether or not the preview was built, handing null when GetPreview threw or
				// the photo was null; BeginInvoke runs the callback asynchronously instead of on
				// the loader thread.
				job.CallBack.BeginInvoke(preview, null, null);
			}
		}

		private void ImageListener()
		{
			// Loops while the listener thread itself is alive, sleeping 10 ms between checks of an
			// empty queue.
			while(mainThread.IsAlive)
			{
				if (photoQueue.Count > 0)
				{
					workerThread = new Thread(new ThreadStart(ImageLoader));
					workerThread.Start();
					workerThread.Join();
					workerThread = null;
				}
				else
					Thread.Sleep(10);
			}
		}

		public void Dispose()
		{
			if (workerThread != null)
			{
				workerThread.Abort();
				workerThread = null;
			}
			if (mainThread != null)
			{
				mainThread.Abort();
				mainThread = null;
			}
		}
	}
}
