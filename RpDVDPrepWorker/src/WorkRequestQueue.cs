using System;
using System.Collections;
using EPXCONFIGLib;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.Logging;
using RpWorkerWrapper;

namespace RpDVDPrepWorker
{
	public class WorkRequestQueue
	{
		private LoggingHelper mLog;
		private IBOFactory mFactory = null;
		/// <summary>
		/// Must be set before Add or the task events run; the completion paths call it without a
		/// null check.
		/// </summary>
		private IWorkerCB mWorkerCB = null;
		private WorkerThread mWorkerThread = null;
		private IEpxConfig mConfig = null;

		private ArrayList mQueuedOrders = new ArrayList();
		private object mLock = new object();

		public WorkRequestQueue( WorkerThread workerThread, IEpxConfig config, LoggingHelper log )
		{
			mLog = log;
			mWorkerThread = workerThread;
			mFactory = new BOFactory();
			mConfig = config;
		}

		public IWorkerCB WorkerWrapperCallback
		{
			get{ return mWorkerCB; }
			set{ mWorkerCB = value; }
		}
	
		public bool Contains( int nOrderID )
		{
			WorkRequest req = GetRequest( nOrderID );
			return req != null;
		}

		public bool ContainsTaskName( int nOrderID, string taskName )
		{
			WorkRequest req = GetRequestWithTaskName( nOrderID, taskName );
			return req != null;
		}

		// *bSuccess should be set to true if the order is already complete, or if
		// work has successfully started on the order.  It should be set to false otherwise.
		public void Add( int nOrderID, string taskName, int priority,
			                    out bool bWorkingAsync,
			                    out bool bSuccess )
		{
			bWorkingAsync = false;
			bSuccess = false;

			lock( mLock )
			{
				// Duplicates are judged on order id plus task name, so the same order may be
				// queued once per task. GetRequest and the cancel/attach handlers act on the first
				// match only.
				if( ContainsTaskName( nOrderID, taskName ) )
				{
					Log.LogErr( "WorkRequestQueue.Add called for order with id = {0}, but we already have a work request for this order", nOrderID );
					return;
				}

				WorkRequest workRequest = new WorkRequest( nOrderID, mFactory, priority, taskName, mConfig );
				// An order whose prep is already done is never queued. The host still has to get a
				// TaskComplete for the paired DVD task, and any writer messages held for it are
				// discarded.
				if( workRequest.PrepComplete )
				{
					workRequest.Cleanup();

					bSuccess = true;

					// we only do this because CDs and Stickers support it.  It's not clear to me what
					// the downside is, so we're doing it anyway...
					while( UnhandledWriterAttachedMessages.FindAndRemoveProduct( nOrderID ) >= 0 )
						;

					// Each of the two DVD tasks reports completion of the other. Any other task
					// name gets no callback here beyond bSuccess.
					if( taskName == "BeginDVDRenders" )
					{
						// This order is already done with prep, so just send task complete for PrepDVDs.
						mWorkerCB.TaskComplete( nOrderID, "PrepDVDs", true, 0, false );
					}
					else if( taskName == "PrepDVDs" )
					{
						// This order is already done with prep, so just send task complete for BeginDVDRenders.
						mWorkerCB.TaskComplete( nOrderID, "BeginDVDRenders", true, 0, false );
					}
				}
				else
				{
					// The request must be in the list before the held writer messages are replayed
					// below, because OnWriterAttached looks the order up via GetRequest.
					// Re-entering mLock from OnWriterAttached is fine because Monitor locks are
					// reentrant on the same thread.
					InsertRequest( workRequest );
					mWorkerThread.LookForWork( workRequest );
					bWorkingAsync = true;
					bSuccess = true;

					// This is a bit of a hack.  We save off
					// writer attach's that we get before the worker has started working on the
					// order.  This is actually normal, especially in the CD case (it's usually quite
					// fast for the code to get out and call Add).  This code is here to just
					// handle any pending writer attached messages.
					for( int id = UnhandledWriterAttachedMessages.FindAndRemoveProduct( nOrderID );
						 id >= 0;
						 id = UnhandledWriterAttachedMessages.FindAndRemoveProduct( nOrderID ) )
					{
						Log.LogInfo( "While in WorkRequestQueue.Add, handling previously unhandled WriterAttached message for order ID {0} and product ID {1}",
							nOrderID, id );
						OnWriterAttached( nOrderID, id );
					}
				}
			}
		}
	
