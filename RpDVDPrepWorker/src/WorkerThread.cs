using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using EPXCONFIGLib;
using Velneto.RetailPlatform.Logging;
using Velneto.RetailPlatform.RpCommonCode;
using RpWorkerWrapper;

namespace RpDVDPrepWorker
{
	/// <summary>
	/// Does the worker's work on its own thread, named after the work queue: takes the queued
	/// requests in priority order and, product by product, copies each product's inputs into its
	/// export folder and writes the mapping file and the slideshow list. Every call from outside is
	/// handed to that thread, so requests and products are changed there alone.
	/// </summary>
	public class WorkerThread
	{
		/// <summary>
		/// A piece of work for the thread.
		/// </summary>
		private class WorkTask : Task
		{
			private readonly Action mAction;

			public WorkTask(string clientId, Action action)
			{
				ClientId = clientId;
				mAction = action;
			}

			public override void DoTask()
			{
				mAction();
			}
		}

		private LoggingHelper mLog;
		private IWorkerCB mWorkerCB;
		private QueueThread mThread;
		private Alarmist mAlarmist;
		private FileHelper mFileHelper = new FileHelper();

		/// <summary>
		/// The requests being worked on, by descending priority, first come first within a priority.
		/// </summary>
		private ArrayList mRequests = new ArrayList();
		private object mLock = new object();
		private bool mWorkQueued = false;

		/// <summary>
		/// The file whose copy failed, for each product whose input alarm is out.
		/// </summary>
		private Dictionary<WorkRequest.ProductDetails, WorkRequest.ProductDetails.FileToCopy> mFailedFiles =
			new Dictionary<WorkRequest.ProductDetails, WorkRequest.ProductDetails.FileToCopy>();

		public WorkerThread(string workQueueName, IEpxConfig config, LoggingHelper log)
		{
			mLog = log;
			mThread = new QueueThread(workQueueName);
			mAlarmist = new Alarmist(this, log);
		}

		public WorkRequestQueue TheWorkRequestQueue { get; set; }

		public object WorkerWrapperCallback
		{
			get { return mWorkerCB; }
			set { mWorkerCB = value as IWorkerCB; }
		}

		#region Calls from the queue and the alarms

		public void LookForWork(WorkRequest req)
		{
			lock (mLock)
			{
				InsertRequest(req);
			}
			Queue("LookForWork " + req.nOrderID, null);
		}

		public void ChangePriority(WorkRequest req, int oldPriority, int newPriority)
		{
			mLog.LogInfo("Order {0} moves from priority {1} to {2}", req.nOrderID, oldPriority, newPriority);
			lock (mLock)
			{
				mRequests.Remove(req);
				InsertRequest(req);
			}
		}

		public void CancelOrder(WorkRequest req)
		{
			Queue("CancelOrder " + req.nOrderID, delegate
			{
				mLog.LogInfo("Canceling order {0}", req.nOrderID);
				req.bCanceling = true;
				req.MarkUnfinishedProductsAsCanceled();
				mAlarmist.ForceAlarmClear(req);
			});
		}

		public void CancelProduct(WorkRequest.ProductDetails productDetails, int productID)
		{
			Queue("CancelProduct " + productID, delegate
			{
				mLog.LogInfo("Canceling product {0} of order {1}", productID, productDetails.workRequest.nOrderID);
				productDetails.workRequest.MarkProductAsCanceled(productID, true);
			});
		}

		public void WriterAttached(WorkRequest.ProductDetails productDetails, int productID)
		{
			Queue("WriterAttached " + productID, delegate
			{
				mLog.LogInfo("A writer is attached for product {0}; it is no longer written locally", productID);
				productDetails.bLocalWriting = false;
			});
		}

		/// <summary>
		/// Applies the operator's choice for an alarm the Alarmist raised for this thread.
		/// </summary>
		public void AlarmDone(string alarmID, Alarmist.AlarmResult result, WorkRequest req, WorkRequest.ProductDetails prod)
		{
			Queue("AlarmDone " + alarmID, delegate
			{
				if (prod == null)
				{
					req.bWaitingOnAlarm = false;
				}
				else
				{
					prod.bWaitingOnAlarm = false;
				}
				WorkRequest.ProductDetails.FileToCopy failedFile = null;
				if (prod != null && mFailedFiles.TryGetValue(prod, out failedFile))
				{
					mFailedFiles.Remove(prod);
				}
				if (req.bCanceling || (prod != null && prod.IsComplete))
				{
					return;
				}

				mLog.LogInfo("Alarm {0} for order {1} answered {2}", alarmID, req.nOrderID, result);
				if (prod == null)
				{
					// An alarm for the whole order leaves nothing of it to go on with.
					foreach (WorkRequest.ProductDetails product in req.productDetails ?? new WorkRequest.ProductDetails[0])
					{
						if (!product.IsComplete)
						{
							req.MarkProductAsAborted(product.nProductID, true);
						}
					}
				}
				else if (result == Alarmist.AlarmResult.CANCEL)
				{
					// A problem with an input or the slideshow cancels the product; one with no
					// inputs or a failure aborts it.
					if (failedFile != null || alarmID == "20-3")
					{
						req.MarkProductAsCanceled(prod.nProductID, true);
					}
					else
					{
						req.MarkProductAsAborted(prod.nProductID, true);
					}
				}
				else if (failedFile != null)
				{
					prod.bIgnoreFileCopyErrors |= result == Alarmist.AlarmResult.SKIP_ALL_ERRORS;
					SkipFile(prod, failedFile);
				}
				else
				{
					// The slideshow is skipped: the product is finished without it.
					prod.slideShowList = null;
				}
			});
		}

