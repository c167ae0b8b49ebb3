/*
 * Turns each register command into one call on InposExt and wraps the returned InposExtError in an
 * ActionResult through Result. The class itself holds only the three values given to its
 * constructor, and every other piece of session state sits behind the InposExt calls. No order of
 * calls is checked here. Whatever order the register needs is reported back as an error code and
 * detail. Amounts cross this class in two units: AddPayment turns lira into cents on the way in,
 * and Lira turns cents back into lira text for the messages.
 */
using System;
using System.Globalization;

namespace Inpos
{
    /// <summary>
    /// The register session that HttpServer creates on Baglanti. Every method is one register
    /// command and gives an ActionResult: on success a Turkish message of what was done, on
    /// failure the error's number and name and the error detail.
    /// </summary>
    public class InposEntegrasyon
    {
        /// <summary>
        /// These never change for the session. Initialize passes all three to Connect, and
        /// SetActiveDevice sends the serial again on its own.
        /// </summary>
        private readonly string _serialNumber;
        private readonly string _listenIp;
        private readonly int _waitSeconds;

        public InposEntegrasyon(string serialNumber, string listenIp, int waitSeconds)
        {
            _serialNumber = serialNumber;
            _listenIp = listenIp;
            _waitSeconds = waitSeconds;
        }

        /// <summary>
        /// Goes back to the caller: Status true with the command's success text, or Status false
        /// with the error text built in Result.
        /// </summary>
        public class ActionResult
        {
            public bool Status { get; set; }
            public string Message { get; set; }

            public static ActionResult ReturnError(string message) => new ActionResult { Status = false, Message = message };

            public static ActionResult ReturnSuccess(string message) => new ActionResult { Status = true, Message = message };
        }

        /// <summary>
        /// Only InposExt_SUCCESS counts as success. For any other code the given message is dropped
        /// and replaced by the code's number and name, then a second line with the detail's number
        /// and name.
        /// </summary>
        private static ActionResult Result(InposExtError error, string message)
        {
            if (error == InposExtError.InposExt_SUCCESS)
                return ActionResult.ReturnSuccess(message);
            // The detail is read only on failure, straight after the call whose error it explains.
            InposExtErrorDetail detail = InposExt.ErrorDetail();
            return ActionResult.ReturnError($"Hata: {(int)error} ({error})\nHata Detayı: {(int)detail} ({detail})");
        }

        /// <summary>Cents as lira with two decimals and a dot, on every machine.</summary>
        private static string Lira(long cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// The wait seconds go to Connect unchanged, and this class does no waiting of its own.
        /// </summary>
        public ActionResult Initialize() => Result(InposExt.Connect(_serialNumber, _listenIp, _waitSeconds), "Yazarkasa bağlantısı kuruldu.");

        public ActionResult SetActiveDevice() => Result(InposExt.SelectDevice(_serialNumber), $"Aktif cihaz seçildi: {_serialNumber}");

        public ActionResult Login() => Result(InposExt.CashierLogin(), "Kasiyer girişi yapıldı.");

        public ActionResult Logout() => Result(InposExt.CashierLogout(), "Kasiyer çıkışı yapıldı.");

        /// <summary>
        /// All six values come from EcrState's out parameters. receiptsTotal is in cents, so 2250
        /// is shown as 22.50 TL. The text is built even on failure, but Result then discards it.
        /// </summary>
        public ActionResult GetYazarKasaState() =>
            Result(InposExt.EcrState(out string serial, out bool keysBlocked, out bool cashier, out bool saleOpen, out int receipts, out long receiptsTotal),
                $"Seri No: {serial}, Tuşlar: {(keysBlocked ? "kilitli" : "açık")}, Kasiyer: {(cashier ? "giriş yapılmış" : "yok")}, " +
                $"Satış: {(saleOpen ? "açık" : "yok")}, Fiş sayısı: {receipts}, Fiş toplamı: {Lira(receiptsTotal)} TL");

        public ActionResult Close() => Result(InposExt.Disconnect(), "Bağlantı sonlandırıldı.");

        public ActionResult StartSale() => Result(InposExt.StartSale(), "Satış başlatıldı.");

        /// <summary>
        /// The arguments are copied one for one into an InposEcrSaleItem with no range check here.
        /// A bad section or price is refused, if at all, by the register and comes back as an
        /// error.
        /// </summary>
        public ActionResult AddSaleItem(string name, ulong unitPrice, uint multiplier, int discountRate, ulong discountAmount, byte section, Unit unit)
        {
            InposEcrSaleItem item = new InposEcrSaleItem
            {
                name = name,
                unitPrice = unitPrice,
                multiplier = multiplier,
                discountRate = discountRate,
                discountAmount = discountAmount,
                section = section,
                unit = unit
            };
            // Only the name is echoed; the price and quantity are not.
            return Result(InposExt.AddItem(item), $"Ürün eklendi: {name}");
        }

        public ActionResult DeleteLastItem() => Result(InposExt.DeleteLastItem(), "Son satır silindi.");

        /// <summary>
        /// Kalan is worked out here, not by the register. A total of 2250 and a paid sum of 1000
        /// cents give 12.50 TL, and an overpayment shows as a negative amount.
        /// </summary>
        public ActionResult GetSaleState() =>
            Result(InposExt.SaleState(out int lines, out long total, out long paid),
                $"Satır: {lines}, Toplam: {Lira(total)} TL, Ödenen: {Lira(paid)} TL, Kalan: {Lira(total - paid)} TL");

        public ActionResult CancelSale() => Result(InposExt.CancelSale(), "Satış iptal edildi.");

        /// <summary>The amount comes in lira and goes to the register in cents.</summary>
        public ActionResult AddPayment(PaymentType paymentType, decimal amount, Acquirer? acquirer)
        {
            // Math.Round on a decimal rounds half to even, so 12.345 lira gives 1234 cents and
            // 12.355 gives 1236. An amount of 12.5 lira gives 1250.
            ulong cents = (ulong)Math.Round(amount * 100);
            // The message shows the rounded cents that were sent, not the amount that was passed
            // in.
            return Result(InposExt.AddPayment(paymentType, cents, acquirer), $"Ödeme alındı: {Lira((long)cents)} TL ({paymentType})");
        }

        /// <summary>On success Message is the register's VAT rate text for the section.</summary>
        public ActionResult GetSectionData(int section) => Result(InposExt.SectionVat(section, out string vatRate), vatRate);
    }
}