		public void ChangePriority( int nOrderID, int nNewPriority )
		{
			lock( mLock )
			{
				for( int i = 0; i < mQueuedOrders.Count; i++ )
				{
					WorkRequest req = (WorkRequest) mQueuedOrders[i];
					if( req.nOrderID == nOrderID )
					{
						int oldPriority = req.nPriority;
						if( oldPriority == nNewPriority )
						{
							// nothing to do
							return;
						}

						// Must be removed before reinsertion, or InsertRequest would leave two
						// references to the same request in the list. Reinsertion places it last
						// among entries of its new priority.
						mQueuedOrders.RemoveAt(i);
						req.nPriority = nNewPriority;
						InsertRequest( req );
						mWorkerThread.ChangePriority( req, oldPriority, nNewPriority );
						return;
					}
				}

				Log.LogWarn( "{0} received a ChangePriority request for order {1}, but that order was not found in the worker's work queue",
					"RpDVDPrepWorker", nOrderID );
			}
		}
		
		public void OnRendersStarted( int nOrderID )
		{
			Log.LogInfo( "Entering WorkRequestQueue.OnRendersStarted({0})", nOrderID );

			try
			{
				lock( mLock )
				{
					for( int i = 0; i < mQueuedOrders.Count; i++ )
					{
						WorkRequest req = (WorkRequest) mQueuedOrders[i];
						if( req.nOrderID == nOrderID )
						{
							// If this work request is for BeginDVDRenders, we want to send a TaskComplete
							// message -- but only once!  Otherwise we'll really confuse the RenderingWorkerQueue.
							// NOTE: it seems that in some cases, we were sending task complete twice for order ids that
							// were too large to exist in the database.  These bogus TaskComplete's were confusing
							// other workers into believing that they had finished, when in fact they hadn't.

							if( req.bNotifiedBeginRendersDone )
							{
								Log.LogErr( "We've already sent task done for BeginDVDRenders for order {0}!", nOrderID );
								return;
							}
							Log.LogInfo( "Sending task complete (bSuccess = {0}) for {1} for order {2}", true, "BeginDVDRenders", nOrderID );
							// Set before the callback, so a repeat call, or the call from
							// OnTaskComplete, cannot send BeginDVDRenders complete twice even if
							// the callback throws.
							req.bNotifiedBeginRendersDone = true;
							if( req.sTaskName == "BeginDVDRenders" || 
								req.sTaskName == "PrepDVDs" )
							{
								// BIGGER @ICR 125151: This tells the worker to NOT write xml.
								// This worker (Prep) has not generated valid render.xml yet.
								// It would be an error if we wrote bogus data in there.
								mWorkerCB.TaskComplete( nOrderID, "BeginDVDRenders", true, 0, false );
							}
							return;
						}
					}
				
					Log.LogErr( "WorkRequestQueue.OnRendersStarted did not find a work request for order {0}", nOrderID );
				}
			}
			catch( Exception e )
			{
				Log.LogErr( "Exception caught in WorkRequestQueue.OnRendersStarted({0}): {1}", nOrderID, e.ToString() );
			}
			finally
			{
				Log.LogInfo( "Leaving WorkRequestQueue.OnRendersStarted({0})", nOrderID );
			}
		}


