/*
 * Runs a small HTTP endpoint that turns JSON POST requests into calls on a cash-register
 * integration and writes a JSON reply for each one. Start puts the listener on a thread-pool
 * thread that takes one request at a time and hands it to ProcessRequest. ProcessRequest checks
 * the API key and then picks an action from MethodName: the static InposExt calls, or calls on the
 * shared _entegrasyon session. That session is created only by a "Baglanti" request, so every
 * other method except the checks is refused until one has run. Log adds each message to a TextBox
 * and moves the append onto the UI thread when it is called from the worker.
 */
using Inpos;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace ExtTest.Net
{
    public class HttpServer
    {
        /// <summary>
        /// The prefixes are added in the constructor and nothing listens until Start; Stop closes
        /// the listener, so an instance cannot be started again afterwards.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        private readonly TextBox _logTextBox;
        private readonly string _apiKey;
        /// <summary>
        /// This is the session state shared by all requests. It stays null until a "Baglanti"
        /// request sets it, and each later "Baglanti" replaces it.
        /// </summary>
        public InposEntegrasyon _entegrasyon;

        /// <summary>
        /// Each prefix must use HttpListener prefix syntax, because Prefixes.Add throws on a bad
        /// one. The constructor only registers the prefixes and does not start listening.
        /// </summary>
        public HttpServer(string[] prefixes, TextBox logTextBox, string apiKey)
        {
            _logTextBox = logTextBox;
            _apiKey = apiKey;
            foreach (string prefix in prefixes)
            {
                _listener.Prefixes.Add(prefix);
            }
        }

        /// <summary>
        /// Gives an empty string when the library reports no error detail, so the messages in
        /// ProcessRequest then end with just a newline.
        /// </summary>
        public string ErrorDetailString()
        {
            InposExtErrorDetail detail = InposExt.ErrorDetail();
            if (detail == InposExtErrorDetail.InposExtErrorDetail_NONE)
                return "";
            // The detail is shown both as its number and as its enum name, such as "Hata Detayı: 3
            // (Name)".
            return $"Hata Detayı: {(int)detail} ({detail})";
        }

        /// <summary>
        /// The listener is started before the work item is queued, so IsListening is true on the
        /// first check of the loop. Requests run one after another on this single thread, so a slow
        /// device call holds up every request behind it.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            Log("Sunucu çalışıyor...");

            System.Threading.ThreadPool.QueueUserWorkItem((o) =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        // After Stop, the pending GetContext throws. The outer catch logs it, and
                        // the loop ends because IsListening is now false.
                        var context = _listener.GetContext();
                        try
                        {
                            // The inner catch keeps the loop running when request handling fails,
                            // so one bad request does not stop the server.
                            ProcessRequest(context);
                        }
                        catch (Exception ex)
                        {
                            Log($"Hata: {ex.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"Hata: {ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// Calling Stop wakes the blocked GetContext in the worker loop, so one extra "Hata" line
        /// can be logged before the stop message.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
            Log("Sunucu durduruldu.");
        }

        /// <summary>
        /// The response status comes from the branch taken: 200 with JSON for a valid key, 400 for
        /// a bad key or an empty body, 405 for any other method or path, and 500 when an exception
        /// reaches the outer catch. The finally block closes the output stream in every case.
        /// </summary>
        private void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/inposData")
                {

                    string requestBody;
                    // The body is decoded with the encoding the client declared and read in full,
                    // because the same string is parsed again by some of the cases below.
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    {
                        requestBody = reader.ReadToEnd();
                    }

                    // The body is parsed into RequestData first only to read the key and the
                    // method name. A body of "null" gives null and the 400 branch. Malformed JSON
                    // throws and gives the 500 branch.
                    RequestData requestData = JsonConvert.DeserializeObject<RequestData>(requestBody);
                    if (requestData != null && requestData.ApiKey == _apiKey)
                    {
                        ResponseData responseData = new ResponseData();
                        SectionDataResponseModel sectionDataResponseModel = new SectionDataResponseModel();
                        responseData.methodName = requestData.MethodName;

                        // Only "Baglanti" may run before a session exists. Every other name,
                        // including the direct InposExt report calls, gets the port-error reply.
                        if (_entegrasyon==null && requestData.MethodName != "Baglanti")
                        {
                            responseData.inposError = InposExtError.InposExt_PORT_ERROR;
                            responseData.errorMessage = "Entegrasyonu başlatınız.";
                            responseData.actionResult = InposEntegrasyon.ActionResult.ReturnError("Yazarkasa oturumu yok. Önce Bağlantı Testi çalıştırılmalı.");
                        }
                        else
                        {
                            switch (requestData.MethodName)
                            {
                                // The cases that call InposExt directly fill inposError and
                                // errorMessage with the status code even on success, and they
                                // leave actionResult null. The session cases fill only
                                // actionResult, so inposError keeps the enum's default value.
                                case "UnblockEcrKeys":
                                    InposExtError status = InposExt.UnblockEcrKeys();
                                    responseData.inposError = status;
                                    responseData.errorMessage = $"Hata: {(int)status} ({status})\n{ErrorDetailString()}";
                                    break;
                                case "ZRaporu":
                                    InposExtError zReportStatus = InposExt.ZReport();
                                    responseData.inposError = zReportStatus;
                                    responseData.errorMessage = $"Z raporu komutu gönderme başarısız. Hata: {(int)zReportStatus} ({zReportStatus})\n{ErrorDetailString()}";
                                    break;
                                case "Baglanti":
                                    // Each Baglanti replaces the previous integration object, whose
                                    // session is closed first.
                                    _entegrasyon?.Close();
                                    // When WaitSeconds is missing from the JSON, it comes through
                                    // as 0.
                                    _entegrasyon = new InposEntegrasyon(requestData.SerialNumber, requestData.ListenIp, requestData.WaitSeconds);
                                    responseData.actionResult = _entegrasyon.Initialize();
                                    break;
                                case "KasiyerGiris":
                                    responseData.actionResult = _entegrasyon.Login();
                                    break;
                                case "KasiyerCikis":
                                    responseData.actionResult = _entegrasyon.Logout();
                                    break;
                                case "SatisaBasla":
                                    responseData.actionResult = _entegrasyon.StartSale();
                                    break;
                                case "CihazSec":
                                    responseData.actionResult = _entegrasyon.SetActiveDevice();
                                    break;
                                case "YazarkasaDurumu":
                                    responseData.actionResult = _entegrasyon.GetYazarKasaState();
                                    break;
                                case "BaglantiyiSonlandir":
                                    // The session is closed, but the object stays in _entegrasyon,
                                    // so later requests still pass the guard above until a new
                                    // "Baglanti" replaces it.
                                    responseData.actionResult = _entegrasyon.Close();
                                    break;
                                case "SatisDurumu":
                                    responseData.actionResult = _entegrasyon.GetSaleState();
                                    break;
                                case "SatisIptal":
                                    responseData.actionResult = _entegrasyon.CancelSale();
                                    break;
                                case "SonSatiriSil":
                                    responseData.actionResult = _entegrasyon.DeleteLastItem();
                                    break;
                                case "XRaporu":
                                    InposExtError xReportStatus = InposExt.XReport();
                                    responseData.inposError = xReportStatus;
                                    responseData.errorMessage = $"X raporu komutu gönderildi. Hata: {(int)xReportStatus} ({xReportStatus})\n{ErrorDetailString()}";
                                    break;
                                case "AddSale":
                                    // The same body is parsed again into the sale model. A
                                    // negative or fractional number in an unsigned or integer
                                    // field makes the parse throw, which gives a 500 reply.
                                    var addSaleRequest = JsonConvert.DeserializeObject<AddSaleRequestModel>(requestBody);
                                    responseData.actionResult = _entegrasyon.AddSaleItem(addSaleRequest.ItemName, addSaleRequest.UnitPrice, addSaleRequest.Multiplier, addSaleRequest.DiscountRate, addSaleRequest.DiscountAmount, addSaleRequest.Section, addSaleRequest.Unit);
                                    break;
                                case "OdemeAl":
                                    try
                                    {
                                        // Debug log
                                        Log($"Gelen JSON: {(string.IsNullOrEmpty(_apiKey) ? requestBody : requestBody.Replace(_apiKey, "***"))}");

                                        // PaymentAmount becomes 0 when it is missing, and
                                        // AcquirerId becomes null.
                                        var endSaleRequest = JsonConvert.DeserializeObject<EndSaleModel>(requestBody);

                                        // Nullable değerleri kontrol et
                                        Log($"PaymentType: {endSaleRequest.PaymentType}");
                                        Log($"PaymentAmount: {endSaleRequest.PaymentAmount}");
                                        Log($"AcquirerId: {endSaleRequest.AcquirerId}");

                                        // PaymentType enum'a çevir
                                        PaymentType paymentType;
                                        // Enum.TryParse accepts member names, matching case, and
                                        // numeric strings. A number with no matching member still
                                        // parses. A null PaymentType returns false and gives the
                                        // error reply.
                                        if (!Enum.TryParse(endSaleRequest.PaymentType, out paymentType))
                                        {
                                            responseData.actionResult = InposEntegrasyon.ActionResult.ReturnError($"Geçersiz ödeme tipi: {endSaleRequest.PaymentType}");
                                            // This break leaves the switch, so AddPayment is
                                            // skipped and the error result is serialized as
                                            // normal.
                                            break;
                                        }
                                        if (endSaleRequest.AcquirerId != null)
                                        {
                                            // The cast does not check that the number matches a
                                            // defined Acquirer member.
                                            Acquirer acquirer = (Acquirer)endSaleRequest.AcquirerId;
                                            responseData.actionResult = _entegrasyon.AddPayment(paymentType, endSaleRequest.PaymentAmount, acquirer);
                                        }
                                        else
                                        {
                                            responseData.actionResult = _entegrasyon.AddPayment(paymentType, endSaleRequest.PaymentAmount, null);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log($"Hata Detayı: {ex.Message}");
                                        Log($"Tam Hata: {ex}");
                                        responseData.actionResult = InposEntegrasyon.ActionResult.ReturnError("Ödeme işleminde hata: " + ex.Message);
                                    }
                                    break;
                                case "Kisim":
                                    sectionDataResponseModel.methodName = "Kisim";
                                    var sections = new System.Collections.Generic.List<Section>();
                                    string sectionsError = null;
                                    // Sections 1 to 8 are read in order, and the loop stops at the
                                    // first failure. For example, if section 3 fails, Sections
                                    // holds entries 1 and 2 and errorMessage holds the reason.
                                    for (int sec = 1; sec <= 8; sec++)
                                    {
                                        var vatResult = _entegrasyon.GetSectionData(sec);
                                        if (!vatResult.Status)
                                        {
                                            sectionsError = vatResult.Message;
                                            break;
                                        }
                                        // The invariant culture makes "." the decimal point no
                                        // matter what the machine's locale is.
                                        if (!float.TryParse(vatResult.Message, System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out float vatPercent))
                                        {
                                            sectionsError = $"Kısım {sec} için sayısal olmayan yanıt: {vatResult.Message}";
                                            break;
                                        }
                                        // The percentage is stored as a fraction, so a device
                                        // reply of "18" becomes a VatRate of 0.18.
                                        sections.Add(new Section { SectionId = sec, VatRate = vatPercent / 100f });
                                    }
                                    sectionDataResponseModel.Sections = sections;
                                    sectionDataResponseModel.errorMessage = sectionsError;
                                    break;

                                default:
                                    // Only errorMessage is set here. actionResult stays null and
                                    // the HTTP status is still 200.
                                    responseData.errorMessage = "Bilinmeyen MethodName!";
                                    break;

                            }
                        }
                        // A "Kisim" request is answered with the section model; every other name
                        // gets ResponseData. The two JSON shapes have different fields.
                        byte[] buffer = Encoding.UTF8.GetBytes(requestData.MethodName=="Kisim"?JsonConvert.SerializeObject(sectionDataResponseModel):JsonConvert.SerializeObject(responseData));
                        context.Response.ContentType = "application/json";
                        // The length is the UTF-8 byte count, not the character count, because the
                        // Turkish characters in the messages take more than one byte each.
                        context.Response.ContentLength64 = buffer.Length;
                        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                        Log($"İstek işlendi: {context.Request.Url.AbsolutePath}");
                    }
                    else
                    {
                        // A wrong key and a null body get the same 400 reply, so the client cannot
                        // tell which one failed.
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        string responseString = "Geçersiz API anahtarı veya istek verisi!";
                        byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                        context.Response.ContentLength64 = buffer.Length;
                        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                        Log($"Geçersiz istek: {context.Request.Url.AbsolutePath}");
                    }
                }
                else
                {
                    // Any request that is not a POST to /inposData gets 405, including a POST to
                    // another path.
                    context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                    string responseString = "Geçersiz istek!";
                    byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                    context.Response.ContentLength64 = buffer.Length;
                    context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                    Log($"Geçersiz istek: {context.Request.Url.AbsolutePath}");
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                // The exception message is sent to the client and also written to the log.
                string responseString = "Hata oluştu!" + Environment.NewLine + ex.Message;
                byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                Log(responseString);
            }
            finally
            {               

                    // Closing the output stream finishes the response and sends it. Without this,
                    // the client would wait for data that never comes.
                    context.Response.OutputStream.Close();
            }
        }

        /// <summary>
        /// Invoke waits until the UI thread has appended the text, so the request thread cannot go
        /// on while the UI thread is busy.
        /// </summary>
        private void Log(string message)
        {
            if (_logTextBox.InvokeRequired)
            {
                _logTextBox.Invoke(new Action(() => _logTextBox.AppendText(message + Environment.NewLine)));
            }
            else
            {
                _logTextBox.AppendText(message + Environment.NewLine);
            }
        }

        public class PaymentRequestModel
        {
            public string ApiKey { get; set; }
            public string MethodName { get; set; }
            public string PaymentType { get; set; }
            public decimal PaymentAmount { get; set; }
            public string Acquirer { get; set; }
        }

        /// <summary>
        /// This holds the fields every request shares. SerialNumber, ListenIp and WaitSeconds are
        /// read only by "Baglanti".
        /// </summary>
        public class RequestData
        {
            public string ApiKey { get; set; }
            public string MethodName { get; set; }
            public string SerialNumber { get; set; }
            public string ListenIp { get; set; }
            public int WaitSeconds { get; set; }
        }

        /// <summary>
        /// This model is read only for "AddSale", from the same body as RequestData. Unit can be
        /// given in the JSON as a member name or as a number.
        /// </summary>
        public class AddSaleRequestModel
        {
            public string ApiKey { get; set; }
            public string MethodName { get; set; }
            public string SerialNumber { get; set; }
            public string ItemName { get; set; }
            public ulong UnitPrice { get; set; }
            public uint Multiplier { get; set; }
            public int DiscountRate { get; set; }
            public ulong DiscountAmount { get; set; }
            public byte Section { get; set; }
            public Unit Unit { get; set; }
        }

        /// <summary>
        /// This model is read only for "OdemeAl". PaymentType is kept as a string so that a bad
        /// value can be answered with a readable error instead of a failed parse.
        /// </summary>
        public class EndSaleModel
        {
            public string ApiKey { get; set; }
            public string MethodName { get; set; }
            public string PaymentType { get; set; }
            public decimal PaymentAmount { get; set; }
            public int? AcquirerId { get; set; }
        }

        /// <summary>
        /// Json.NET writes the property names as declared, so the client sees the lowercase keys.
        /// </summary>
        public class ResponseData
        {
            public InposExtError inposError { get; set; }
            public string errorMessage { get; set; }
            public string methodName { get; set; }
            public InposEntegrasyon.ActionResult actionResult { get; set; }
        }

        /// <summary>
        /// This is the reply shape used only for "Kisim". On failure it holds the sections read
        /// before the first error.
        /// </summary>
        public class SectionDataResponseModel
        {
            public string methodName { get; set; }
            public System.Collections.Generic.List<Section> Sections { get; set; }
            public string errorMessage { get; set; }

        }

        /// <summary>
        /// Each entry pairs a section number from 1 to 8 with its VAT rate as a fraction.
        /// </summary>
        public class Section
        {
            public int SectionId { get; set; }
            public float VatRate { get; set; }
        }

    }
}