		#endregion

		#region The thread's work

		/// <summary>
		/// Hands an action to the thread, then lets the thread look for work.
		/// </summary>
		private void Queue(string clientId, Action action)
		{
			mThread.AddTask(new WorkTask(clientId, delegate
			{
				if (action != null)
				{
					action();
				}
				QueueWork();
			}));
		}

		private void QueueWork()
		{
			lock (mLock)
			{
				if (mWorkQueued)
				{
					return;
				}
				mWorkQueued = true;
			}
			mThread.AddTask(new WorkTask("DoWork", DoWork));
		}

		/// <summary>
		/// Does one step of the first request, in priority order, that has work it can do now, then
		/// completes the requests that are done; while there is work it comes back for more.
		/// </summary>
		private void DoWork()
		{
			lock (mLock)
			{
				mWorkQueued = false;
			}
			bool bWorked = false;
			foreach (WorkRequest req in Requests())
			{
				if (!req.bCanceling && !req.bCleanedUp && WorkOnRequest(req))
				{
					bWorked = true;
					break;
				}
			}
			CompleteFinishedRequests();
			if (bWorked)
			{
				QueueWork();
			}
		}

		private WorkRequest[] Requests()
		{
			lock (mLock)
			{
				return (WorkRequest[])mRequests.ToArray(typeof(WorkRequest));
			}
		}

		/// <summary>
		/// One step on the request's first unfinished product: its details and export folder, or
		/// the copy of its files, or its finish. Returns false when the product must wait.
		/// </summary>
		private bool WorkOnRequest(WorkRequest req)
		{
			int index = req.FirstUnfinishedProductIndex;
			if (index < 0 || req.bWaitingOnAlarm || req.productDetails[index].bWaitingOnAlarm)
			{
				return false;
			}

			WorkRequest.ProductDetails prod = req.productDetails[index];
			try
			{
				if (prod.inputCount < 0)
				{
					prod.FillInDetails();
					prod.exportDirectory = req.sTaskName == RpDVDPrepWorker.ExportUSBData
						? FulfillmentTemp.USB(req.nOrderID, prod.nProductID)
						: FulfillmentTemp.DVD(req.nOrderID, prod.nProductID);
					mLog.LogInfo("Product {0} of order {1}: {2} inputs, exported to {3}", prod.nProductID, req.nOrderID, prod.inputCount, prod.exportDirectory);
					if (prod.inputCount == 0)
					{
						mAlarmist.RaiseProbemWithAllInputs(req, prod);
					}
				}
				else if (prod.ThereAreFilesToCopy)
				{
					CopyFiles(req, prod);
				}
				else
				{
					FinishProduct(req, prod);
				}
			}
			catch (Exception e)
			{
				mLog.LogErr("Exception caught working on product {0} of order {1}: {2}", prod.nProductID, req.nOrderID, e.ToString());
				mAlarmist.RaiseReallyBadFailureAlarm(req, prod);
			}
			return true;
		}

		/// <summary>
		/// Copies the product's files from the cursor on, until one fails.
		/// </summary>
		private void CopyFiles(WorkRequest req, WorkRequest.ProductDetails prod)
		{
			string folder = prod.exportDirectory + req.requestConfig.DiscDataSubFolder + req.requestConfig.ExportedDataSubFolder;
			Directory.CreateDirectory(folder);
			while (prod.ThereAreFilesToCopy)
			{
				ArrayList group = FilesOf(prod.filesToCopyList[prod.nextFileToCopy]);
				if (group.Count > 0 && !CopyGroup(req, prod, group, folder))
				{
					return;
				}
				prod.nextFileToCopy++;
			}
		}