		public void OnTaskComplete( int nOrderID )
		{
			Log.LogInfo( "Entering WorkRequestQueue.OnTaskComplete({0})", nOrderID );
			
			try
			{
				lock (mLock)
				{
					for (int i = 0; i < mQueuedOrders.Count; i++)
					{
						WorkRequest req = (WorkRequest)mQueuedOrders[i];
						if (req.nOrderID == nOrderID)
						{
							// Guarantees the BeginDVDRenders notice always precedes the
							// PrepDVDs/ExportUSBData notice. The nested call runs under the same
							// lock and finds this request because it has not been removed yet.
							if (!req.bNotifiedBeginRendersDone)
							{
								Log.LogWarn("WorkRequestQueue.OnTaskComplete appears to have been called before " +
									"WorkRequestQueue.OnRendersStarted for order {0} -- this is highly unusual.  We will call " +
									"OnRendersStarted now.", nOrderID);
								OnRendersStarted(nOrderID);
							}

							// Removed before the callbacks and Cleanup, so a failure in either
							// still leaves the order out of the queue. The outer catch only logs.
							mQueuedOrders.RemoveAt(i);

							if (req.sTaskName != null)
							{
								if (req.sTaskName == "PrepDVDs" || req.sTaskName == "BeginDVDRenders")
								{
									// BIG/ICR 125151: This tells the worker to NOT write xml file.
									// This worker has not generated valid render.xml.
									// It would be an error to write bogus data in there.
									Log.LogInfo("Sending task complete (bSuccess = {0}) for {1} for order {2}", req.PrepSuccessful, "PrepDVDs", nOrderID);
									mWorkerCB.TaskComplete(nOrderID, "PrepDVDs", req.PrepSuccessful, 0, false);
								}
								else if (req.sTaskName == "ExportUSBData")
								{
									Log.LogInfo("Setting completion status for order: {0}", nOrderID);
# region 1034 hack
									// 1034 firmware doesn't set completion status and so this workaround has been put in.
									try
									{

										// Each entry's index j is passed as the row index to
										// SetField. A failure is logged and does not block the
										// TaskComplete below.
										for (int j = 0; j < req.productDetails.Length; j++)
										{
											// 4 is written as the CompletionStatus value for every
											// row.
											req.productDetails[j].products.SetField(j, "CompletionStatus", 4);
										}
									}
									catch (Exception ee)
									{
										Log.LogErr("Setting completion status failed for order: {0}, exception = {1}", nOrderID, ee);
									}
# endregion

									// BIG/ICR 125151: This tells the XML generator to create final XML.
									Log.LogInfo("Sending task complete (bSuccess = {0}) for {1} for order {2}", req.PrepSuccessful, "ExportUSBData", nOrderID);
									mWorkerCB.TaskComplete(nOrderID, "ExportUSBData", req.PrepSuccessful, 0, false);
								}
								else
								{
									Log.LogWarn("Could not send task complete (bSuccess = {0}) for task '{1}' for order {2}",
	                                    req.PrepSuccessful, req.sTaskName, nOrderID);
								}
							}
							else
							{
								Log.LogWarn("Could not send task complete (bSuccess = {0}) for order {1}; req.sTaskName returned null",
									req.PrepSuccessful, nOrderID);
							}

							// Cleanup runs for every found request, including ones whose task name
							// matched no branch.
							req.Cleanup();
							return;
						}
					}
				
					Log.LogErr( "WorkRequestQueue.OnTaskComplete did not find a work request for order {0}", nOrderID );
				}
			}
			catch( Exception e )
			{
				Log.LogErr( "Exception caught in WorkRequestQueue.OnTaskComplete({0}): {1}", nOrderID, e.ToString() );
			}
			finally
			{
				Log.LogInfo( "Leaving WorkRequestQueue.OnTaskComplete({0})", nOrderID );
			}
		}

		public void OnQuitTask( int nOrderID, string taskName )
		{
			Log.LogInfo( "Entering WorkRequestQueue.OnQuitTask({0},\"{1}\")", nOrderID, taskName );

			try
			{
				lock( mLock )
				{
					// Cancels the first request for the order whatever taskName was given. The
					// taskName is used only in logging.
					WorkRequest req = GetRequest( nOrderID );
					if( req == null )
					{
						Log.LogErr( "Could not find a WorkRequest for order {0}", nOrderID );
					}
					else
						mWorkerThread.CancelOrder( req );
				}
			}
			catch( Exception e )
			{
				Log.LogErr( "Exception caught in WorkRequestQueue.OnQuitTask({0},\"{1}\"): {2}", nOrderID, taskName, e.ToString() );
			}
			finally
			{
				Log.LogInfo( "Leaving WorkRequestQueue.OnQuitTask({0},\"{1}\")", nOrderID, taskName );
			}
		}

