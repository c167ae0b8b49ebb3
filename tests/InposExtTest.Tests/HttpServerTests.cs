/*
 * Starts one HttpServer on localhost:8091 with a fixed key and a TextBox log. All tests share it
 * through a class fixture and reach the register only by POSTing JSON to /inposData with ApiKey,
 * MethodName and the command's fields. Replies are read as JSON: actionResult's Status and Message
 * for register commands, errorMessage for refusals made before the register is called, and
 * inposError for the report and key commands. Because the register state carries over from test to
 * test, most tests call Open first. Open connects, logs the cashier in and clears any sale left
 * open.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using ExtTest.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace InposExtTest.Tests
{
    /// <summary>HttpServer started as the form starts it, with a log TextBox, on a port of its own.</summary>
    public sealed class Server : IDisposable
    {
        public const string Url = "http://localhost:8091/";
        /// <summary>
        /// Call puts this key on every request. The first test sends a different key and expects a
        /// 400.
        /// </summary>
        public const string Key = "test-anahtar";
        public readonly TextBox Log = new TextBox();
        /// <summary>
        /// Public so a test can clear _entegrasyon directly.
        /// </summary>
        public readonly HttpServer Http;

        public Server()
        {
            // Listens on the single prefix in Url and writes to Log, which the tests later search
            // for server messages.
            Http = new HttpServer(new[] { Url }, Log, Key);
            Http.Start();
        }

        /// <summary>
        /// xUnit disposes a class fixture once, after the last test of the class.
        /// </summary>
        public void Dispose() => Http.Stop();
    }

    // The register stand-in keeps one state, so every test is in this one class and they run in turn.
    public class HttpServerTests : IClassFixture<Server>
    {
        /// <summary>
        /// One client serves every request. The tests block on .Result because they are
        /// synchronous.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly Server _server;

        public HttpServerTests(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// Every request goes to /inposData and only the verb and body change. A null body sends no
        /// content, while an empty string sends an empty body, and the first test checks both
        /// cases.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string body) =>
            Client.SendAsync(new HttpRequestMessage(method, Server.Url + "inposData") { Content = body == null ? null : new StringContent(body) }).Result;

        private static JObject Call(string methodName, object fields = null)
        {
            // Fields come from the anonymous object's property names. ApiKey and MethodName are
            // set afterwards, so they override any field with the same name. The reply is parsed
            // whatever its status code.
            JObject body = fields == null ? new JObject() : JObject.FromObject(fields);
            body["ApiKey"] = Server.Key;
            body["MethodName"] = methodName;
            return JObject.Parse(Send(HttpMethod.Post, body.ToString()).Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// This throws instead of returning false when the reply has no actionResult, as with an
        /// errorMessage reply.
        /// </summary>
        private static bool Ok(string methodName, object fields = null) => (bool)Call(methodName, fields)["actionResult"]["Status"];

        private static string Message(string methodName, object fields = null) => (string)Call(methodName, fields)["actionResult"]["Message"];

        /// <summary>
        /// A valid dotted IP. The last test swaps it for a host name to see Baglanti fail.
        /// </summary>
        private static readonly object Connection = new { SerialNumber = "AB123456", ListenIp = "127.0.0.1", WaitSeconds = 5 };

        /// <summary>
        /// Multiplier is in thousandths, so 2000 means two units. Item(1250, 2000, 10) gives
        /// 1250*2000/1000 = 2500 cents less 10 percent, which is 2250.
        /// </summary>
        private static object Item(ulong unitPrice, uint multiplier, int discountRate = 0, byte section = 1) =>
            new { ItemName = "Ürün", UnitPrice = unitPrice, Multiplier = multiplier, DiscountRate = discountRate, DiscountAmount = 0, Section = section, Unit = "Adet" };

        /// <summary>
        /// Only the connect and the login are asserted. The cancel's result is ignored because it
        /// is refused when no sale is open.
        /// </summary>
        private static void Open()
        {
            Assert.True(Ok("Baglanti", Connection));
            Assert.True(Ok("KasiyerGiris"));
            Ok("SatisIptal"); // a sale that a failed test left open
        }

        [Fact]
        public void RequestsAreCheckedBeforeTheRegister()
        {
            // GET is refused with 405, a wrong key or an empty body with 400, and text that is not
            // JSON with 500.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Send(HttpMethod.Get, null).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "{\"ApiKey\":\"yanlis\",\"MethodName\":\"YazarkasaDurumu\"}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Post, "json değil").StatusCode);
            // Clears the session to check the reply before any Baglanti. The Baglanti right after
            // sets up a session again for the tests that follow.
            _server.Http._entegrasyon = null;
            // This refusal comes back in errorMessage, not in actionResult.
            Assert.Equal("Entegrasyonu başlatınız.", (string)Call("YazarkasaDurumu")["errorMessage"]);
            Assert.True(Ok("Baglanti", Connection));
            Assert.Equal("Bilinmeyen MethodName!", (string)Call("Yok")["errorMessage"]);
            // The server wrote both lines to the TextBox it was given.
            Assert.Contains("Sunucu çalışıyor...", _server.Log.Text);
            Assert.Contains("İstek işlendi: /inposData", _server.Log.Text);
        }

        [Fact]
        public void SessionRunsFromBaglantiToBaglantiyiSonlandir()
        {
            Assert.True(Ok("Baglanti", Connection));
            // No fields are sent, so the serial comes from the session that Baglanti made.
            Assert.True(Ok("CihazSec"));
            Assert.True(Ok("KasiyerGiris"));
            string state = Message("YazarkasaDurumu");
            Assert.Contains("Seri No: AB123456", state);
            Assert.Contains("Kasiyer: giriş yapılmış", state);
            Assert.True(Ok("KasiyerCikis"));
            Assert.True(Ok("BaglantiyiSonlandir"));
            // After the disconnect the login is refused, and the error code's name appears in
            // Message.
            Assert.Contains("InposExt_PORT_ERROR", Message("KasiyerGiris"));
        }

        [Fact]
        public void SaleIsPaidInPartsAndCloses()
        {
            Open();
            Assert.True(Ok("SatisaBasla"));
            Assert.True(Ok("AddSale", Item(1250, 2000, 10)));
            Assert.True(Ok("AddSale", Item(300, 1000)));
            Assert.True(Ok("SonSatiriSil"));
            // The 3.00 line was deleted, leaving only the discounted 2250-cent line with nothing
            // paid yet.
            Assert.Equal("Satır: 1, Toplam: 22.50 TL, Ödenen: 0.00 TL, Kalan: 22.50 TL", Message("SatisDurumu"));
            // 1000 cents is short of 2250, so the sale stays open. The 12.50 that follows brings
            // the paid sum to 2250 and closes the sale.
            Assert.True(Ok("OdemeAl", new { PaymentType = "Nakit", PaymentAmount = 10m }));
            Assert.Contains("Satış: açık", Message("YazarkasaDurumu"));
            Assert.True(Ok("OdemeAl", new { PaymentType = "PosBankKred", PaymentAmount = 12.5m, AcquirerId = 1 }));
            Assert.Contains("Satış: yok", Message("YazarkasaDurumu"));
        }

        [Fact]
        public void SatisIptalCancelsTheOpenSale()
        {
            Open();
            Assert.True(Ok("SatisaBasla"));
            Assert.True(Ok("SatisIptal"));
            Assert.Contains("Satış: yok", Message("YazarkasaDurumu"));
        }

        [Fact]
        public void KisimGivesEightRatesAsFractions()
        {
            Open();
            JObject reply = Call("Kisim");
            Assert.Null((string)reply["errorMessage"]);
            // The sections must come back as 1 to 8 in order.
            Assert.Equal(Enumerable.Range(1, 8), reply["Sections"].Select(s => (int)s["SectionId"]));
            // Rates are expected as fractions, so 20 percent arrives as 0.2.
            Assert.Equal(0.2f, (float)reply["Sections"][0]["VatRate"]);
        }

        [Fact]
        public void ReportsWaitForTheSaleAndZClearsTheReceipts()
        {
            Open();
            Assert.True(Ok("SatisaBasla"));
            // Both reports are refused with a nonzero inposError while a sale is open.
            Assert.NotEqual(0, (int)Call("XRaporu")["inposError"]);
            Assert.NotEqual(0, (int)Call("ZRaporu")["inposError"]);
            Assert.True(Ok("AddSale", Item(500, 1000)));
            Assert.True(Ok("OdemeAl", new { PaymentType = "Nakit", PaymentAmount = 5m }));
            Assert.Equal(0, (int)Call("XRaporu")["inposError"]);
            // The paid sale left at least one receipt, and Z then resets the count to zero.
            Assert.DoesNotContain("Fiş sayısı: 0", Message("YazarkasaDurumu"));
            Assert.Equal(0, (int)Call("ZRaporu")["inposError"]);
            Assert.Contains("Fiş sayısı: 0", Message("YazarkasaDurumu"));
        }

        [Fact]
        public void UnblockEcrKeysFreesTheKeys()
        {
            Open();
            // The keys start blocked after Baglanti, and Open connects afresh, so the change can
            // be seen.
            Assert.Contains("Tuşlar: kilitli", Message("YazarkasaDurumu"));
            Assert.Equal(0, (int)Call("UnblockEcrKeys")["inposError"]);
            Assert.Contains("Tuşlar: açık", Message("YazarkasaDurumu"));
        }

        [Fact]
        public void RegisterRulesRefuseWrongCalls()
        {
            Open();
            // No sale has been started yet, so the item is refused.
            Assert.False(Ok("AddSale", Item(100, 1000)));
            Assert.True(Ok("SatisaBasla"));
            // Section 9 is outside the register's sections, and the detail's name shows in
            // Message.
            Assert.Contains("INVALID_SECTION", Message("AddSale", Item(100, 1000, 0, 9)));
            // Logout is refused while a sale is open.
            Assert.False(Ok("KasiyerCikis"));
            // An unknown payment type name is rejected with this text before any payment is made.
            Assert.StartsWith("Geçersiz ödeme tipi", Message("OdemeAl", new { PaymentType = "Çek", PaymentAmount = 1m }));
            Assert.True(Ok("SatisIptal"));
            // A host name in ListenIp makes Baglanti fail.
            Assert.False(Ok("Baglanti", new { SerialNumber = "AB123456", ListenIp = "yazarkasa", WaitSeconds = 5 }));
        }
    }
}
