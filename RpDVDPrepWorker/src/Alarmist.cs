using System;
using System.Collections;
using System.Windows.Forms;

using ALARMOBJECTSLib;
using Velneto.RetailPlatform.AlarmHelper;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.Logging;

namespace RpDVDPrepWorker
{
	/// <summary>
	///  This class is a wrapper around AlarmHelper, for raising alarms in our worker.
	///  Each worker component should instantiate one of these and use it if there
	///  are any alarms that need to be raised -- either fire-and-forget alarms asking
	///  for user attention, or alarms raised because the worker can't go through with doing something.
	/// 
	///  A worker that wants to do the latter (need the preview/feedback step) should initialize
	///  an Alarmist with (1) a reference to the worker component itself -- needed to respond to
	///  the relevant methods of TaskThreadComponent and (2) the component's logging object, to 
	///  match the log on which to send log output.
	/// 
	///  Worker components that only want to raise fire-and-forget alarms need not pass other
	///  than (2).
	/// 
	///  There is literature on NLW and what an alarm call like
	///  alarmclient.RaiseAlarm(bstrAlarmId, bstrAlarmMsgId, nAlarmClass);
	///  needs to look like to work.  I've interpreted this based on my understanding
	///  that NLW alarms are raised to take the place of message boxes with text strings
	///  in conventional programs.
	/// </summary>
	public class Alarmist : IAlarmHelperCB
	{
		/// The values of this enum correspond to the concept of "recovery sets" for epx alarms.  I'm
		/// not aware of any way to tell any of the epx alarm code about preferred localization of
		/// button names, so we'll match these Enum values to lists of strings defined by the
		/// alarm client calling us.
		public enum AlarmResult { SKIP, SKIP_ALL_ERRORS, CANCEL };

		/// <summary>
		/// One queued or displayed alarm. choices and choiceStrings are parallel arrays, so index i
		/// of one labels index i of the other.
		/// </summary>
		public class AlarmData
		{
			public WorkRequest req;
			public WorkRequest.ProductDetails prod;
			public string alarmID;
			public AlarmResult[] choices;
			public string[] choiceStrings;
			public tagAlarmClass alarmClass = tagAlarmClass.EPX_BUSINESS_ERROR;
		}

		private AlarmHelper mAlarmHelper;

		private WorkerThread mWorker;
		private AlarmData mCurrAlarm;
		private LoggingHelper mLog;
		/// <summary>
		/// FIFO of alarms waiting for display. Only one alarm is shown at a time (mCurrAlarm), so
		/// later alarms wait here until the current one clears.
		/// </summary>
		private ArrayList mAlarmQueue = new ArrayList();
		/// <summary>
		/// Guards both mAlarmQueue and mCurrAlarm. Monitor locks are reentrant, so RaiseNextAlarm
		/// can take this lock again while a caller already holds it.
		/// </summary>
		private object mLock = new object();


		/// This ctr is used when the Alarmist is bound to a worker thread that needs
		/// feedback on the choice made for each alarm.
		public Alarmist(WorkerThread worker, LoggingHelper log)
		{
			mWorker = worker;
			mLog = log;
			mAlarmHelper = new AlarmHelper();
			mAlarmHelper.Init("DVDPrepWorker", "DVDPrepWorker", "RpDVDPrepWorker", this);
		}

		/// This ctr is used when the Alarmist is being used from a worker component to
		/// raise alarms that don't need feedback (i.e. alarms that can be raised and forgotten).
		/// i.e. the alarm does not cause the worker component to take any action.
		public Alarmist(LoggingHelper log)
		{
			mWorker = null;
			mLog = log;
			mAlarmHelper = new AlarmHelper();
			mAlarmHelper.Init("DVDPrepWorker", "DVDPrepWorker", "RpDVDPrepWorker", this);
		}