		public void OnDVDProductCanceled( int nOrderID, int nProductID )
		{
			Log.LogInfo( "Entering WorkRequestQueue.OnDVDProductCanceled({0},{1})", nOrderID, nProductID  );

			try
			{
				lock( mLock )
				{
					// Negative ids are rejected so they cannot collide with the -1 "none" value of
					// FindAndRemoveProduct.
					if( nProductID < 0 )
					{
						Log.LogErr( "Invalid product id value {0}", nProductID );
						return;
					}

					WorkRequest req = GetRequest( nOrderID );
					if( req == null )
					{
						Log.LogWarn( "Received a DVD_PRODUCT_CANCELED message from another worker for product {0} in order {1}, but we have "
							+ "not yet queued a work request for that order.  This does not necessarily indicate a problem, but it is unusual.", nProductID, nOrderID );
					}
					else if( req.productDetails == null )
					{
						Log.LogWarn( "Asked to cancel product {0} of order {1}, but the WorkRequest for that order "
							+ "doesn't list any DVD products", nProductID, nOrderID );
					}
					else
					{
						for( int i = 0; i < req.productDetails.Length; i++ )
						{
							// A product id matches if it is any wrapped product of a detail row.
							// The first matching detail gets the cancel, and the rest are not
							// searched.
							IRow[] wrappedProds = req.productDetails[i].products.GetWrappedProducts( req.productDetails[i].index );
							if( wrappedProds != null )
							{
								for( int j = 0; j < wrappedProds.Length; j++ )
								{
									if( nProductID == (int) ((IBusinessObj) wrappedProds[j]).Id )
									{
										mWorkerThread.CancelProduct( req.productDetails[i], nProductID );
										return;
									}
								}
							}
						}

						Log.LogWarn( "WorkRequestQueue.OnDVDProductCanceled could not find a WorkRequest.ProductDetails object "
							+ "for the DVD corresponding to product {0} of order {1} (the cancel request will be ignored)", nProductID, nOrderID );
					}
				}
			}
			catch( Exception e )
			{
				Log.LogErr( "Exception caught in WorkRequestQueue.OnDVDProductCanceled({0},{1}): {2}", nOrderID, nProductID, e.ToString() );
			}
			finally
			{
				Log.LogInfo( "Leaving WorkRequestQueue.OnDVDProductCanceled({0},{1})", nOrderID, nProductID );
			}
		}

		public void OnDVDProductsCanceled( int nOrderID )
		{
			Log.LogInfo( "Entering WorkRequestQueue.OnDVDProductsCanceled({0})", nOrderID );

			try
			{
				lock( mLock )
				{
					WorkRequest req = GetRequest( nOrderID );
					if( req == null )
					{
						Log.LogWarn( "Received a ALL_DVD_PRODUCTS_CANCELED message from another worker for order {0}, but we have "
							+ "not yet queued a work request for that order.  This does not necessarily indicate a problem, but it is unusual.", nOrderID );
					}
					else
						mWorkerThread.CancelOrder( req );
				}
			}
			catch( Exception e )
			{
				Log.LogErr( "Exception caught in WorkRequestQueue.OnDVDProductsCanceled({0}): {1}", nOrderID, e.ToString() );
			}
			finally
			{
				Log.LogInfo( "Leaving WorkRequestQueue.OnDVDProductsCanceled({0})", nOrderID );
			}
		}

