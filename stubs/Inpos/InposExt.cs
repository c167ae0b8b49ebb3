// Stand-in for the cash-register library of namespace Inpos and for the register (yazarkasa)
// behind it. It drives no device: it keeps one register's state in memory and answers every call
// by the register's rules, from what it was sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using static Inpos.InposExtErrorDetail;

namespace Inpos
{
    public enum Unit { Adet, Gram, Kilogram, Ton, Mililitre, Litre, Metre, Kilometre, Porsiyon }
    public enum PaymentType { Nakit, PosBankKred, VisaYY, Credit, Kredi, AçıkHesap, HavaleEFT }
    public enum InvoiceType { Fatura, EFatura, EArşivFatura }
    public enum CustomerNoType { TCKN, VKN }
    public enum InposSaleType { Normal, Faturalı, YemekKartı, Avans, CariHesap }
    public enum Acquirer { }

    public struct InposEcrSaleItem
    {
        public string name;
        public ulong unitPrice;
        public uint multiplier;
        public int discountRate;
        public ulong discountAmount;
        public byte section;
        public Unit unit;
    }

    public enum InposExtError { InposExt_SUCCESS, InposExt_PORT_ERROR, InposExt_PARAMETER_ERROR, InposExt_STATE_ERROR }

    // In the order of ErrorFor: port details, then parameter details, then state details.
    public enum InposExtErrorDetail
    {
        InposExtErrorDetail_NONE, InposExtErrorDetail_NOT_CONNECTED, InposExtErrorDetail_INVALID_IP,
        InposExtErrorDetail_EMPTY_SERIAL, InposExtErrorDetail_INVALID_SECTION,
        InposExtErrorDetail_NO_CASHIER, InposExtErrorDetail_SALE_OPEN, InposExtErrorDetail_NO_SALE, InposExtErrorDetail_NO_LINE
    }

    public static class InposExt
    {
        // VAT rates the register was programmed with, for sections 1 to 8.
        private static readonly string[] VatRates = { "20.00", "10.00", "1.00", "0.00", "20.00", "10.00", "1.00", "0.00" };
        private static bool connected, keysBlocked, cashier, saleOpen;
        private static string serial;
        // Line amounts in cents; a discount line is negative.
        private static readonly List<long> lines = new List<long>();
        private static long paid, receiptTotal;
        private static int receiptCount;
        private static InposExtErrorDetail detail;

        public static InposExtErrorDetail ErrorDetail() => detail;

        private static InposExtError ErrorFor(InposExtErrorDetail why) =>
            why == InposExtErrorDetail_NONE ? InposExtError.InposExt_SUCCESS
            : why <= InposExtErrorDetail_INVALID_IP ? InposExtError.InposExt_PORT_ERROR
            : why <= InposExtErrorDetail_INVALID_SECTION ? InposExtError.InposExt_PARAMETER_ERROR
            : InposExtError.InposExt_STATE_ERROR;

        // Refuses every call before connect, else refuses with refusal, else does done.
        private static InposExtError Answer(InposExtErrorDetail refusal, Action done = null)
        {
            detail = connected ? refusal : InposExtErrorDetail_NOT_CONNECTED;
            if (detail == InposExtErrorDetail_NONE)
                done?.Invoke();
            return ErrorFor(detail);
        }

        private static InposExtErrorDetail NeedSale() => saleOpen ? InposExtErrorDetail_NONE : InposExtErrorDetail_NO_SALE;

        // The register answers at once, so waitSeconds is not waited.
        public static InposExtError Connect(string serialNumber, string listenIp, int waitSeconds)
        {
            connected = IPAddress.TryParse(listenIp ?? "", out _);
            if (connected)
            {
                serial = serialNumber;
                keysBlocked = true;
            }
            return ErrorFor(detail = connected ? InposExtErrorDetail_NONE : InposExtErrorDetail_INVALID_IP);
        }

        public static InposExtError SelectDevice(string serialNumber) =>
            Answer(string.IsNullOrEmpty(serialNumber) ? InposExtErrorDetail_EMPTY_SERIAL : InposExtErrorDetail_NONE, () => serial = serialNumber);

        public static InposExtError Disconnect() => Answer(InposExtErrorDetail_NONE, () => connected = false);

        public static InposExtError UnblockEcrKeys() => Answer(InposExtErrorDetail_NONE, () => keysBlocked = false);

        public static InposExtError CashierLogin() => Answer(InposExtErrorDetail_NONE, () => cashier = true);

        public static InposExtError CashierLogout() =>
            Answer(saleOpen ? InposExtErrorDetail_SALE_OPEN : InposExtErrorDetail_NONE, () => cashier = false);

        public static InposExtError StartSale() =>
            Answer(!cashier ? InposExtErrorDetail_NO_CASHIER : saleOpen ? InposExtErrorDetail_SALE_OPEN : InposExtErrorDetail_NONE, () => saleOpen = true);

        // A line that carries only a discountAmount has no section and comes to minus that sum.
        public static InposExtError AddItem(InposEcrSaleItem item)
        {
            bool discountOnly = item.unitPrice == 0 && item.multiplier == 0;
            long gross = (long)(item.unitPrice * item.multiplier / 1000);
            return Answer(saleOpen && !discountOnly && (item.section < 1 || item.section > 8) ? InposExtErrorDetail_INVALID_SECTION : NeedSale(), () => lines.Add(gross - gross * item.discountRate / 100 - (long)item.discountAmount));
        }

        public static InposExtError DeleteLastItem() =>
            Answer(saleOpen && lines.Count == 0 ? InposExtErrorDetail_NO_LINE : NeedSale(), () => lines.RemoveAt(lines.Count - 1));

        // Payments add up; once they reach the total the sale closes as a receipt.
        public static InposExtError AddPayment(PaymentType paymentType, ulong amount, Acquirer? acquirer) =>
            Answer(NeedSale(), () =>
            {
                paid += (long)amount;
                if (paid >= lines.Sum())
                {
                    receiptCount++;
                    receiptTotal += lines.Sum();
                    CloseSale();
                }
            });

        public static InposExtError CancelSale() => Answer(NeedSale(), CloseSale);

        private static void CloseSale()
        {
            saleOpen = false;
            lines.Clear();
            paid = 0;
        }

        public static InposExtError SectionVat(int section, out string vatRate)
        {
            vatRate = section >= 1 && section <= 8 ? VatRates[section - 1] : null;
            return Answer(vatRate == null ? InposExtErrorDetail_INVALID_SECTION : InposExtErrorDetail_NONE);
        }

        public static InposExtError XReport() => Answer(saleOpen ? InposExtErrorDetail_SALE_OPEN : InposExtErrorDetail_NONE);

        public static InposExtError ZReport() =>
            Answer(saleOpen ? InposExtErrorDetail_SALE_OPEN : InposExtErrorDetail_NONE, () => { receiptCount = 0; receiptTotal = 0; });

        public static InposExtError EcrState(out string serialNumber, out bool keysAreBlocked, out bool cashierLoggedIn, out bool saleIsOpen, out int receipts, out long receiptsTotal)
        {
            serialNumber = serial;
            keysAreBlocked = keysBlocked;
            cashierLoggedIn = cashier;
            saleIsOpen = saleOpen;
            receipts = receiptCount;
            receiptsTotal = receiptTotal;
            return Answer(InposExtErrorDetail_NONE);
        }

        public static InposExtError SaleState(out int lineCount, out long total, out long paidSum)
        {
            lineCount = lines.Count;
            total = lines.Sum();
            paidSum = paid;
            return Answer(InposExtErrorDetail_NONE);
        }
    }
}