		/// <summary>
		/// Ensure that the indicated order has no raised alarms -- used when we have
		/// pulled a watchdog trick on the queue, and can no longer count on callbacks
		/// from the alarm queue.
		/// </summary>
		/// <param name="req"></param>
		public void ForceAlarmClear(WorkRequest req)
		{
			Log.LogInfo("Alarmist is being asked to clear any alarms for order {0}", req.nOrderID);
			try
			{
				lock(mLock)
				{
					// Walk backwards so RemoveAt does not shift an unvisited entry into the slot
					// just checked.
					for(int i = mAlarmQueue.Count - 1; i >= 0; i--)
					{
						AlarmData data = (AlarmData)(mAlarmQueue[i]);
						if(req == data.req)
						{
							mAlarmQueue.RemoveAt(i);
							// Pass false here because the displayed alarm, if any, is still up.
							// The next alarm is raised only when mCurrAlarm itself is cleared
							// below.
							HandleAlarmCleared(data, null, false);
						}
					}
					if(mCurrAlarm != null && req == mCurrAlarm.req)
					{
						// The current alarm is also taken down in AlarmHelper. Queued ones were
						// never raised, so they only need dropping.
						mAlarmHelper.ClearAlarm(mCurrAlarm.alarmID);
						AlarmData data = mCurrAlarm;
						mCurrAlarm = null;
						// A null choice maps to CANCEL in HandleAlarmCleared, so the worker sees
						// every forced-clear alarm as cancelled.
						HandleAlarmCleared(data, null, true);
					}
				}
			}
			catch(Exception e)
			{
				Log.LogErr("Exception caught in Alarmist.ForceAlarmClear for order id = {0}: {1}", req.nOrderID, e.ToString());
			}
		}

		// Method to raise an alarm.
		public bool RaiseReallyBadFailureAlarm(WorkRequest req, WorkRequest.ProductDetails prod)
		{
			// The flag goes on the product when there is one, otherwise on the whole order.
			// RaiseProblemWithInput, RaiseProbemWithAllInputs and RaiseProblemWithSlideShow follow
			// the same rule.
			if (prod != null)
			{
				prod.bWaitingOnAlarm = true;
			}
			else
			{
				req.bWaitingOnAlarm = true;
			}

			// "20-2" is the product-level form of this alarm and "20-1" the order-level form. The
			// order-level ID is also what RpDVDPrepWorker raises as a fire-and-forget alarm.
			string alarmID = prod != null ? "20-2" : "20-1";

			AlarmData data = new AlarmData();
			data.req = req;
			data.prod = prod;
			data.alarmID = alarmID;
			data.alarmClass = tagAlarmClass.EPX_BUSINESS_ERROR;
			// CANCEL is the only choice offered, so the worker can get no other AlarmResult back
			// for this alarm.
			data.choices = new AlarmResult[] 
			{	AlarmResult.CANCEL };
			data.choiceStrings = ChoiceStrings(data.alarmID, data.choices);

			lock (mLock)
			{
				mAlarmQueue.Add(data);
				RaiseNextAlarm();
			}

			return true;
		}

		public bool RaiseProblemWithInput(WorkRequest req, WorkRequest.ProductDetails prod)
		{
			if (prod != null)
			{
				prod.bWaitingOnAlarm = true;
			}
			else
			{
				req.bWaitingOnAlarm = true;
			}

			AlarmData data = new AlarmData();
			data.req = req;
			data.prod = prod;
			data.alarmID = "15-1";
			data.alarmClass = tagAlarmClass.EPX_BUSINESS_ERROR;
			data.choices = new AlarmResult[] 
			{	AlarmResult.SKIP, AlarmResult.SKIP_ALL_ERRORS, AlarmResult.CANCEL };
			data.choiceStrings = ChoiceStrings(data.alarmID, data.choices);

			lock (mLock)
			{
				mAlarmQueue.Add(data);
				RaiseNextAlarm();
			}

			return true;
		}