		public void OnWriterAttached( int nOrderID, int nProductID )
		{
			Log.LogInfo( "Entering WorkRequestQueue.OnWriterAttached({0},{1})", nOrderID, nProductID  );

			try
			{
				lock( mLock )
				{
					if( nProductID < 0 )
					{
						Log.LogErr( "Invalid product id value {0}", nProductID );
						return;
					}

					WorkRequest req = GetRequest( nOrderID );
					if( req == null )
					{
						Log.LogWarn( "Received a WriterAttached message for product {0} in order {1}, but "
                            + "this order is not in our work queue.  Either we have already completed work on this order "
							+ "or it has not yet been queued.  We can't tell which is the case, but this is probably not a "
							+ "big problem.", nProductID, nOrderID );

						// This is a bit of a hack.  We save the messages (in the static class below) just
						// in case.  E.g., we seems that in the CD and Sticker cases, we get this message before
						// the worker has a chance to receive and queue the order.
						UnhandledWriterAttachedMessages.AddMessage( nOrderID, nProductID );
					}
					else if( req.productDetails == null )
					{
						Log.LogWarn( "Received a WriterAttached message for product {0} of order {1}, but "
							+ "the WorkRequest for that order doesn't list any DVD products", nProductID, nOrderID );
					}
					else
					{
						for( int i = 0; i < req.productDetails.Length; i++ )
						{
							IRow[] wrappedProds = req.productDetails[i].products.GetWrappedProducts( req.productDetails[i].index );
							if( wrappedProds != null )
							{
								for( int j = 0; j < wrappedProds.Length; j++ )
								{
									// Same lookup as OnDVDProductCanceled: the first detail whose
									// wrapped products contain the id receives the event.
									if( nProductID == (int) ((IBusinessObj) wrappedProds[j]).Id )
									{
										mWorkerThread.WriterAttached( req.productDetails[i], nProductID );
										return;
									}
								}
							}
						}

						Log.LogWarn( "WorkRequestQueue.OnWriterAttached could not find a WorkRequest.ProductDetails object "
							+ "for the DVD corresponding to product {0} of order {1} (the WriterAttached message will be ignored)", nProductID, nOrderID );
					}
				}
			}
			catch( Exception e )
			{
				Log.LogErr( "Exception caught in WorkRequestQueue.OnWriterAttached({0},{1}): {2}", nOrderID, nProductID, e.ToString() );
			}
			finally
			{
				Log.LogInfo( "Leaving WorkRequestQueue.OnWriterAttached({0},{1})", nOrderID, nProductID );
			}
		}

		// Thread safe accessor method for returning a list of WorkRequest objects for
		// orders with no more work to do.  Note: this method does not call Cleanup()
		// on these orders.  That is up to the caller.
		public ArrayList OrdersWithNoMoreWorkToDo
		{
			get
			{
				lock( mLock )
				{
					// Returns null rather than an empty list when nothing is finished, so callers
					// must check for null. Requests stay queued; only bCleanedUp keeps them from
					// being returned again after the caller cleans them up.
					ArrayList ret = null;
					for( int i = 0; i < mQueuedOrders.Count; i++ )
					{
						WorkRequest req = mQueuedOrders[i] as WorkRequest;
						// Note: We want to make sure that all AlarmHelper messages are properly
						// sent before we declare that the order is done
						if( req.FirstUnfinishedProductIndex < 0 && !req.HasOutstandingRenders 
							 && !req.HasOutstandingAlarms  && !req.bCleanedUp )
						{
							if( ret == null )
								ret = new ArrayList();
							ret.Add( req );
						}
					}
					return ret;
				}
			}
		}

		private LoggingHelper Log
		{
			get
			{
				// Falls back to a default logger when the constructor was given null, so logging
				// never dereferences null.
				if( mLog == null )
				{
					mLog = new LoggingHelper( "DVDPrepWorker" );
				}
				return mLog;
			}
		}

		private void InsertRequest( WorkRequest req )
		{
			bool bDone = false;
			// Keeps the list sorted by descending priority. A new request goes before the first
			// entry of strictly lower priority, so it lands after any existing entries of equal
			// priority (FIFO within a priority). With priorities [5,3,3,1], adding 3 gives
			// [5,3,3,3,1].
			for( int i = 0; i < mQueuedOrders.Count && !bDone; i++ )
			{
				WorkRequest listReq = (WorkRequest) mQueuedOrders[i];
				if( listReq.nPriority < req.nPriority )
				{
					mQueuedOrders.Insert( i, req );
					bDone = true;
				}
			}
			if( !bDone )
				mQueuedOrders.Add( req );
		}

