/*
 * Builds the test run's order database once, in the static constructor, and saves it as XML for
 * the business objects and the worker to read. Product rows and input rows are added to a DataSet
 * whose tables come from the shipped schema file. Image rows get files written under Inputs unless
 * marked missing. One counter, s_nextId, hands out the ids of input and image rows alike, so no
 * two rows share an id. After saving, the settings are pointed at the file. CompletionStatus reads
 * the saved file back rather than the in-memory data.
 */
using System;
using System.Data;
using System.IO;

namespace Velneto.RetailPlatform.Tests
{
    /// <summary>
    /// The test run's order database: the shipped schema with the orders the worker tests use, and
    /// their input files; the settings point the business objects and the worker at it.
    /// </summary>
    public static class OrderData
    {
        /// <summary>
        /// Passed as the flags value of the inputs that are meant to be in the slide show; the
        /// other inputs pass 0.
        /// </summary>
        public const int PartOfSlideShow = 1;

        public static readonly string DatabasePath = Path.Combine(TestSettings.Root, "orders.xml");
        public static readonly string Inputs = Path.Combine(TestSettings.Root, "inputs");
        private static readonly DataSet Orders = new DataSet();
        private static int s_nextId = 1;

        static OrderData()
        {
            TestSettings.Init();
            Directory.CreateDirectory(Inputs);
            // Only tables, columns and keys come from this file, found relative to the build
            // output folder; every row comes from the calls below.
            Orders.ReadXmlSchema(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../settings/orders/orders.xml"));

            Product(2001, 201, "KioskDVD");
            Input(201, "ProductInput", "Image", Image("a.jpg"), PartOfSlideShow);
            Input(201, "ProductInput", "Image", Image("A.png"), PartOfSlideShow);
            // An ImageNode with no Image row (inputId 0) but with a rendered output file, which
            // File writes.
            Input(201, "ImageNode", "Image", 0, PartOfSlideShow, File(Inputs + "/title.jpg"));
            Input(201, "LicensedContentProductInput", "AudioSource", 0, 0);
            Product(2002, 202, "USB", usb: true);
            Input(202, "ProductInput", "Image", Image("u.jpg"), 0);
            // The only product given a CompletionStatus (4); every other product stores DBNull
            // there.
            Product(2003, 203, "KioskDVD", completion: 4);
            Input(203, "ProductInput", "Image", Image("a.jpg"), 0);
            Product(2004, 204, "KioskDVD");
            foreach (int product in new[] { 205, 206, 207 })
            {
                // The order number is the product plus 1800, so 205 gives order 2005.
                Product(product + 1800, product, "KioskDVD");
                Input(product, "ProductInput", "Image", Image("m1.jpg", false), PartOfSlideShow);
                Input(product, "ProductInput", "Image", Image("g.jpg"), PartOfSlideShow);
                Input(product, "ProductInput", "Image", Image("m2.jpg", false), 0);
            }
            Product(2008, 208, "KioskDVD");
            foreach (int order in new[] { 2009, 2010 })
            {
                // For 2009 this gives 9 + 200 = 209, and for 2010 it gives 210.
                Product(order, order % 1000 + 200, "KioskDVD");
                Input(order % 1000 + 200, "ProductInput", "Image", Image("g.jpg"), 0);
                Input(order % 1000 + 200, "ProductInput", "Image", Image("m.jpg", false), 0);
            }
            Product(2011, 2111, "KioskDVD");
            Input(2111, "ProductInput", "Image", Image("m.jpg", false), 0);
            // Order 2011 gets a second product, 2112, so one order holds two products.
            Product(2011, 2112, "KioskDVD");
            Input(2112, "ProductInput", "Image", Image("g.jpg"), 0);
            Product(2012, 212, "KioskDVD");
            Input(212, "ProductInput", "Image", Image("g.jpg"), 0);
            Product(2013, 213, "KioskDVD");
            Input(213, "ProductInput", "Image", Image("m.jpg", false), 0);
            foreach (int order in new[] { 2014, 2015 })
            {
                Product(order, order % 1000 + 200, "KioskDVD");
                Input(order % 1000 + 200, "ProductInput", "Image", Image("g.jpg"), 0);
            }
            Product(2019, 219, "USB", usb: true);
            Input(219, "ProductInput", "Image", Image("m.jpg", false), 0);
            Product(2018, 218, "ArchiveDVD");
            // Names with ':' and '?', two long names that share a prefix, a repeated name, and two
            // names that differ only in case and extension.
            foreach (string name in new[] { "sun:set?.jpg", "Holiday at the seaside with the whole family and the dog, photo number 1.jpg",
                "Holiday at the seaside with the whole family and the dog, photo number 2.jpg", "beach.jpg", "beach.jpg", "pic.jpg", "PIC.png" })
            {
                Input(218, "ProductInput", "Image", Image(name), 0);
            }

            // Writing the schema along with the rows lets CompletionStatus read the file back with
            // its keys.
            Orders.WriteXml(DatabasePath, XmlWriteMode.WriteSchema);
            TestSettings.Set(@"SOFTWARE\Velneto\RetailPlatform\BusinessObjects", "OrderDatabase", DatabasePath);
            TestSettings.Set(@"SOFTWARE\Velneto\ExpressCart\COMPONENTS\FULFILLMENT_WORKERS\DVDPrepWorker", "WorkerName", "DVDPrepWorker");
            TestSettings.Set(@"SOFTWARE\Velneto\ExpressCart\COMPONENTS\FULFILLMENT_WORKERS\DVDPrepWorker", "WorkQueue", "DVDPrepTestQueue");
        }

        /// <summary>
        /// Empty on purpose: calling it makes the runtime run the static constructor, once, before
        /// the test uses the settings.
        /// </summary>
        public static void Init()
        {
        }

        private static void Product(int order, int product, string destination, bool usb = false, int? completion = null)
        {
            // Values go in schema column order. USB products get the USB worker and ExportSpec,
            // the others the DVD ones. The cast boxes a null int? to null, so ?? stores
            // DBNull.Value.
            Orders.Tables["Product"].Rows.Add(product, order, usb ? "USBFulfillerWorker" : "DVDFulfillerWorker",
                usb ? "ExportSpec" : "DVDSpec", destination, (object)completion ?? DBNull.Value, 1, 0);
        }

        private static void Input(int product, string table, string inputBOName, int inputId, int flags, string renderedOutputPath = null)
        {
            int id = s_nextId++;
            // The same id fills both the first and the third column.
            Orders.Tables[table].Rows.Add(id, product, id, inputId, inputBOName, flags, renderedOutputPath);
        }

        /// <summary>
        /// An Image input of that original name; its file exists unless told otherwise.
        /// </summary>
        private static int Image(string originalName, bool exists = true)
        {
            int id = s_nextId++;
            // The file name comes from the id alone (id 1 gives inputs/1.dat); the original name
            // is only stored in the row.
            string path = Path.Combine(Inputs, id + ".dat");
            Orders.Tables["Image"].Rows.Add(id, originalName, exists ? File(path) : path);
            return id;
        }

        private static string File(string path)
        {
            // Writing the path into the file makes each file's content different.
            System.IO.File.WriteAllText(path, "image " + path);
            return path;
        }

        /// <summary>
        /// The CompletionStatus that the database file holds for a product.
        /// </summary>
        public static object CompletionStatus(int product)
        {
            DataSet saved = new DataSet();
            // A fresh DataSet shows what the worker saved to the file, not the in-memory Orders.
            saved.ReadXml(DatabasePath, XmlReadMode.ReadSchema);
            // Rows.Find needs the primary key that the saved schema carries. An unknown product
            // makes Find return null, so the indexer throws.
            return saved.Tables["Product"].Rows.Find(product)["CompletionStatus"];
        }
    }
}