		// Method to Project contains no inputs.
		public bool RaiseProbemWithAllInputs(WorkRequest req, WorkRequest.ProductDetails prod)
		{
			if (prod != null)
			{
				prod.bWaitingOnAlarm = true;
			}
			else
			{
				req.bWaitingOnAlarm = true;
			}

			AlarmData data = new AlarmData();
			data.req = req;
			data.prod = prod;
			data.alarmID = "15-2";
			data.alarmClass = tagAlarmClass.EPX_BUSINESS_ERROR;
			data.choices = new AlarmResult[] 
			{	AlarmResult.CANCEL };
			data.choiceStrings = ChoiceStrings(data.alarmID, data.choices);

			lock (mLock)
			{
				mAlarmQueue.Add(data);
				RaiseNextAlarm();
			}

			return true;
		} 

		// Method to Slide Show cannot be used for disc authoring.
		public bool RaiseProblemWithSlideShow(WorkRequest req, WorkRequest.ProductDetails prod)
		{
			if (prod != null)
			{
				prod.bWaitingOnAlarm = true;
			}
			else
			{
				req.bWaitingOnAlarm = true;
			}

			AlarmData data = new AlarmData();
			data.req = req;
			data.prod = prod;
			data.alarmID = "20-3";
			data.alarmClass = tagAlarmClass.EPX_BUSINESS_ERROR;
			data.choices = new AlarmResult[] 
			{	AlarmResult.SKIP, AlarmResult.CANCEL };
			data.choiceStrings = ChoiceStrings(data.alarmID, data.choices);

			lock (mLock)
			{
				mAlarmQueue.Add(data);
				RaiseNextAlarm();
			}

			return true;
		}

		// If we're not bound to a worker component, this method can be used to raise an
		// alarm which we don't intend to wait around for a response from.
		public bool RaiseAlarm(int nOrderID, int nProductID, string productDestination, string alarmID, tagAlarmClass alarmClass)
		{
			// A bound Alarmist expects every alarm to come through the queue and end in
			// mWorker.AlarmDone. This overload bypasses the queue, so it is refused.
			if (mWorker != null)
			{
				Log.LogErr("Alarmist.RaiseAlarm called against Alarmist that is bound to a worker thread -- not supported");
				return false;
			}
			RaiseAlarm(nOrderID, nProductID, productDestination, alarmID, alarmClass, null);
			return true;
		}

		// Take an Alarmist.AlarmResult array, return a parallel string array corresponding to
		// the labels we want to use for the buttons in the alarm UI
		private string[] ChoiceStrings(string alarmID, AlarmResult[] choices)
		{
			if (choices == null) return null;
			
			// Labels can be set per alarm ID in config, e.g.
			// RpDVDPrepWorker\AlarmChoiceLabels\15-1. When no value is set, the key name itself is
			// the label.
			string sectionName = @"RpDVDPrepWorker\AlarmChoiceLabels\" + alarmID;
			string[] retVal = new string[choices.Length];
			// HandleAlarmCleared matches labels case-insensitively and takes the first hit. Two
			// choices configured with the same label would both map to the earlier one.
			for (int i = 0; i < choices.Length; i++)
			{
				switch (choices[i])
				{
					case AlarmResult.SKIP:
						retVal[i] = Cfg.GetString(sectionName, "Skip", "Skip");
						break;
					case AlarmResult.SKIP_ALL_ERRORS:
						retVal[i] = Cfg.GetString(sectionName, "SkipAllErrors", "SkipAllErrors");
						break;
					case AlarmResult.CANCEL:
						retVal[i] = Cfg.GetString(sectionName, "Cancel", "Cancel");
						break;
					default:
						retVal[i] = choices[i].ToString();
						Log.LogErr("Alarmist.ChoiceStrings - unrecognized recovery choice {0}", retVal[i]);
						break;
				}
			}
			return retVal;
		}

