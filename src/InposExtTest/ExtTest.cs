/*
 * A Windows Forms window that hosts an HTTP server for its whole lifetime: the form's Load handler
 * builds the server from the Prefix and ApiKey app settings and the form's log text box, then
 * starts it, and FormClosing stops it. Static tables map enum values from the Inpos namespace to
 * the display labels shown for them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Forms;
using ExtTest.Net;
using Inpos;

namespace InposExtTest
{
    public partial class ExtTest : Form
    {
        /// <summary>
        /// Indexer lookups succeed only for the listed enum values; any other value throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Unit, string> UnitNames = new Dictionary<Unit, string>
        {
            { Unit.Adet, "Adet" }, { Unit.Gram, "Gram" }, { Unit.Kilogram, "Kilogram" }, { Unit.Ton, "Ton" },
            { Unit.Mililitre, "Mililitre" }, { Unit.Litre, "Litre" }, { Unit.Metre, "Metre" }, { Unit.Kilometre, "Kilometre" }, { Unit.Porsiyon, "Porsiyon" }
        };
        private static readonly Dictionary<InvoiceType, string> InvoiceTypeNames = new Dictionary<InvoiceType, string>
        {
            { InvoiceType.Fatura, "Fatura" }, { InvoiceType.EFatura, "E-Fatura" }, { InvoiceType.EArşivFatura, "E-Arşiv Fatura" }
        };
        private static readonly Dictionary<CustomerNoType, string> CustomerNoTypeNames = new Dictionary<CustomerNoType, string>
        {
            { CustomerNoType.TCKN, "TCKN" }, { CustomerNoType.VKN, "VKN" }
        };
        private static readonly Dictionary<InposSaleType, string> SaleTypeNames = new Dictionary<InposSaleType, string>
        {
            { InposSaleType.Normal, "Normal" }, { InposSaleType.Faturalı, "Faturalı" }, { InposSaleType.YemekKartı, "Yemek Kartı" },
            { InposSaleType.Avans, "Avans" }, { InposSaleType.CariHesap, "Cari Hesap" }
        };
        /// <summary>
        /// Credit and Kredi are separate entries with different labels, and VisaYY shares its
        /// "Yemek Kartı" label with the YemekKartı sale type.
        /// </summary>
        private static readonly Dictionary<PaymentType, string> PaymentTypeNames = new Dictionary<PaymentType, string>
        {
            { PaymentType.Nakit, "Nakit" }, { PaymentType.PosBankKred, "Banka/Kredi Kartı" }, { PaymentType.VisaYY, "Yemek Kartı" },
            { PaymentType.Credit, "Kredili" }, { PaymentType.Kredi, "Veresiye" }, { PaymentType.AçıkHesap, "Açık Hesap" },
            { PaymentType.HavaleEFT, "Havale/EFT" }
        };

        /// <summary>
        /// Assigned only in ExtTest_Load, so it stays null until the form has loaded.
        /// </summary>
        private HttpServer _server;

        public ExtTest()
        {
            InitializeComponent();
        }

        private void ExtTest_Load(object sender, EventArgs e)
        {
            // The server listens on exactly one prefix. AppSettings returns null for a missing
            // key, so an absent Prefix or ApiKey reaches the server as null.
            _server = new HttpServer(new[] { ConfigurationManager.AppSettings["Prefix"] }, logTextBox, ConfigurationManager.AppSettings["ApiKey"]);
            _server.Start();
        }

        private void ExtTest_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This requires that Load has already run and assigned _server.
            _server.Stop();
        }
    }
}
