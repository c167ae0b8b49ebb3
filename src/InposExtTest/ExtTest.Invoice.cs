/*
 * Turns the JSON sale text held in content into a dynamic invoice with register sale lines and
 * payments. buildInvoiceForLannenia walks the sale items in order and converts each through the
 * small static helpers. It inserts discount-only lines for price effects, then maps each payment's
 * mediator and amount.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json;
using Inpos;

namespace InposExtTest
{
    public partial class ExtTest : Form
    {
        /// <summary>
        /// Raw JSON read by buildInvoiceForLannenia; it must hold a Sale object with AddedSaleItems
        /// and PaymentInformations arrays.
        /// </summary>
        private string content;

        /// <summary>
        /// Invariant culture makes a string such as "12.34" parse the same way whatever the machine
        /// locale is.
        /// </summary>
        private static double toDouble(object value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);

        private static int section(string taxGroupCode) => int.Parse(taxGroupCode, CultureInfo.InvariantCulture);

        /// <summary>
        /// Matching ignores case, so a lowercase code finds the same member as its uppercase form;
        /// a name with no matching member throws.
        /// </summary>
        private static Unit unit(string unitCode) => (Unit)Enum.Parse(typeof(Unit), unitCode, true);

        /// <summary>
        /// The mediator number is cast straight to the enum without checking that it names a
        /// defined member.
        /// </summary>
        private static PaymentType paymentType(int mediator) => (PaymentType)mediator;

        private class PaymentDto
        {
            public PaymentType paymentType { get; set; }
            public ulong Amount { get; set; }
        }

        private dynamic buildInvoiceForLannenia()
        {
            dynamic payload = JsonConvert.DeserializeObject(content);

            dynamic lanneniaInvoice = new ExpandoObject();

            List<InposEcrSaleItem> lines = new List<InposEcrSaleItem>();
            List<dynamic> payments = new List<dynamic>();

            foreach (var saleItem in payload.Sale.AddedSaleItems)
            {
                InposEcrSaleItem line = default(InposEcrSaleItem);
                line.name = (string)saleItem.Name;
                // Money goes to the register in cents and quantity in thousandths, so 2.5 units at
                // 12.34 becomes multiplier 2500 and unitPrice 1234; the product is rounded, so
                // 0.29 gives 29 even though the double comes out just under it.
                line.unitPrice = (ulong)Math.Round(toDouble((object)saleItem.UnitPriceAmount) * 100);
                line.multiplier = (uint)Math.Round(toDouble((object)saleItem.ItemQuantity) * 1000);
                line.discountRate = 0;
                line.discountAmount = 0;
                line.section = (byte)section((string)saleItem.TaxGroupCode);
                line.unit = unit((string)saleItem.UnitCode);

                lines.Add(line);

                // An item-level price effect becomes its own line right after the item, with only
                // discountAmount set, in cents: an Amount of 1.5 gives 150.
                if (saleItem.PriceEffect != null)
                {
                    line = default(InposEcrSaleItem);
                    line.name = "";
                    line.unitPrice = 0;
                    line.multiplier = 0;
                    line.discountRate = 0;
                    line.discountAmount = (ulong)Math.Round(toDouble((object)saleItem.PriceEffect.Amount) * 100);
                    line.section = 0;
                    line.unit = 0;
                    lines.Add(line);
                }
            }

            // A sale-level price effect is added once, after every item line, in the same
            // discount-only form.
            if (payload.Sale.PriceEffect != null)
            {
                InposEcrSaleItem saleDiscount = default(InposEcrSaleItem);
                saleDiscount.name = "";
                saleDiscount.unitPrice = 0;
                saleDiscount.multiplier = 0;
                saleDiscount.discountRate = 0;
                saleDiscount.discountAmount = (ulong)Math.Round(toDouble((object)payload.Sale.PriceEffect.Amount) * 100);
                saleDiscount.section = 0;
                saleDiscount.unit = 0;
                lines.Add(saleDiscount);
            }

            foreach (var payment in payload.Sale.PaymentInformations)
            {
                // Each payment becomes a PaymentDto whose amount is scaled to cents by multiplying
                // by 100.
                payments.Add(new PaymentDto
                {
                    paymentType = paymentType((int)payment.Mediator),
                    Amount = (ulong)(payment.Amount * 100m)
                });
            }

            // The returned object exposes the sale lines under lines and the payments under
            // Payments.
            lanneniaInvoice.lines = lines;
            lanneniaInvoice.Payments = payments;

            return lanneniaInvoice;
        }
    }
}
