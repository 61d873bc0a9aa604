/*
 * Builds and tracks one order's work for a DVD or USB preparation task. The WorkRequest
 * constructor loads the order's products for the task's fulfiller queue and keeps only rows with
 * the matching factory ID. It groups them into a unique product collection and creates one
 * ProductDetails per unique product at the same index. It then loads a RequestConfiguration from
 * the matching configuration root. Each ProductDetails classifies its inputs into files to copy,
 * renders and slide show entries and carries a status, and the WorkRequest properties summarise
 * progress, renders and alarms across all products. When no products match, the arrays stay null
 * and the summary members treat the request as having nothing left to do.
 */
using System;
using System.Collections;
using System.Xml.XPath;
using System.IO;
using Velneto.RetailPlatform.Logging;
using Velneto.RetailPlatform.BusinessObjects;
using UniqueProductCollection;

namespace RpDVDPrepWorker
{
    /// <summary>
    /// Holds one order's products for one task name; productDetails[i] describes unique product i
    /// of products, which MarkProductAsCanceled and MarkProductAsAborted rely on when they write
    /// back to the collection by the same index.
    /// </summary>
    public class WorkRequest
    {
        // public data
        public int nOrderID;
        /// <summary>
        /// Passed unchanged to every ProductDetails the constructor creates.
        /// </summary>
        public int nPriority;

        /// <summary>
        /// Unique products for this request; null when no product matched, for an unknown task
        /// name, or after Cleanup.
        /// </summary>
        public UniqueProductCollection.IUniqueProductCollection products;
        /// <summary>
        /// One entry per unique product, index for index with products; every null check in the
        /// members below treats a null array as "no products".
        /// </summary>
        public ProductDetails[] productDetails;

        /// <summary>
        /// Null until at least one matching product is found, so a request with no products has no
        /// configuration either.
        /// </summary>
        public RequestConfiguration requestConfig;

        public bool bNotifiedBeginRendersDone;

        /// <summary>
        /// Also handed to each ProductDetails, which uses it to load the business objects behind
        /// its inputs.
        /// </summary>
        public Velneto.RetailPlatform.BusinessObjects.IBOFactory boFactory;

        /// <summary>
        /// Request-level alarm flag; while set, HasOutstandingAlarms reports true regardless of the
        /// per-product flags.
        /// </summary>
        public bool bWaitingOnAlarm;

        // indicates that we are cleaning up and shouldn't start any more actions
        public bool bCanceling;

        // indicates that we have cleaned up and are waiting for any pending renders to cancel
        public bool bCleanedUp;


        // private items accessed through readonly properties
        Velneto.RetailPlatform.Logging.LoggingHelper mLog;



        /// <summary>
        /// Selects both the constructor branch and the RequestConfiguration branch; only
        /// "BeginDVDRenders", "PrepDVDs" and "ExportUSBData" are acted on.
        /// </summary>
        public string sTaskName;

        EPXCONFIGLib.IEpxConfig mConfig;

        /// <summary>
        /// Early returns when nothing matches leave products, productDetails and requestConfig
        /// null, which the progress properties read as complete. Any exception thrown while
        /// building nulls the product arrays through Cleanup before it is rethrown.
        /// </summary>
        public WorkRequest( int orderID, Velneto.RetailPlatform.BusinessObjects.IBOFactory factory, int priority, string taskName, EPXCONFIGLib.IEpxConfig config)
        {
            try
            {
                boFactory = factory;
                nOrderID = orderID;
                nPriority = priority;
                sTaskName = taskName;
                mConfig = config;

                RpBOOrderHelper orderHelper = new RpBOOrderHelper();
                // Both DVD task names run the same product query, filter and configuration root;
                // RequestConfiguration also treats them alike.
                if (sTaskName == "BeginDVDRenders" || sTaskName == "PrepDVDs")
                {
                    // for BeginDVDRenders : find all products with workRequest = DVDFulfillerWorker
                    //      a. if none, return
                    //      b. else create UniqueProductCollection
                    // for PrepDVDs : find all products with workRequest = DVDFulfillerWorker
                    //      a. if none, return
                    //      b. else create UniqueProductCollection

                    IProductCollection productCollection = orderHelper.GetProductFulfillCollection(factory, nOrderID, "DVDFulfillerWorker");

                    // Disposed before the early return below, as in the USB branch.
                    try { orderHelper.Dispose(); }
                    catch { }
                    orderHelper = null;

                    // No rows for this queue leaves the request empty; it is returned without a
                    // configuration.
                    if (productCollection == null || productCollection.RowCount == 0)
                    {
                        return;
                    }

                    // find all products in prodCollection that match the filter and ... also sort them by id for now
                    const string filter = @"factoryID = 'DVDSpec'";
                    const string sort = @"productid asc";
                    // Only rows whose factoryID is the DVD spec are kept, sorted ascending by
                    // product ID before they are grouped.
                    IRow[] productRows = productCollection.FindRows(filter, sort);
                    if (productRows == null || productRows.Length == 0)
                    {
                        Log.LogWarn("WorkRequest: productCollection.FindRows returned no results for filter: {0}", filter);
                        return;
                    }

                    Log.LogWarn("WorkRequest: productRows contains {0} rows after using filter: {1}", productRows.Length.ToString(), filter);
                    // SetRowArray groups the filtered rows; productDetails is sized by
                    // products.Count, the unique count, which may be smaller than
                    // productRows.Length, and each ProductDetails reads its own rows through
                    // GetWrappedProducts.
                    products = new UniqueProductCollection.UniqueProductCollection();
                    products.SetRowArray(productRows);
                    productDetails = new ProductDetails[products.Count];
                    for (int ii = 0; ii < products.Count; ii++)
                    {
                        // The index ii ties each ProductDetails to the same position in products,
                        // which its constructor reads fields from.
                        productDetails[ii] = new ProductDetails(this, priority, products, ii, factory);
                    }

                    // also get all of the configuration data that we'll need
                    // note: whenever we use the configuration data, we need to set the root to "\\PRODUCTS\\DVD"
                    requestConfig = new RequestConfiguration(mConfig, "\\PRODUCTS\\DVD", sTaskName, Log);
                }
                else if (sTaskName == "ExportUSBData")
                {
                    // for ExportUSBData : find all products with workRequest = USBFulfillerWorker
                    //      a. if none, return
                    //      b. else create UniqueProductCollection

                    IProductCollection productCollection = orderHelper.GetProductFulfillCollection(factory, nOrderID, "USBFulfillerWorker");

                    try { orderHelper.Dispose(); }
                    catch { }
                    orderHelper = null;

                    if (productCollection == null || productCollection.RowCount == 0)
                    {
                        // This is not an error, since the product list may contain a DVD product and this is the wrong worker process.
                        return;
                    }

                    // find all products in prodCollection that match the filter and ... also sort them by id for now
                    const string filter = @"factoryID = 'ExportSpec'";
                    const string sort = @"productid asc";
                    // Same filtering and sorting as the DVD branch, but on the export spec factory
                    // ID.
                    IRow[] productRows = productCollection.FindRows(filter, sort);
                    if (productRows == null || productRows.Length == 0)
                    {
                        Log.LogWarn("WorkRequest: productCollection.FindRows returned no results for filter: {0}", filter);
                        return;
                    }

                    Log.LogWarn("WorkRequest: productRows contains {0} rows after using filter: {1}", productRows.Length.ToString(), filter);
                    products = new UniqueProductCollection.UniqueProductCollection();
                    products.SetRowArray(productRows);
                    productDetails = new ProductDetails[products.Count];
                    for (int ii = 0; ii < products.Count; ii++)
                    {
                        productDetails[ii] = new ProductDetails(this, priority, products, ii, factory);
                    }

                    // also get all of the configuration data that we'll need
                    // note: whenever we use the configuration data, we need to set the root to "\\PRODUCTS\\USB"
                    requestConfig = new RequestConfiguration(mConfig, "\\PRODUCTS\\USB", sTaskName, Log);
                }
                else
                {
                    // An unrecognised task name is logged and otherwise leaves a request with no
                    // products, so PrepComplete and PrepSuccessful both report true.
                    Log.LogErr("WorkRequest.ctor: Unknown task name {0}", sTaskName);
                }
            }
            catch
            {
                // Drops any partly built arrays before the exception propagates.
                Cleanup();
                throw;
            }
        }