		private WorkRequest GetRequest( int nOrderID )
		{
			WorkRequest workRequest = null;
			for( int i = 0; i < mQueuedOrders.Count; i++ )
			{
				// Not locked itself; every caller already holds mLock. Returns the first match in
				// priority order.
				workRequest = mQueuedOrders[i] as WorkRequest;
				if( nOrderID == workRequest.nOrderID )
					return workRequest;
			}
			return null;
		}
		

		private WorkRequest GetRequestWithTaskName( int nOrderID, string taskName )
		{
			WorkRequest workRequest = null;
			for( int i = 0; i < mQueuedOrders.Count; i++ )
			{
				workRequest = mQueuedOrders[i] as WorkRequest;
				if( nOrderID == workRequest.nOrderID && workRequest.sTaskName == taskName )
					return workRequest;
			}
			return null;
		}

		// This is a static class because it is triggered by writer attach watches, and those
		// writer attach watches each receive their information in their own thread.  This nested class
		// provides thread safe storage for writer attached messages that come in before we've had
		// a chance to receive and queue the main request

		public class UnhandledWriterAttachedMessages
		{
			// This buffer has just enough room for 1 CD order and 5 sticker orders, and
			// also have one entry left over.  The reason for the "1 left over" entry
			// is we ultimately want to handle cases where multiple writers attached at once,
			// and more importantly we want to handle the case where one attach comes in twice
			//
			// Since we are providing this message provide guarantees on a "best effort" basis,
			// we want to avoid the possibility of gets overwriting of valid entries,
            // and also avoid filling up memory with stale entries.
			private const int mMaxToRemember = 10;
			/// <summary>
			/// Static, so one buffer is shared by every queue instance in the process. Its access
			/// is guarded only by callers holding their own instance lock. Slots at or past
			/// mCurrEntries are unused.
			/// </summary>
			private static int[] mOrderIDs = new int[mMaxToRemember];
			private static int[] mProdIDs = new int[mMaxToRemember];
			private static int mCurrEntries = 0;

			public static void AddMessage( int nOrderID, int nProductID )
			{
				for( int i = 0; i < mCurrEntries; i++ )
				{
					if( mOrderIDs[i] == nOrderID && mProdIDs[i] == nProductID )
						return; // avoid just so we don't fill our array with multiples of the same order/prod combo.
				}

				// When full, the oldest entry (index 0) is dropped to make room. For example, the
				// 11th distinct message evicts the 1st, and count stays at 10.
				if( mCurrEntries == mMaxToRemember )
					RemoveEntry( 0 );

				mOrderIDs[mCurrEntries] = nOrderID;
				mProdIDs[mCurrEntries] = nProductID;
				mCurrEntries ++;
			}

			public static int FindAndRemoveProduct( int nOrderID )
			{
				// Returns only the first match per call. Callers loop until -1 to drain every
				// product held for the order. -1 is safe as the sentinel because product ids below
				// zero are rejected before they are stored.
				for( int i = 0; i < mCurrEntries; i++ )
				{
					if( mOrderIDs[i] == nOrderID )
					{
						int prodID = mProdIDs[i];
						RemoveEntry( i );
						return prodID;
					}
				}

				return -1;
			}

			private static void RemoveEntry( int index )
			{
				if( mCurrEntries == 0 )
					return;
				
				// Shifts every later slot down one and zeroes the last. Removing index 3 of 10
				// moves entries 4..9 to 3..8. Order of arrival is kept, so index 0 stays the
				// oldest.
				for( int i = index; i < mMaxToRemember - 1; i ++ )
				{
					mOrderIDs[i] = mOrderIDs[i+1];
					mProdIDs[i] = mProdIDs[i+1];
				}
				mOrderIDs[mMaxToRemember - 1] = 0;
				mProdIDs[mMaxToRemember - 1] = 0;
				mCurrEntries --;
			}
		}
	}

}