		// Grab the first element of mAlarmQueue, put it into mCurrAlarm, and raise it.
		private void RaiseNextAlarm()
		{
			try
			{
				lock (mLock)
				{
					// A loop rather than an if, because a failed raise clears mCurrAlarm and the
					// next queued alarm is tried at once. The queue therefore never stalls on an
					// alarm that could not be shown.
					while (mCurrAlarm == null && mAlarmQueue.Count > 0)
					{
						mCurrAlarm = (AlarmData)mAlarmQueue[0];
						mAlarmQueue.RemoveAt(0);
						int productID = -1;
						string destination = null;
						if (mCurrAlarm.prod != null)
						{
							productID = mCurrAlarm.prod.nProductID;
							destination = mCurrAlarm.prod.destination;
						}

						bool isRaised = RaiseAlarm(mCurrAlarm.req.nOrderID, productID, destination, mCurrAlarm.alarmID, mCurrAlarm.alarmClass, mCurrAlarm.choiceStrings);
						if (!isRaised) // If we couldn't raise the real alarm, map it to the first alarm choice.
						{
							AlarmData data = mCurrAlarm;
							mCurrAlarm = null;
							// With no choices, the null choice becomes CANCEL. HandleAlarmCleared
							// is called with false because this loop already moves on to the next
							// alarm.
							HandleAlarmCleared(data, data.choiceStrings != null ? data.choiceStrings[0] : null, false);
						}						
					}
				}
			}
			catch (Exception e)
			{
				Log.LogErr("Exception caught in Alarmist.RaiseNextAlarm() {0}", e.ToString());
			}
		}

		private bool RaiseAlarm(int nOrderID, int nProductID, string productDestination,
			string alarmID, tagAlarmClass alarmClass, string[] choiceStrings)
		{
			try
			{
				Log.LogInfo("Raising alarm \"{0}\" for orderid = {1} and productid = {2}", alarmID, nOrderID, nProductID);
				// nProductID < 0 means an order-level alarm, which sends only BOOrderId. Otherwise
				// 3 variables go out, e.g. productID 7 gives BOOrderId, BOProdId = 7 and
				// BOProdDestination.
				string[] alarmVarNames = new string[nProductID < 0 ? 1 : 3];
				object[] alarmVarData = new object[nProductID < 0 ? 1 : 3];
				alarmVarNames[0] = "BOOrderId";
				alarmVarData[0] = nOrderID;
				if (nProductID >= 0)
				{
					alarmVarNames[1] = "BOProdId";
					alarmVarData[1] = nProductID;
					alarmVarNames[2] = "BOProdDestination";
					alarmVarData[2] = productDestination;
				}
				mAlarmHelper.RaiseAlarm(alarmID, choiceStrings, alarmClass, alarmVarNames, alarmVarData);
			}
			catch (Exception e)
			{
				Log.LogErr("Exception caught while trying to raise alarm \"{0}\" for orderID = {1}, productID = {2}: {3}", alarmID, nOrderID, nProductID, e.ToString());
				return false;
			}
			return true;
		}

		// Makes our solution more tolerent to being instantiated from a non-worker component 
		// (the ability to raise fire and forget alarms).
		private LoggingHelper Log
		{
			get
			{
				// Created lazily so an Alarmist made with a null log still has somewhere to write.
				if (mLog == null)
				{
					mLog = new LoggingHelper("DVDPrepWorker");
				}
				return mLog;
			}
		}

		#region IAlarmHelperCB members