		/// <summary>
		/// Copies the files of one group (one file, or files of the same stem) under one common
		/// stem. A copy that fails raises the input alarm, unless copy errors are ignored, in which
		/// case the file is skipped; returns false when the product must wait for the alarm.
		/// </summary>
		private bool CopyGroup(WorkRequest req, WorkRequest.ProductDetails prod, ArrayList group, string folder)
		{
			string stem = ExportedStem(req.requestConfig, prod, group);
			foreach (WorkRequest.ProductDetails.FileToCopy file in group.ToArray())
			{
				if (file.DestinationPath != null)
				{
					continue;
				}
				string destination = folder + "\\" + ExportedName(req.requestConfig, stem, file);
				string error = file.Pathname == null ? "the input has no file" : mFileHelper.WriteData(file.Pathname, destination, mLog);
				if (error == null)
				{
					file.DestinationPath = destination;
					prod.bAtLeastOneInputProcessed = true;
				}
				else if (prod.bIgnoreFileCopyErrors)
				{
					mLog.LogWarn("Skipping input {0} of product {1}: {2}", file.Pathname, prod.nProductID, error);
					SkipFile(prod, file);
				}
				else
				{
					mLog.LogErr("Could not copy input {0} of product {1}: {2}", file.Pathname, prod.nProductID, error);
					mFailedFiles[prod] = file;
					mAlarmist.RaiseProblemWithInput(req, prod);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The stem the group's files are exported under: the one a file of the group already has,
		/// or the first file's original name made legal and short enough, numbered while any file of
		/// the group would clash with a name already exported for the product.
		/// </summary>
		private string ExportedStem(WorkRequest.RequestConfiguration config, WorkRequest.ProductDetails prod, ArrayList group)
		{
			foreach (WorkRequest.ProductDetails.FileToCopy file in group)
			{
				if (file.DestinationPath != null)
				{
					return Stem(NameOf(file.DestinationPath));
				}
			}

			List<string> exported = new List<string>();
			foreach (WorkRequest.ProductDetails.FileToCopy file in CopiedFiles(prod))
			{
				exported.Add(NameOf(file.DestinationPath).ToUpperInvariant());
			}

			string legalStem = LegalName(config, Stem(NameOf(((WorkRequest.ProductDetails.FileToCopy)group[0]).OriginalFilename)));
			string stem = Cut(legalStem, config.MaxFilenameLength);
			for (int number = 1; Clashes(config, group, stem, exported); number++)
			{
				string suffix = "_" + number;
				stem = Cut(legalStem, config.MaxFilenameLength - suffix.Length) + suffix;
			}
			return stem;
		}

		private bool Clashes(WorkRequest.RequestConfiguration config, ArrayList group, string stem, List<string> exported)
		{
			foreach (WorkRequest.ProductDetails.FileToCopy file in group)
			{
				if (exported.Contains(ExportedName(config, stem, file).ToUpperInvariant()))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Leaves a file out: its entry in the copy list is dropped, and so is its path in the
		/// slideshow.
		/// </summary>
		private void SkipFile(WorkRequest.ProductDetails prod, WorkRequest.ProductDetails.FileToCopy file)
		{
			prod.RemovePathFromSlideShowList(file);
			for (int i = 0; i < prod.filesToCopyList.Count; i++)
			{
				ArrayList group = prod.filesToCopyList[i] as ArrayList;
				if (prod.filesToCopyList[i] == file || (group != null && group.Contains(file) && group.Count == 1))
				{
					prod.filesToCopyList[i] = null;
				}
				else if (group != null)
				{
					group.Remove(file);
				}
			}
		}

		/// <summary>
		/// Writes the mapping file and the slideshow list into the job details folder; the product
		/// is then done, or aborted when none of its inputs was processed.
		/// </summary>
		private void FinishProduct(WorkRequest req, WorkRequest.ProductDetails prod)
		{
			if (prod.slideShowList != null)
			{
				prod.UpdateSlideShowListAfterRenders();
				if (prod.SlideShowListIsEmpty)
				{
					mAlarmist.RaiseProblemWithSlideShow(req, prod);
					return;
				}
			}

			string folder = prod.exportDirectory + req.requestConfig.JobDetailsSubFolder;
			Directory.CreateDirectory(folder);
			List<string> mapping = new List<string>();
			foreach (WorkRequest.ProductDetails.FileToCopy file in CopiedFiles(prod))
			{
				mapping.Add(NameOf(file.DestinationPath) + "\t" + file.OriginalFilename);
			}
			File.WriteAllLines(folder + "\\" + req.requestConfig.MappingFileName, mapping.ToArray(), Encoding.UTF8);

			if (prod.slideShowList != null)
			{
				List<string> slides = new List<string>();
				foreach (string path in prod.slideShowList)
				{
					slides.Add(ExportedPath(prod, path));
				}
				File.WriteAllLines(folder + "\\" + req.requestConfig.SlideShowListFileName, slides.ToArray(), Encoding.UTF8);
				prod.bAtLeastOneInputProcessed = true;
			}

			if (prod.bAtLeastOneInputProcessed)
			{
				prod.status = WorkRequest.ProductDetails.ProductStatus.DONE;
				mLog.LogInfo("Product {0} of order {1} is done", prod.nProductID, req.nOrderID);
			}
			else
			{
				mLog.LogWarn("No input of product {0} of order {1} was processed", prod.nProductID, req.nOrderID);
				req.MarkProductAsAborted(prod.nProductID, true);
			}
		}

		/// <summary>
		/// Where a slideshow entry went: the exported path of a copied file, else the rendered
		/// output's own path.
		/// </summary>
		private string ExportedPath(WorkRequest.ProductDetails prod, string path)
		{
			foreach (WorkRequest.ProductDetails.FileToCopy file in CopiedFiles(prod))
			{
				if (string.Compare(file.Pathname, path, true) == 0)
				{
					return file.DestinationPath;
				}
			}
			return path;
		}

		/// <summary>
		/// The product's files that have been copied, in the order of the copy list.
		/// </summary>
		private static List<WorkRequest.ProductDetails.FileToCopy> CopiedFiles(WorkRequest.ProductDetails prod)
		{
			List<WorkRequest.ProductDetails.FileToCopy> copied = new List<WorkRequest.ProductDetails.FileToCopy>();
			foreach (object entry in prod.filesToCopyList ?? new ArrayList())
			{
				foreach (WorkRequest.ProductDetails.FileToCopy file in FilesOf(entry))
				{
					if (file.DestinationPath != null)
					{
						copied.Add(file);
					}
				}
			}
			return copied;
		}

		/// <summary>
		/// Cleans up each request with no more work to do (the export folder of a canceled product
		/// is deleted) and completes it through the queue, which tells the router.
		/// </summary>
		private void CompleteFinishedRequests()
		{
			ArrayList finished = TheWorkRequestQueue == null ? null : TheWorkRequestQueue.OrdersWithNoMoreWorkToDo;
			if (finished == null)
			{
				return;
			}
			foreach (WorkRequest req in finished)
			{
				foreach (WorkRequest.ProductDetails prod in req.productDetails ?? new WorkRequest.ProductDetails[0])
				{
					if (prod.IsCanceled && prod.exportDirectory != null && Directory.Exists(prod.exportDirectory))
					{
						mLog.LogInfo("Deleting the export folder {0} of canceled product {1}", prod.exportDirectory, prod.nProductID);
						FileHelper.DeleteDirectory(prod.exportDirectory, mLog);
					}
					mFailedFiles.Remove(prod);
				}
				req.bCleanedUp = true;
				lock (mLock)
				{
					mRequests.Remove(req);
				}
				TheWorkRequestQueue.OnTaskComplete(req.nOrderID);
			}
		}

		#endregion

		#region Names and helpers

		/// <summary>
		/// The files of an entry of the copy list: none for an input left out, else the file, or
		/// the group of files of one stem itself.
		/// </summary>
		private static ArrayList FilesOf(object entry)
		{
			return entry == null ? new ArrayList() : entry as ArrayList ?? new ArrayList { entry };
		}

		private void InsertRequest(WorkRequest req)
		{
			int i = 0;
			while (i < mRequests.Count && ((WorkRequest)mRequests[i]).nPriority >= req.nPriority)
			{
				i++;
			}
			mRequests.Insert(i, req);
		}

		/// <summary>
		/// The file name at the end of a path of either kind of separator.
		/// </summary>
		private static string NameOf(string path)
		{
			return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
		}

		private static string Stem(string name)
		{
			int dot = name.LastIndexOf('.');
			return dot < 0 ? name : name.Substring(0, dot);
		}

		private static string Extension(string name)
		{
			int dot = name.LastIndexOf('.');
			return dot < 0 ? string.Empty : name.Substring(dot);
		}

		private static string Cut(string text, int length)
		{
			return text.Length > length ? text.Substring(0, Math.Max(length, 0)) : text;
		}

		/// <summary>
		/// The name a file is exported under: the stem, and its original extension made legal.
		/// </summary>
		private static string ExportedName(WorkRequest.RequestConfiguration config, string stem, WorkRequest.ProductDetails.FileToCopy file)
		{
			return stem + LegalName(config, Extension(NameOf(file.OriginalFilename)));
		}

		/// <summary>
		/// The name with each illegal character replaced.
		/// </summary>
		private static string LegalName(WorkRequest.RequestConfiguration config, string name)
		{
			StringBuilder legal = new StringBuilder(name);
			foreach (char illegal in config.IllegalCharacters ?? string.Empty)
			{
				legal.Replace(illegal, config.ReplacementCharacter);
			}
			return legal.ToString();
		}

		#endregion
	}
}