        /// <summary>
        /// Releases only the product references; requestConfig and the flags keep their values.
        /// Afterwards every index lookup returns -1, the Mark methods return false and PrepComplete
        /// reports true.
        /// </summary>
        public void Cleanup()
        {
            products = null;
            productDetails = null;
        }

        /// <summary>
        /// Index of the first product whose status is still NOT_DONE, or -1 when every product has
        /// a final status or there are none.
        /// </summary>
        public int FirstUnfinishedProductIndex
        {
            get
            {
                if (productDetails == null)
                {
                    return -1;
                }

                for (int ii = 0; ii < productDetails.Length; ii++)
                {
                    if (!productDetails[ii].IsComplete)
                    {
                        return ii;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Cancels the first product with the given ID; with bUpdateBO it also writes the Canceled
        /// completion status to the collection row at the same index. Returns false, changing
        /// nothing, when the ID is absent or there are no products.
        /// </summary>
        public bool MarkProductAsCanceled(int nProductID, bool bUpdateBO)
        {
            if (productDetails == null)
            {
                return false;
            }

            for (int ii = 0; ii < productDetails.Length; ii++)
            {
                if (productDetails[ii].nProductID == nProductID)
                {
                    productDetails[ii].status = ProductDetails.ProductStatus.CANCELED;
                    if (bUpdateBO)
                    {
                        products.SetField(ii, "CompletionStatus", (int)Velneto.RetailPlatform.BusinessObjects.CompletionStatus.Canceled);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same lookup and return rules as MarkProductAsCanceled, but records ABORTED and the
        /// Aborted completion status.
        /// </summary>
        public bool MarkProductAsAborted(int nProductID, bool bUpdateBO)
        {
            if (productDetails == null)
            {
                return false;
            }

            for (int ii = 0; ii < productDetails.Length; ii++)
            {
                if (productDetails[ii].nProductID == nProductID)
                {
                    productDetails[ii].status = ProductDetails.ProductStatus.ABORTED;
                    if (bUpdateBO)
                    {
                        products.SetField(ii, "CompletionStatus", (int)Velneto.RetailPlatform.BusinessObjects.CompletionStatus.Aborted);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Marks each product still NOT_DONE as CANCELED in memory only; unlike
        /// MarkProductAsCanceled it never writes to the product collection, and products that are
        /// already DONE, IGNORED, ABORTED or CANCELED keep their status.
        /// </summary>
        public void MarkUnfinishedProductsAsCanceled()
        {
            if (productDetails == null)
            {
                return;
            }

            for (int ii = 0; ii < productDetails.Length; ii++)
            {
                if (!productDetails[ii].IsComplete)
                {
                    productDetails[ii].status = ProductDetails.ProductStatus.CANCELED;
                }
            }
        }

        /// <summary>
        /// True when no product is NOT_DONE, including when there are no products at all.
        /// </summary>
        public bool PrepComplete
        {
            get
            {
                if (productDetails != null)
                {
                    for (int ii = 0; ii < productDetails.Length; ii++)
                    {
                        if (!productDetails[ii].IsComplete)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Returns true as soon as any product is DONE; otherwise true only if every product was
        /// IGNORED. Example: statuses [ABORTED, DONE] return true at index 1, [IGNORED, IGNORED]
        /// return true, [IGNORED, CANCELED] return false, and no products returns true.
        /// </summary>
        public bool PrepSuccessful
        {
            get
            {
                if (productDetails == null)
                {
                    return true;
                }

                bool bSuccess = true;

                for (int ii = 0; ii < productDetails.Length; ii++)
                {
                    if (productDetails[ii].IsDone)
                    {
                        return true;    // something is done
                    }

                    if (!productDetails[ii].WasIgnored)
                    {
                        bSuccess = false;
                    }
                }

                return bSuccess;
            }
        }

        /// <summary>
        /// Maps a render request cookie back to its product index by exact, case-sensitive
        /// comparison; a null cookie never matches and products without a cookie are skipped.
        /// </summary>
        public int UniqueProductIndexFromRequestCookie(string cookie)
        {
            if (productDetails == null)
            {
                return -1;
            }
            if (cookie == null)
            {
                return -1;
            }
            for (int ii = 0; ii < productDetails.Length; ii++)
            {
                string c = productDetails[ii].requestCookie;
                if (c != null && cookie == c)
                {
                    return ii;
                }
            }
            return -1;
        }

        /// <summary>
        /// Linear search by product ID; with duplicate IDs the first index wins, the same one the
        /// Mark methods change.
        /// </summary>
        public int UniqueProductIndexFromProductID(int productID)
        {
            if (productDetails == null)
            {
                return -1;
            }
            for (int ii = 0; ii < productDetails.Length; ii++)
            {
                if (productID == productDetails[ii].nProductID)
                {
                    return ii;
                }
            }
            return -1;
        }

        /// <summary>
        /// A product counts as having an unfinished render while its requestCookie is set, whatever
        /// its status; returns the first such index or -1.
        /// </summary>
        public int UniqueProductIndexForFirstUnfinishedRenderRequest
        {
            get
            {
                if (productDetails == null)
                {
                    return -1;
                }

                for (int ii = 0; ii < productDetails.Length; ii++)
                {
                    if (productDetails[ii].requestCookie != null)
                    {
                        return ii;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Derived from the cookie scan, so clearing every product's requestCookie is what makes
        /// this false.
        /// </summary>
        public bool HasOutstandingRenders
        {
            get
            {
                return UniqueProductIndexForFirstUnfinishedRenderRequest >= 0;
            }
        }

        /// <summary>
        /// The request-level flag is checked first; otherwise any product with bWaitingOnAlarm set
        /// makes this true.
        /// </summary>
        public bool HasOutstandingAlarms
        {
            get
            {
                if (bWaitingOnAlarm)
                {
                    return true;
                }

                if (productDetails == null)
                {
                    return false;
                }

                for (int ii = 0; ii < productDetails.Length; ii++)
                {
                    if (productDetails[ii].bWaitingOnAlarm)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Created on first use with a fixed source name; the constructor can use it before
        /// RequestConfiguration exists and then passes the same instance to it.
        /// </summary>
        Velneto.RetailPlatform.Logging.LoggingHelper Log
        {
            get
            {
                if (mLog == null)
                {
                    mLog = new Velneto.RetailPlatform.Logging.LoggingHelper("DVDPrepWorker");
                }
                return mLog;
            }
        }

        /// <summary>
        /// Per-unique-product state: the constructor decides from the wrapped rows whether prep is
        /// needed, FillInDetails builds the copy and slide show lists, and status, cookies and the
        /// copy cursor are updated as work proceeds.
        /// </summary>
        public class ProductDetails
        {
            public WorkRequest workRequest;

            public int nPriority;

            /// <summary>
            /// Read from the unique product's productid field; the WorkRequest lookups and Mark
            /// methods match on it.
            /// </summary>
            public int nProductID;

            /// <summary>
            /// The fulfilleddestination field; FillInDetails gives "ArchiveDVD" products their own
            /// input handling.
            /// </summary>
            public string destination;

            /// <summary>
            /// Order matters: IsComplete relies on NOT_DONE being the first value, zero, with every
            /// later value counting as finished.
            /// </summary>
            public enum ProductStatus
            {
                NOT_DONE,
                DONE,
                IGNORED,    // means: all copies already rendered
                ABORTED,    // means: in play, but no results
                CANCELED    // means: we canceled the request, may have results in play on disk
            }
            public ProductStatus status;

            /// <summary>
            /// Example: NOT_DONE is 0, so false; IGNORED is 2 and CANCELED is 4, so both true.
            /// </summary>
            public bool IsComplete
            {
                get
                {
                    return status > 0;
                }
            }

            public bool IsDone
            {
                get
                {
                    return status == ProductStatus.DONE;
                }
            }

            public bool IsAborted
            {
                get
                {
                    return status == ProductStatus.ABORTED;
                }
            }

            public bool IsCanceled
            {
                get
                {
                    return status == ProductStatus.CANCELED;
                }
            }

            public bool WasIgnored
            {
                get
                {
                    return status == ProductStatus.IGNORED;
                }
            }

            /// <summary>
            /// Tied to requestCookie, not to status, the same test
            /// UniqueProductIndexForFirstUnfinishedRenderRequest uses.
            /// </summary>
            public bool IsRendering
            {
                get
                {
                    return requestCookie != null;
                }
            }

            public bool bLocalWriting;

            public UniqueProductCollection.IUniqueProductCollection products;
            public int index;

            /// <summary>
            /// IDs of wrapped rows that need no prep, filled by the constructor; stays null when
            /// every wrapped row still needs work.
            /// </summary>
            public ArrayList boProductsThatDoNotNeedPrep;

            public Velneto.RetailPlatform.BusinessObjects.IBOFactory boFactory;

            /// <summary>
            /// -1 until FillInDetails runs, then the number of product input rows it read.
            /// </summary>
            public int inputCount = -1;

            public string exportDirectory;

            /// <summary>
            /// Set by FillInDetails when any input must be rendered first: an ImageNode, or a
            /// ProductInput on an ArchiveDVD product that also has ImageNode inputs.
            /// </summary>
            public bool bRendersNeeded;

            /// <summary>
            /// Holds IRow image nodes whose rendered path is not known yet and string pathnames of
            /// copied files; UpdateSlideShowListAfterRenders turns the rows into paths.
            /// </summary>
            public ArrayList slideShowList;

            /// <summary>
            /// One source file to copy, with the name to present for it and the input row it came
            /// from; DestinationPath starts null.
            /// </summary>
            public class FileToCopy
            {
                public string Pathname;
                public string OriginalFilename;
                public string DestinationPath;
                public Velneto.RetailPlatform.BusinessObjects.IRow ProductInputObj;

                public FileToCopy(string pathname, string originalFilename, IRow productInputObj)
                {
                    Pathname = pathname;
                    OriginalFilename = originalFilename;
                    DestinationPath = null;
                    ProductInputObj = productInputObj;
                }
            }
            /// <summary>
            /// Each entry is null for an input that is not copied, a FileToCopy, or an ArrayList of
            /// FileToCopy whose original names share one base name; FillInDetails sets it to null
            /// when only null entries remain.
            /// </summary>
            public ArrayList filesToCopyList;

            /// <summary>
            /// Index of the next filesToCopyList entry to handle; ThereAreFilesToCopy compares it
            /// with the list count.
            /// </summary>
            public int nextFileToCopy;

            /// <summary>
            /// False when the list is null, which includes the case where every input was a null
            /// placeholder.
            /// </summary>
            public bool ThereAreFilesToCopy
            {
                get
                {
                    return filesToCopyList != null && nextFileToCopy < filesToCopyList.Count;
                }
            }

            /// <summary>
            /// Null entries are ignored, so a list holding only nulls counts as empty.
            /// </summary>
            public bool SlideShowListIsEmpty
            {
                get
                {
                    if (slideShowList == null)
                    {
                        return true;
                    }
                    for (int ii = 0; ii < slideShowList.Count; ii++)
                    {
                        if (slideShowList[ii] != null)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            /// <summary>
            /// While set, WorkRequest finds this product by cookie and counts it as an outstanding
            /// render.
            /// </summary>
            public string requestCookie;
            public string productCookie;
            public bool bWaitingOnAlarm;
            public bool bIgnoreFileCopyErrors;

            public bool bAtLeastOneInputProcessed;

            /// <summary>
            /// Classifies each wrapped row: rows already Aborted, Canceled or Completed, or whose
            /// numberOfCopies is not above numberFulfilled, are recorded as needing no prep.
            /// Missing or DBNull counts read as 0. If every wrapped row needs no prep the product
            /// starts IGNORED, otherwise NOT_DONE. Example: three rows, one Completed and one with
            /// 2 copies and 2 fulfilled, give 2 of 3, so NOT_DONE.
            /// </summary>
            public ProductDetails(WorkRequest req, int priority, UniqueProductCollection.IUniqueProductCollection DVDProducts, int uniqueIndex, Velneto.RetailPlatform.BusinessObjects.IBOFactory factory)
            {
                workRequest = req;
                nPriority = priority;
                boFactory = factory;
                products = DVDProducts;
                index = uniqueIndex;

                // The int cast throws if productid is null or not an int; that exception reaches
                // the WorkRequest constructor, which cleans up and rethrows.
                nProductID = (int)products.GetField(index, "productid");
                destination = (string)products.GetField(index, "fulfilleddestination");

                IRow[] wrappedProducts = products.GetWrappedProducts(index);

                for (int ii = 0; ii < wrappedProducts.Length; ii++)
                {
                    object obj = wrappedProducts[ii]["completionstatus"];
                    if (obj != null && !System.Convert.IsDBNull(obj))
                    {
                        Velneto.RetailPlatform.BusinessObjects.CompletionStatus ns = (Velneto.RetailPlatform.BusinessObjects.CompletionStatus)obj;
                        if (ns == Velneto.RetailPlatform.BusinessObjects.CompletionStatus.Aborted || ns == Velneto.RetailPlatform.BusinessObjects.CompletionStatus.Canceled || ns == Velneto.RetailPlatform.BusinessObjects.CompletionStatus.Completed)
                        {
                            if (boProductsThatDoNotNeedPrep == null)
                            {
                                boProductsThatDoNotNeedPrep = new ArrayList();
                            }
                            boProductsThatDoNotNeedPrep.Add(wrappedProducts[ii].Id);
                            // A finished row is skipped before its counts are read, so its ID is
                            // added only once.
                            continue;
                        }
                    }

                    int nCopies = 0;

                    obj = wrappedProducts[ii]["numberOfCopies"];
                    if (obj != null && !System.Convert.IsDBNull(obj))
                    {
                        nCopies = (int)obj;
                    }

                    int nFulfilled = 0;

                    obj = wrappedProducts[ii]["numberFulfilled"];
                    if (obj != null && !System.Convert.IsDBNull(obj))
                    {
                        nFulfilled = (int)obj;
                    }
                    // Also true when more were fulfilled than ordered, e.g. 2 copies with 3
                    // fulfilled, and when no copy count is stored, since 0 is not above any
                    // fulfilled count.
                    if (nCopies <= nFulfilled)
                    {
                        if (boProductsThatDoNotNeedPrep == null)
                        {
                            boProductsThatDoNotNeedPrep = new ArrayList();
                        }
                        boProductsThatDoNotNeedPrep.Add(wrappedProducts[ii].Id);
                    }
                }

                int nWrappedToDo = wrappedProducts.Length;
                int nWrappedNotToDo = 0;
                if (boProductsThatDoNotNeedPrep != null )
                {
                    nWrappedNotToDo = boProductsThatDoNotNeedPrep.Count;
                }

                status = ProductStatus.NOT_DONE;

                // With zero wrapped rows both counts are 0, so the product is IGNORED.
                if (nWrappedToDo <= nWrappedNotToDo)
                {
                    status = ProductStatus.IGNORED;
                }

                bLocalWriting = true;
            }

            static Object mLock = new object();

            /// <summary>
            /// Must run before the copy and slide show lists are used. It reads the product's
            /// inputs, every row or a fresh fetch depending on the collection type, and sorts each
            /// into renders, copies or null placeholders. bRendersNeeded is reset, but the two
            /// lists are not, so a second call appends to them.
            /// </summary>
            public void FillInDetails()
            {
                IProductInputCollection productInputs = products.GetProductInputCollection(index);

                IRow[] productInputObjs = null;
                if (productInputs.IsGetAllRowsCollection)
                {
                    productInputObjs = productInputs.FindRows();
                }
                else
                {
                    productInputObjs = productInputs.GetRows(true);
                }
                inputCount = productInputObjs.Length;

                object obj = null;

                bRendersNeeded = false;

                // True when no input is an ImageNode; decides whether ArchiveDVD ProductInputs are
                // copied as files or handled as renders.
                bool bIsR6Only = true;
                for (int ii = 0; ii < inputCount; ii++)
                {
                    // determine whether any of the inputs are classic render
                    // (i.e., not just composition records)
                    string name = productInputObjs[ii].Name;
                    if (name == "ImageNode")
                    {
                        bIsR6Only = false;
                        break;
                    }
                }

                // Inputs named anything other than ImageNode, ProductInput or
                // LicensedContentProductInput are skipped and get no list entry.
                for (int ii = 0; ii < inputCount; ii++)
                {
                    // Flags stay at none when the field is null.
                    ProductInputFlags flags = 0;
                    string sourcePath;

                    string name = productInputObjs[ii].Name;
                    if (name == "ImageNode")
                    {
                        bRendersNeeded = true;

                        obj = productInputObjs[ii]["ProductInputFlags"];
                        if (obj != null)
                        {
                            flags = (ProductInputFlags)obj;
                        }

                        // Rendered images go onto the slide show list as rows, to be replaced by
                        // their rendered path after the renders.
                        if ((flags & ProductInputFlags.PartOfSlideShow) != 0)
                        {
                            AddToSlideShowList(productInputObjs[ii]);
                        }
                    }
                    else if (name == "ProductInput")
                    {
                        obj = productInputObjs[ii]["ProductInputFlags"];
                        if (obj != null)
                        {
                            flags = (ProductInputFlags)obj;
                        }

                        // Example: an ArchiveDVD product with inputs [ProductInput, ProductInput]
                        // copies both; add one ImageNode and both ProductInputs instead need
                        // renders and are not copied.
                        if (destination == "ArchiveDVD")
                        {
                            if (bIsR6Only)
                            {
                                // The returned stored path is what RemovePathFromSlideShowList
                                // later matches against.
                                sourcePath = AddToFilesToCopy(productInputObjs[ii]);
                                if ((flags & ProductInputFlags.PartOfSlideShow) != 0)
                                {
                                    AddToSlideShowList(sourcePath);
                                }

                            }
                            else
                            {
                                bRendersNeeded = true;
                                // this has to be a jpeg, it got here through classic render processing, so treat it as an ImageNode
                                if ((flags & ProductInputFlags.PartOfSlideShow) != 0)
                                {
                                    AddToSlideShowList(productInputObjs[ii]);
                                }
                            }
                        }
                        else if ((flags & ProductInputFlags.BRILLIANT_DIRECT) != 0)
                        {
                            // don't copy the file - if we are copying it, it is the encoded Brilliant file which
                            // the printer cannot use, so copying it would just take up space.
                            AddToFilesToCopy(null);
                        }
                        else if ((flags & ProductInputFlags.BRILLIANT_INDIRECT) != 0)
                        {
                            // don't copy the file
                            AddToFilesToCopy(null);
                        }
                        else
                        {
                            sourcePath = AddToFilesToCopy(productInputObjs[ii]);
                            if ((flags & ProductInputFlags.PartOfSlideShow) != 0)
                            {
                                AddToSlideShowList(sourcePath);
                            }
                        }
                    }
                    else if (name == "LicensedContentProductInput")
                    {
                        // Licensed content gets a null placeholder in the copy list instead of a
                        // file.
                        AddToFilesToCopy(null);
                    }
                }

                // if all of the copy paths are null, go ahead and clear the file list
                if (filesToCopyList != null)
                {
                    // Stops at the first non-null entry; a list of only placeholders is dropped so
                    // ThereAreFilesToCopy reports false.
                    bool bAllEmpty = true;
                    for (int ii = 0; ii < filesToCopyList.Count && bAllEmpty; ii++)
                    {
                        if (filesToCopyList[ii] != null)
                        {
                            bAllEmpty = false;
                        }
                    }
                    if (bAllEmpty)
                    {
                        filesToCopyList = null;
                    }
                }
            }

            /// <summary>
            /// Appends a null placeholder for a null input. Otherwise loads the input's business
            /// object to get the stored file path and a name to present: a Frame through its first
            /// image, any other type directly. It then groups the file with an existing entry of
            /// the same base name or appends a new FileToCopy. Returns the stored pathname, or null
            /// for a placeholder.
            /// </summary>
            string AddToFilesToCopy( IRow productInput )
            {
                if (filesToCopyList == null)
                {
                    filesToCopyList = new ArrayList();
                }
                
                if (productInput == null)
                {
                    filesToCopyList.Add(null);
                    return null;
                }
                
                IRowCollectionBase frames = null;
                IRow frameObj = null;
                IRow frameDataObj = null;
                IRow inputBo = null;
                try
                {
                    // The casts throw on a missing InputID or InputBOName; the finally block still
                    // disposes any object already loaded.
                    int inputId = (int)productInput["InputID"];
                    string inputName = (string)productInput["InputBOName"];
                    string originalFilename = null;
                    string pathname = null;

                    if (inputName == "Frame")
                    {
                        frameObj = (IRow)boFactory.GetBO(inputName, inputId);
                        frames = (IRowCollectionBase)frameObj.GetChild("ImageCollection");
                        // Only the frame's first image supplies the path.
                        frameDataObj = frames[0];
                        originalFilename = (string)frameObj["OriginalFile"];
                        pathname = (string)frameDataObj["ImageFile"];
                    }
                    else
                    {
                        inputBo = (IRow)boFactory.GetBO(inputName, inputId);
                        originalFilename = (string)inputBo["OriginalFilename"];
                        pathname = (string)inputBo["Filename"];
                    }

                    // Without an original name, a generic one is built from the input type and the
                    // stored file's extension; e.g. an AudioSource stored as x.wav becomes
                    // Audio.wav, and unlisted types become Data plus the extension.
                    if (originalFilename == null)
                    {
                        string ext = Path.GetExtension(pathname);
                        switch (inputName)
                        {
                            case "Frame":
                                originalFilename = "Photo" + ext;
                                break;

                            case "AudioSource":
                                originalFilename = "Audio" + ext;
                                break;

                            case "VideoSource":
                                originalFilename = "Video" + ext;
                                break;

                            default:
                                originalFilename = "Data" + ext;
                                break;
                        }
                    }

                    // now check collision purge with 'prefix' matching;
                    // let's say we've got a file called 'mypict2.jpg', and this one is a file called mypict2_raw.jpg;
                    bool bMerged = false;
                    // Length of the name before its last dot; grouping only considers existing
                    // entries whose base name has exactly this length.
                    int nLenToMatchOnPicture = LengthExcludingExtension(originalFilename);

                    // The first matching slot wins; the loop stops once the file is placed.
                    for (int ii = 0; ii < filesToCopyList.Count && !bMerged; ii++)
                    {
                        if (filesToCopyList[ii] != null)
                        {
                            string refOriginalFilename;

                            // A slot holding a group is compared through its first member's name,
                            // since all members share the base name.
                            if (filesToCopyList[ii] is FileToCopy)
                            {
                                refOriginalFilename = ((FileToCopy)filesToCopyList[ii]).OriginalFilename;
                            }
                            else
                            {
                                ArrayList multipleList = (ArrayList)filesToCopyList[ii];
                                refOriginalFilename = ((FileToCopy)multipleList[0]).OriginalFilename;
                            }

                            // check to see if one of them is a 'prefix' of the other, as described above
                            if (nLenToMatchOnPicture == LengthExcludingExtension(refOriginalFilename)
                                && string.Compare(refOriginalFilename, 0, originalFilename, 0, nLenToMatchOnPicture, true) == 0)
                            {
                                // the above may not be a perfect match; ie. if file 1 is 'mypict2.jpg'
                                // and this one is 'mypict2.png', they should get added as separate files;
                                // need to check the whole string for a full match
                                if (filesToCopyList[ii] is FileToCopy)
                                {
                                    // Example: existing mypict2.jpg and new mypict2.png match on
                                    // the base but differ in full, so the slot becomes a group of
                                    // both; a second MYPICT2.JPG compares equal, is not merged and
                                    // gets its own slot.
                                    if (string.Compare(refOriginalFilename, originalFilename, true) != 0)
                                    {
                                        ArrayList files = new ArrayList();
                                        files.Add(filesToCopyList[ii]);
                                        files.Add(new FileToCopy(pathname, originalFilename, productInput));
                                        filesToCopyList[ii] = files;
                                        bMerged = true;
                                    }
                                }
                                else
                                {
                                    // The new file joins an existing group unless a member already
                                    // has the same name ignoring case; in that case it is appended
                                    // as a separate slot.
                                    ArrayList files = (ArrayList)filesToCopyList[ii];
                                    bool bIdenticallyNamed = false;
                                    for (int jj = 0; jj < files.Count && !bIdenticallyNamed; jj++)
                                    {
                                        FileToCopy f = (FileToCopy)files[jj];
                                        bIdenticallyNamed = (string.Compare(originalFilename, f.OriginalFilename, true) == 0);
                                    }
                                    if (!bIdenticallyNamed)
                                    {
                                        files.Add(new FileToCopy(pathname, originalFilename, productInput));
                                        bMerged = true;
                                    }
                                }
                            }
                        }
                    }

                    // Reached for new base names, for base names of another length such as
                    // mypict2_raw.jpg beside mypict2.jpg, and for exact name repeats.
                    if (!bMerged)
                    {
                        filesToCopyList.Add(new FileToCopy(pathname, originalFilename, productInput));
                    }

                    return pathname;
                }
                finally
                {
                    // The loaded business objects are disposed whether the method returns or
                    // throws.
                    if (frameObj != null)
                    {
                        frameObj.Dispose();
                        frameObj = null;
                    }
                    if (inputBo != null)
                    {
                        inputBo.Dispose();
                        inputBo = null;
                    }
                }
            }

            /// <summary>
            /// Returns the index of the last dot, which is the length of everything before the
            /// extension, or the full length when there is no extension. Example: "mypict2.jpg"
            /// gives 7; "dir.v2\file" has its last dot before the last backslash, so it gives 11,
            /// the full length. A null path throws.
            /// </summary>
            int LengthExcludingExtension(string path)
            {
                int idxAfterName = path.LastIndexOf('.');
                if (idxAfterName < 0)
                {
                    return path.Length;
                }

                int idxBeforeName = path.LastIndexOf('\\');
                if (idxAfterName < idxBeforeName)
                {
                    // the "extension" we found was the end of a path name
                    return path.Length;
                }
                return idxAfterName;
            }

            /// <summary>
            /// A null row is not queued, so only real image nodes reach the list.
            /// </summary>
            void AddToSlideShowList(IRow imageNode)
            {
                if (imageNode == null)
                {
                    return;
                }

                if (slideShowList == null)
                {
                    slideShowList = new ArrayList();
                }

                slideShowList.Add(imageNode);
            }

            /// <summary>
            /// A null path, such as a stored file name that was null, is not queued.
            /// </summary>
            void AddToSlideShowList(string pathname)
            {
                if (pathname == null)
                {
                    return;
                }

                if (slideShowList == null)
                {
                    slideShowList = new ArrayList();
                }

                slideShowList.Add(pathname);
            }

            /// <summary>
            /// Replaces each queued image row with its RenderedOutputPath and drops nulls and rows
            /// with a missing or empty path; string entries stay as they are. The index advances
            /// only when an entry is kept, because RemoveAt shifts later entries down. Example:
            /// [row a.jpg, null, "b.jpg", row with empty path] becomes ["a.jpg", "b.jpg"].
            /// </summary>
            public void UpdateSlideShowListAfterRenders()
            {
                bool started = true;

                if (slideShowList == null)
                {
                    return;
                }

                for (int ii = 0; ii < slideShowList.Count; )
                {
                    object content = slideShowList[ii];
                    if (content == null)
                    {
                        slideShowList.RemoveAt(ii);
                        continue;
                    }

                    if (!(content is IRow))
                    {
                        ii++;
                        continue;
                    }

                    // Done once, before the first row is read, and only if the list contains a
                    // row; the returned array is not kept.
                    if (started)
                    {
                        started = false;
                        IProductInputCollection pis = products.GetProductInputCollection(index);
                        pis.GetRows(true);
                    }
                    IRow imageNodeRow = (IRow)content;

                    object val = imageNodeRow["RenderedOutputPath"];
                    if (val == null || System.Convert.IsDBNull(val))
                    {
                        slideShowList.RemoveAt(ii);
                        continue;
                    }

                    string pathname = (string)val;
                    if (pathname.Length <= 0)
                    {
                        slideShowList.RemoveAt(ii);
                        continue;
                    }

                    slideShowList[ii] = pathname;
                    ii++;
                }
            }

            public void RemovePathFromSlideShowList(FileToCopy fileEntry)
            {
                if (slideShowList == null)
                {
                    return;
                }

                if (fileEntry == null)
                {
                    return;
                }

                string pathname = fileEntry.Pathname;
                if (pathname == null)
                {
                    return;
                }

                // Removes every string entry equal to the file's pathname ignoring case, not just
                // the first; rows and nulls are left alone.
                for (int ii = 0; ii < slideShowList.Count; /* increment handled in the loop */ )
                {
                    object content = slideShowList[ii];
                    if (content != null && content is string)
                    {
                        if (string.Compare((string)content, pathname, true) == 0)
                        {
                            slideShowList.RemoveAt(ii);
                            continue;
                        }
                        else
                        {
                            ii++;
                        }
                    }
                    else
                    {
                        ii++;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the settings a task needs from the configuration store into properties. Each value
        /// falls back to a default when it cannot be read, and a root that cannot be selected gives
        /// the same defaults for its whole group. An unrecognised task name leaves every property
        /// at its type's default.
        /// </summary>
        public class RequestConfiguration
        {
            Velneto.RetailPlatform.Logging.LoggingHelper Log;

            public RequestConfiguration(EPXCONFIGLib.IEpxConfig config, string epxConfigRoot, string taskName, Velneto.RetailPlatform.Logging.LoggingHelper log)
            {
                Log = log;

                if (taskName == "BeginDVDRenders" || taskName == "PrepDVDs")
                {
                    GetDVDConfigData(config, epxConfigRoot);
                }
                else if (taskName == "ExportUSBData")
                {
                    GetUSBConfigData(config, epxConfigRoot);
                }
            }

            #region Configuration data
            //
            // Data from the configuration database
            //
            // THESE RETURN PATHNAMES RELATIVE TO THE JOB FOLDER

            public string DiscDataSubFolder { get; set; }
            public string ExportedDataSubFolder { get; set; }
            public string JobDetailsSubFolder { get; set; }

            public string MappingFileName { get; set; }
            public string SlideShowListFileName { get; set; }

            // THESE APPLY TO THE WHOLE FILENAME (INCLUDING EXTENSION
            public string IllegalCharacters { get; set; }
            public char ReplacementCharacter { get; set; }

            // THIS APPLIES TO THE PART OF THE FILENAME (EXCLUDING EXTENSION)
            public int MaxFilenameLength { get; set; }

            // what other DVDWorker queues should we flag in weird failure conditions
            // if there was a bug where someone put a product in the wrong workflow queue,
            // this could be useful to have
            public string[] OtherDVDWorkerQueues { get; set; }

            // what queues to look for work in if we're making our own authoring DVD
            // if we find work here, we don't freeze the product on retail
            public string[] LocalBurnerWorkerQueues { get; set; }

            // whether to yell 'hey, printer, look at me' progress events
            // these will be ignored (silently, I think) unless the media on the
            // printer is supposed to use these events at least some of the time.
            public bool YellProgressEvents { get; set; }

            // priority we'll assign to requests we give our partner because they
            // need an authoring DVD (as opposed to say might need a media slide)
            public short WriterAssignedPriority { get; set; }

            /// <summary>
            /// Reads from three roots in turn: the given product root for folders, file names and
            /// filename rules, the worker's component root for queue lists and progress events, and
            /// the renditions root for the writer priority. Each step moves config.Root, so it
            /// stays on the last root that could be set.
            /// </summary>
            void GetDVDConfigData(EPXCONFIGLib.IEpxConfig config, string root)
            {
                if (SetConfigRoot(config, root))
                {
                    DiscDataSubFolder = GetConfigString(config, root, "DiscDataSubFolder", @"\DVD");
                    ExportedDataSubFolder = GetConfigString(config, root, "ExportedDataSubFolder", @"\PICTURES");
                    JobDetailsSubFolder = GetConfigString(config, root, "JobDetailsSubFolder", @"\JOB_DETAILS");
                    MappingFileName = GetConfigString(config, root, "MappingFileName", @"VelnetoArchiveDVDMappingFile.txt");
                    SlideShowListFileName = GetConfigString(config, root, "SlideShowListFileName", @"SlideShowList.txt");
                    IllegalCharacters = GetConfigString(config, root, "IllegalFilenameCharacters", @"\/:;*?""<>|");
                    ReplacementCharacter = GetConfigCharacter(config, root, "ReplacementCharacter", '#');
                    MaxFilenameLength = GetConfigInt(config, root, "MaximumFilenameLength", 64);
                }
                else
                {
                    DiscDataSubFolder = @"\DVD";
                    ExportedDataSubFolder = @"\PICTURES";
                    JobDetailsSubFolder = @"\JOB_DETAILS";
                    MappingFileName = @"VelnetoArchiveDVDMappingFile.txt";
                    SlideShowListFileName = @"SlideShowList.txt";
                    IllegalCharacters = @"\/:;*?""<>|";
                    ReplacementCharacter = '#';
                    MaxFilenameLength = 64;
                }

                // Worker settings live under a fixed component root, independent of the product
                // root passed in.
                root = @"\COMPONENTS\FULFILLMENT_WORKERS\DVDPrepWorker";
                if (SetConfigRoot(config, root))
                {
                    // A null default becomes an empty array, the same value the fallback branch
                    // assigns.
                    OtherDVDWorkerQueues = GetConfigCommaSeparatedList(config, root, "OtherWorkerQueues", null);
                    LocalBurnerWorkerQueues = GetConfigCommaSeparatedList(config, root, "LocalBurnerWorkerQueues", null);
                    YellProgressEvents = GetConfigBool(config, root, "YellProgressEvents", false);
                }
                else
                {
                    OtherDVDWorkerQueues = new string[0];
                    LocalBurnerWorkerQueues = new string[0];
                    YellProgressEvents = false;
                }

                // The writer priority is read from a shared renditions root and defaults to 9
                // either way.
                root = @"\ProductRenditions";
                if (SetConfigRoot(config, root))
                {
                    WriterAssignedPriority = GetConfigShort(config, root, "PrepCyclePriorityOfAuthoringRendition", 9);
                }
                else
                {
                    WriterAssignedPriority = 9;
                }
            }

            /// <summary>
            /// Only the product root is read; the DVD-only settings get fixed values, so store
            /// entries for them have no effect here. The disc and exported data folders default to
            /// empty strings.
            /// </summary>
            void GetUSBConfigData(EPXCONFIGLib.IEpxConfig config, string root)
            {

                if (SetConfigRoot(config, root))
                {
                    DiscDataSubFolder = GetConfigString(config, root, "DiscDataSubFolder", "");
                    ExportedDataSubFolder = GetConfigString(config, root, "ExportedDataSubFolder", "");
                    JobDetailsSubFolder = GetConfigString(config, root, "JobDetailsSubFolder", @"\JOB_DETAILS");
                    MappingFileName = GetConfigString(config, root, "MappingFileName", @"VelnetoZalmelioUSBMappingFile.txt");
                    SlideShowListFileName = GetConfigString(config, root, "SlideShowListFileName", @"SlideShowList.txt");
                    IllegalCharacters = GetConfigString(config, root, "IllegalFilenameCharacters", @"\/:;*?""<>|");
                    ReplacementCharacter = GetConfigCharacter(config, root, "ReplacementCharacter", '#');
                    MaxFilenameLength = GetConfigInt(config, root, "MaximumFilenameLength", 64);
                }
                else
                {
                    DiscDataSubFolder = "";
                    ExportedDataSubFolder = "";
                    JobDetailsSubFolder = @"\JOB_DETAILS";
                    MappingFileName = @"VelnetoZalmelioUSBMappingFile.txt";
                    SlideShowListFileName = @"SlideShowList.txt";
                    IllegalCharacters = @"\/:;*?""<>|";
                    ReplacementCharacter = '#';
                    MaxFilenameLength = 64;
                }

                OtherDVDWorkerQueues = new string[0];
                LocalBurnerWorkerQueues = new string[0];
                YellProgressEvents = false;
                WriterAssignedPriority = 9;
            }

            /// <summary>
            /// Returns false instead of throwing, so a root that cannot be selected switches the
            /// caller to its hard-coded defaults.
            /// </summary>
            private bool SetConfigRoot(EPXCONFIGLib.IEpxConfig config, string root)
            {
                try
                {
                    config.Root = root;
                    return true;
                }
                catch (Exception x)
                {
                    Log.LogErr("IEpxConfig::put_Root(\"{0}\") failed.  Exception is: {1}", root, x.ToString());
                }
                return false;
            }

            /// <summary>
            /// Any exception is logged and replaced by the default. A stored null is returned as
            /// null, not the default, since casting null to string does not throw.
            /// </summary>
            private string GetConfigString(EPXCONFIGLib.IEpxConfig config, string root, string valuename, string defaultValue)
            {
                try
                {
                    return (string)config.GetValue(valuename);
                }
                catch (Exception x)
                {
                    Log.LogErr("IEpxConfig::GetValue(\"{0}\") failed with config root set to \"{1}\".  Will use value \"{2}\".  Exception is: {3}", valuename, root, defaultValue, x.ToString());
                }
                return defaultValue;
            }

            /// <summary>
            /// Only the first character of the stored string is used; an empty or null string gives
            /// the default.
            /// </summary>
            private char GetConfigCharacter(EPXCONFIGLib.IEpxConfig config, string root, string valuename, char defaultValue)
            {
                try
                {
                    string value = (string)config.GetValue(valuename);
                    if (value == null || value.Length == 0)
                    {
                        return defaultValue;
                    }
                    return value[0];
                }
                catch (Exception x)
                {
                    Log.LogErr("IEpxConfig::GetValue(\"{0}\") failed with config root set to \"{1}\".  Will use value '{2}'.  Exception is: {3}", valuename, root, defaultValue, x.ToString());
                }
                return defaultValue;
            }

            /// <summary>
            /// Unboxing requires the stored value to be exactly an int; any other type, or null,
            /// throws and the default is used.
            /// </summary>
            private int GetConfigInt(EPXCONFIGLib.IEpxConfig config, string root, string valuename, int defaultValue)
            {
                try
                {
                    return (int)config.GetValue(valuename);
                }
                catch (Exception x)
                {
                    Log.LogErr("IEpxConfig::GetValue(\"{0}\") failed with config root set to \"{1}\".  Will use value {2}.  Exception is: {3}", valuename, root, defaultValue, x.ToString());
                }
                return defaultValue;
            }

            /// <summary>
            /// Same exact-type rule as GetConfigInt, for a short.
            /// </summary>
            private short GetConfigShort(EPXCONFIGLib.IEpxConfig config, string root, string valuename, short defaultValue)
            {
                try
                {
                    return (short)config.GetValue(valuename);
                }
                catch (Exception x)
                {
                    Log.LogErr("IEpxConfig::GetValue(\"{0}\") failed with config root set to \"{1}\".  Will use value {2}.  Exception is: {3}", valuename, root, defaultValue, x.ToString());
                }
                return defaultValue;
            }

            /// <summary>
            /// Same exact-type rule as GetConfigInt, for a bool.
            /// </summary>
            private bool GetConfigBool(EPXCONFIGLib.IEpxConfig config, string root, string valuename, bool defaultValue)
            {
                try
                {
                    return (bool)config.GetValue(valuename);
                }
                catch (Exception x)
                {
                    Log.LogErr("IEpxConfig::GetValue(\"{0}\") failed with config root set to \"{1}\".  Will use value \"{2}\".  Exception is: {3}", valuename, root, defaultValue, x.ToString());
                }
                return defaultValue;
            }

            /// <summary>
            /// Splits on commas without trimming or dropping empty parts: "a, b" gives "a" and "
            /// b", and "a,,b" gives three entries. An empty or null stored value gives an empty
            /// array; on failure the default is split the same way, and a null or empty default
            /// gives an empty array.
            /// </summary>
            private string[] GetConfigCommaSeparatedList(EPXCONFIGLib.IEpxConfig config, string root, string valuename, string defaultValue)
            {
                char[] separator = new char[] { ',' };
                try
                {
                    string configuredValue = (string)config.GetValue(valuename);
                    if (configuredValue == null || configuredValue.Length == 0)
                    {
                        return new string[0];
                    }
                    return configuredValue.Split(separator);
                }
                catch (Exception x)
                {
                    Log.LogErr("IEpxConfig::GetValue(\"{0}\") failed with config root set to \"{1}\".  Will use value \"{2}\".  Exception is: {3}", valuename, root, defaultValue, x.ToString());
                }

                if (defaultValue == null || defaultValue.Length == 0)
                {
                    return new string[0];
                }

                return defaultValue.Split(separator);
            }
            #endregion
        }
    }
}