		// Called by AlarmHelper when an alarm has been cleared.
		public void AlarmClearedCallback(string alarmId, string alarmChoice)
		{
			Log.LogInfo(@"Alarm ""{0}"" Cleared.  Alarm Choice = ""{1}""", alarmId != null ? alarmId : "null", alarmChoice != null ? alarmChoice : "null");

			if (mWorker == null)
			{
				Log.LogInfo("Ignoring AlarmClearedCallback for fire-and-forget type alarm");
				// Don't need to try to send a TaskThreadComponent call -- we can't be bound
				// to a component that has this interface if we don't have a worker
				return;
			}

			// A null ID cannot be matched to mCurrAlarm, so the callback is dropped and the
			// current alarm stays pending.
			if (alarmId == null)
			{
				Log.LogWarn("No alarm id associated with cleared alarm???");
				return;
			}

			// Taken under the lock that raising, queuing and force-clearing hold, so the current
			// alarm is handled once.
			AlarmData data;
			lock (mLock)
			{
				if (mCurrAlarm == null)
				{
					Log.LogWarn(@"AlarmClearedCallback(""{0}"",""{1}"") called when not waiting on an alarm???",
						alarmId != null ? alarmId : "null",
						alarmChoice != null ? alarmChoice : "null");
					return;
				}

				// A case-insensitive match against the displayed alarm. A stale or duplicate clear for
				// another ID is ignored, so a single clear never releases two alarms.
				if (String.Compare(mCurrAlarm.alarmID, alarmId, true) != 0)
				{
					Log.LogWarn(@"AlarmClearedCallback(""{0}"",""{1}"") called when waiting on an alarm ""{2}"" ???",
						alarmId != null ? alarmId : "null",
						alarmChoice != null ? alarmChoice : "null",
						mCurrAlarm.alarmID);
					return;
				}

				// mCurrAlarm is cleared before handling, so RaiseNextAlarm sees an empty slot and can
				// show the next queued alarm.
				data = mCurrAlarm;
				mCurrAlarm = null;
			}
			HandleAlarmCleared(data, alarmChoice, true);
		}

		public void HandleAlarmCleared(AlarmData data, string alarmChoice, bool bRaiseNextAlarm)
		{
			try
			{
				Log.LogInfo("Entering HandleAlarmCleared - order = {0}, prod = {1}, alarmID = {2}, alarmChoice = {3}",
					data.req.nOrderID,
					data.prod != null ? data.prod.nProductID.ToString() : "none",
					data.alarmID,
					alarmChoice != null ? alarmChoice : "null");

				if (mWorker == null)
				{
					return;
				}

				// CANCEL is the default for a null choice and for a label that matches none of
				// this alarm's choices.
				AlarmResult response = AlarmResult.CANCEL;
				if (alarmChoice == null)
				{
					Log.LogWarn("Alarmist bound to worker thread received HandleAlarmCleared call with null alarmChoice -- this can happen if the alarm was pulled down as part of canceling work on an order");
				}
				else
				{
					bool foundChoice = false;
					// Only reached with a non-null alarmChoice. An alarm raised without choices
					// would reach here with a null choiceStrings.
					for (int i = 0; i < data.choiceStrings.Length; i++)
					{
						if (data.choiceStrings[i] != null && String.Compare(data.choiceStrings[i], alarmChoice, true) == 0)
						{
							foundChoice = true;
							response = data.choices[i];
							break;
						}
					}
					if (!foundChoice)
					{
						Log.LogWarn("Alarmist received HandleAlarmClear call for alarm {0} with response choice \"{1}\", which does not appear to be a valid response choice for this alarm", data.alarmID, alarmChoice);
					}
				}

				// Raise the next alarm after we have mapped the current alarm to a suitable alarm
				// choice -- this keeps us from putting two alarms on the queue for display at once
				// in case there is a bug in the alarm client that causes it to send two alarm
				// cleared call for the same alarm in a weird race condition.
				if (bRaiseNextAlarm)
				{
					RaiseNextAlarm();
				}

				// Called after the next alarm is raised, so the worker is told the result even if
				// it then queues further alarms.
				mWorker.AlarmDone(data.alarmID, response, data.req, data.prod);
			}
			catch (Exception e)
			{
				Log.LogErr("Exception caught in Alarmist.HandleAlarmCleared: {0}", e.ToString());
			}
		}

		#endregion
	}
}
