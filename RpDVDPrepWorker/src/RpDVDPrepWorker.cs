/*
 * Receives order tasks through COM and feeds them to a work queue served by a background worker
 * thread. InitComponent must succeed first: it reads the worker name and queue name from
 * configuration, builds the WorkerThread and WorkRequestQueue and links them; every other entry
 * point refuses to act until then. DoTask2 holds an order's BeginDVDRenders and PrepDVDs tasks
 * until both have arrived, then queues the order once. ExportUSBData goes straight to the queue.
 * NotifyTaskInfo and QuitTask forward events and cancellations to the queue. Any DoTask2 call that
 * does not end with bSuccess set raises alarm "20-1" through a lazily created fire-and-forget
 * Alarmist.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using ALARMOBJECTSLib;
using EPXCONFIGLib;
using Velneto.RetailPlatform.Logging;
using RpWorkerWrapper;

namespace RpDVDPrepWorker
{
	/// <summary>
	/// Interface to RpWorkerRouter and EpxWorker for a worker component that prepares DVD and USB export work for orders.
	/// </summary>
	[ComVisible(true),
	Guid("73F1A6D8-55AF-4987-B54F-D785A493A938"),
	ClassInterface(ClassInterfaceType.None)]
	public class RpDVDPrepWorker : IWorkerComponent2, IWorkerComponent
	{
		// Task names we will be asked to perform through IWorkerComponent.DoTask
		public const string BeginDVDRenders = "BeginDVDRenders";
		public const string PrepDVDs = "PrepDVDs";

		public const string ExportUSBData = "ExportUSBData";

		private bool mInitialized = false;
		private LoggingHelper mLog;
		private IEpxConfig mConfig;
		private IWorkerCB mWorkerCB;

		private WorkerThread mWorker;
		private WorkRequestQueue mQueue;
		private Alarmist mAlarmist;

		/// <summary>
		/// Orders that have received BeginDVDRenders and still wait for PrepDVDs; the next list is
		/// the mirror image. An order leaves either list when its matching task arrives or when
		/// QuitTask cancels it.
		/// </summary>
		ArrayList mWaitingForPrepDVDs = new ArrayList();
		ArrayList mWaitingForBeginDVDRenders = new ArrayList();

		private string _strWorkerName = "DVDPrepWorker";

		public RpDVDPrepWorker()
		{
		}

		// IWorkerComponent overrides
		public void InitComponent(string bstrInitString)
		{
			try
			{
				Log.LogInfo("Entering RpDVDPrepWorker.Init()");
				mConfig = new EpxConfigClass();

				/* setup work request queue */
				try
				{
					// If the lookup throws, the default name is kept; an empty value is reset to
					// the default just below.
					_strWorkerName = (string)mConfig.GetValue(
						"\\COMPONENTS\\FULFILLMENT_WORKERS\\DVDPrepWorker\\WorkerName");
				}
				catch (Exception ex)
				{
					Log.LogErr("Failed to get worker name from config store. {0}",
						ex.ToString());
				}
				if (_strWorkerName.Length <= 0)
				{
					_strWorkerName = "DVDPrepWorker";
				}
				Log.LogInfo("WorkerName: {0}. ", _strWorkerName);
				// This lookup has no inner catch, so a failure here reaches the outer handler,
				// which rethrows and leaves mInitialized false.
				String workQueueName = (string)mConfig.GetValue("\\COMPONENTS\\FULFILLMENT_WORKERS\\DVDPrepWorker\\WorkQueue");
				mWorker = new WorkerThread(workQueueName, mConfig, Log);
				mQueue = new WorkRequestQueue(mWorker, mConfig, Log);
				mWorker.TheWorkRequestQueue = mQueue;
				// The callback may be set before InitComponent runs, so it is copied onto the new
				// objects here.
				if (mWorkerCB != null)
				{
					mWorker.WorkerWrapperCallback = mWorkerCB;
					mQueue.WorkerWrapperCallback = mWorkerCB;
				}
				mInitialized = true;
			}
			catch (Exception e)
			{
				Log.LogErr("Exception caught in RpDVDPrepWorker.Init():\n{0}", e.ToString());
				throw;
			}
			finally
			{
				Log.LogInfo("Leaving RpDVDPrepWorker.Init()");
			}
		}

		public void DoTask(
			int nOrderID,
			string bstrTaskName,
			out bool bWorkingAsync,
			out bool bSuccess,
			out int reason)
		{
			Log.LogWarn("RpDVDPrepWorker.DoTask called.  This component expects all work to come through DoTask2.");
			// Callers without a priority are given priority 3.
			DoTask2(nOrderID, bstrTaskName, 3, out bWorkingAsync, out bSuccess, out reason);
		}

		public void DoTask2(
			int nOrderID,
			string bstrTaskName,
			int nPriority,
			out bool bWorkingAsync,
			out bool bSuccess,
			out int reason)
		{
			Log.LogInfo("Entering RpDVDPrepWorker.DoTask({0},\"{1}\",...)", nOrderID, bstrTaskName);
			// Results start as failure, so an early return or an exception leaves bSuccess false
			// and the finally block raises the alarm.
			bWorkingAsync = false;
			bSuccess = false;
			reason = 0;

			try
			{
				if (!mInitialized)
				{
					Log.LogErr("RpDVDPrepWorker.DoTask called, but worker has not been successfully initialized");
					return;
				}

				// These two tasks, valid for every DVD order, are done in lockstep -- we don't issue one until we've
				// received a DoTask for both.
				if (bstrTaskName == BeginDVDRenders)
				{
					// Remind programmers of their errors
					if (mQueue.Contains(nOrderID) || mWaitingForPrepDVDs.Contains(nOrderID))
					{
						Log.LogErr("Received a second DoWork for {0} for order {1}, while working on that order", bstrTaskName, nOrderID);
					}
					// Whichever of the two paired tasks arrives second queues the order under its
					// own task name. For example, BeginDVDRenders for order 42 puts 42 in
					// mWaitingForPrepDVDs and reports async success; a later PrepDVDs for 42
					// removes it and calls mQueue.Add with "PrepDVDs".
					if (mWaitingForBeginDVDRenders.Contains(nOrderID))
					{
						mWaitingForBeginDVDRenders.Remove(nOrderID);
						mQueue.Add(nOrderID, bstrTaskName, nPriority, out bWorkingAsync, out bSuccess);
					}
					else
					{
						mWaitingForPrepDVDs.Add(nOrderID);
						// The first half of a pair reports success as async work, even though
						// nothing has been queued yet.
						bWorkingAsync = true;
						bSuccess = true;
					}
				}
				else if (bstrTaskName == PrepDVDs)
				{
					// Remind programmers of their errors
					if (mQueue.Contains(nOrderID) || mWaitingForBeginDVDRenders.Contains(nOrderID))
					{
						Log.LogErr("Received a second DoWork for {0} for order {1}, while working on that order", bstrTaskName, nOrderID);
					}
					if (mWaitingForPrepDVDs.Contains(nOrderID))
					{
						mWaitingForPrepDVDs.Remove(nOrderID);
						mQueue.Add(nOrderID, bstrTaskName, nPriority, out bWorkingAsync, out bSuccess);
					}
					else
					{
						mWaitingForBeginDVDRenders.Add(nOrderID);
						bWorkingAsync = true;
						bSuccess = true;
					}
				}
				else if (bstrTaskName == ExportUSBData)
				{
					mQueue.Add(nOrderID, bstrTaskName, nPriority, out bWorkingAsync, out bSuccess);
				}
				else
				{
					Log.LogErr("Unrecognized task name \"{0}\" (not {1} or {2})", bstrTaskName, BeginDVDRenders, PrepDVDs);
				}
			}
			catch (Exception e)
			{
				Log.LogErr("Exception caught in RpDVDPrepWorker.DoTask({0},\"{1}\",...): {2}", nOrderID, bstrTaskName, e.ToString());
			}
			finally
			{
				// This also fires when mQueue.Add itself reports failure, when the component is
				// not initialized, and when the task name is unrecognized.
				if (!bSuccess)
				{
					RaiseTheSomethingReallyBadHappenedAlarm(nOrderID);
				}
				Log.LogInfo("Leaving RpDVDPrepWorker.DoTask({0},\"{1}\",...)", nOrderID, bstrTaskName);
			}
		}

		public object WorkerWrapperCallback
		{
			set
			{
				// mWorkerCB is null if the value does not implement IWorkerCB; the worker thread
				// receives the raw object, while the queue receives the cast value.
				mWorkerCB = value as IWorkerCB;
				if (mWorker != null)
				{
					mWorker.WorkerWrapperCallback = value;
				}
				if (mQueue != null)
				{
					mQueue.WorkerWrapperCallback = mWorkerCB;
				}
			}
			get { return mWorkerCB; }
		}

		public void NotifyTaskInfo(int nOrderID, string bstrTaskName, string bstrTaskInfo)
		{

			// Unlike the other entry points, this check sits outside the try block.
			if (!mInitialized)
			{
				Log.LogErr("RpDVDPrepWorker.NotifyTaskInfo called, but worker has not been successfully initialized");
				return;
			}

			try
			{
				switch (bstrTaskName)
				{
					case "RENDERS_STARTED":
						mQueue.OnRendersStarted(nOrderID);
						break;
					case "WORK_COMPLETED":
						mQueue.OnTaskComplete(nOrderID);
						break;
					case "DVD_PRODUCT_CANCELED":
						// An unparsable product ID is forwarded as -1.
						mQueue.OnDVDProductCanceled(nOrderID, ProductIDFromString(bstrTaskInfo));
						break;
					case "ALL_DVD_PRODUCTS_CANCELED":
						mQueue.OnDVDProductsCanceled(nOrderID);
						break;
					case "WriterAttached":
						mQueue.OnWriterAttached(nOrderID, ProductIDFromString(bstrTaskInfo));
						break;
					default:
						Log.LogErr("RpDVDPrepWorker.NotifyTaskInfo -- unrecognized task \"{0}\" for order with ID = {1}",
										bstrTaskName, nOrderID);
						break;
				}
			}
			catch (Exception e)
			{
				Log.LogErr(@"Exception caught in RpDVDPrepWorker.NotifyTaskInfo({0},""{1}"",""{2}""): {3}",
					nOrderID, bstrTaskName != null ? bstrTaskName : "null-ptr",
					bstrTaskInfo != null ? bstrTaskInfo : "null-ptr", e.ToString());
			}
		}

		public void QuitTask(
			int nOrderID,
			string bstrTaskName,
			bool bStopImmediately)
		{

			Log.LogInfo("Entering QuitTask({0},\"{1}\",{2})", nOrderID, bstrTaskName, bStopImmediately);

			try
			{
				if (!mInitialized)
				{
					Log.LogErr("RpDVDPrepWorker.QuitTask called, but worker has not been successfully initialized");
					return;
				}

				if (bstrTaskName == BeginDVDRenders)
				{
					if (mQueue.Contains(nOrderID))
					{
						// Once an order is queued, the queue handles cancellation of either paired
						// task.
						mQueue.OnQuitTask(nOrderID, bstrTaskName);
					}
					else if (mWaitingForPrepDVDs.Contains(nOrderID))
					{
						// This half was never queued, so completion is reported directly through
						// the callback.
						mWaitingForPrepDVDs.Remove(nOrderID);
						mWorkerCB.TaskComplete(nOrderID, bstrTaskName, false, 0, false);
					}
					else
					{
						Log.LogWarn("Received QuitTask for {0} for order {1}, but we are not working on this order -- this does not necessarily indicate a problem",
										bstrTaskName, nOrderID);
					}
				}
				else if (bstrTaskName == PrepDVDs)
				{
					if (mQueue.Contains(nOrderID))
					{
						mQueue.OnQuitTask(nOrderID, bstrTaskName);
					}
					else if (mWaitingForBeginDVDRenders.Contains(nOrderID))
					{
						mWaitingForBeginDVDRenders.Remove(nOrderID);
						mWorkerCB.TaskComplete(nOrderID, bstrTaskName, false, 0, false);
					}
					else
					{
						Log.LogWarn("Received QuitTask for {0} for order {1}, but we are not working on this order -- this does not necessarily indicate a problem",
										bstrTaskName, nOrderID);
					}
				}
				else if (bstrTaskName == ExportUSBData)
				{
					if (mQueue.Contains(nOrderID))
					{
						mQueue.OnQuitTask(nOrderID, bstrTaskName);
					}
					else
					{
						Log.LogWarn("Received QuitTask for {0} for order {1}, but we are not working on this order -- this does not necessarily indicate a problem",
										bstrTaskName, nOrderID);
					}
				}
				else
				{
					Log.LogErr("Unrecognized task name \"{0}\" passed to RpDVDPrepWorker.QuitTask (expected {1}, {2} or {3})",
									bstrTaskName, BeginDVDRenders, PrepDVDs, ExportUSBData);
				}
			}
			catch (Exception e)
			{
				Log.LogErr("Exception caught in RpDVDPrepWorker.QuitTask({0},\"{1}\",{2}): {3}",
								nOrderID, bstrTaskName, bStopImmediately, e.ToString());
			}
			finally
			{
				Log.LogInfo("Leaving QuitTask({0},\"{1}\",{2})", nOrderID, bstrTaskName, bStopImmediately);
			}
		}

		// IWorkerComponent2 overrides
		public void ChangeOrderPriority(
			int nOrderID,
			int nNewPriority)
		{
			if (!mInitialized)
			{
				// Unlike the other entry points, this one throws to the caller rather than only
				// logging.
				throw new Exception("RpDVDPrepWorker.ChangeOrderPriority called, but worker has not been successfully initialized");
			}

			mQueue.ChangePriority(nOrderID, nNewPriority);
		}

		// Private/Subrountines
		private LoggingHelper Log
		{
			get
			{
				if (mLog == null)
				{
					mLog = new LoggingHelper("DVDPrepWorker");
				}
				return mLog;
			}
		}

		private int ProductIDFromString(string s)
		{
			int retVal = -1;
			try
			{
				// Int32.Parse throws on null, badly formatted or out-of-range text; every such
				// case yields -1.
				retVal = Int32.Parse(s);
			}
			catch
			{
				Log.LogErr("Could not parse Product ID from string \"{0}\"", s);
			}
			return retVal;

		}


		private void RaiseTheSomethingReallyBadHappenedAlarm(int nOrderID)
		{
			try
			{
				// The Alarmist is created on first use and then reused. It is given no worker
				// thread, which is what its public RaiseAlarm overload requires.
				if (mAlarmist == null)
				{
					// We don't have a worker thread around at the moment -- but we don't need one to issue the alarm
					mAlarmist = new Alarmist(null, Log);
				}
				// With a product ID of -1, the Alarmist sends only the order ID as an alarm
				// variable.
				mAlarmist.RaiseAlarm(nOrderID, -1, null, "20-1", tagAlarmClass.EPX_BUSINESS_ERROR);
			}
			catch (Exception e)
			{
				Log.LogErr("Exception caught when trying to raise the \"something really bad happened\" alarm: {0}", e.ToString());
			}
		}

	}
}
