/*
 * Drives card-terminal transactions, reports, signature answers, cancellations and terminal
 * lookups against a REST service through HttpWebRequest, with JSON bodies handled by
 * Newtonsoft.Json and Basic credentials built from TillName and APIKey on each request. Two styles
 * sit side by side: DoSelfServicePACTransactionAsync posts a transaction and awaits
 * PollTransactionLocation, returning the outcome directly, while PostTransaction, FetchReport,
 * SetSignature and CancelTransaction hand work to BackgroundWorker pairs that report back through
 * events. Each start request stores the server's reply in currentTransaction, whose location is
 * the URL that is later polled, cancelled or sent a signature answer. That field and the
 * bInTransaction, bInReport and awaitingTransactionTask flags are the state the paths share. A
 * worker start must complete before its polling worker runs, because the completion handler sets
 * the flag the polling loop runs on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SeldaVex;

namespace CalmeTro
{
    /// <summary>
    /// One instance holds a single current transaction or report in its fields, so a new start of
    /// either kind replaces the state that the other paths read.
    /// </summary>
    class psConnectCloudAPI
    {
        /// <summary>
        /// Sent unchanged as the Software-House-Id header on every request this class makes.
        /// </summary>
        const string softwareHouseId = "SB485B38";
        /// <summary>
        /// Failure limit for both polling loops. PollTransactionLocation gives up when its count
        /// passes the limit, on the 61st failed poll. statusPolling_DoWork gives up when its count
        /// reaches the limit, on the 60th, and some HTTP statuses there add the whole limit at
        /// once.
        /// </summary>
        const int MAXPOLLFAIL = 60;
        /// <summary>
        /// True only while DoSelfServicePACTransactionAsync is running; IsBusy reads it so the
        /// awaitable path and the worker paths can see each other.
        /// </summary>
        bool awaitingTransactionTask = false;
        /// <summary>
        /// Last exception caught by MakeAPIRequestAsync; PollTransactionLocation clears it at the
        /// start and quotes its message when it gives up.
        /// </summary>
        Exception lastApiException = null;
        AvailableTerminals availableTerminals;
        /// <summary>
        /// Reply to the most recent transaction or report start. Its location is the URL used by
        /// both polling loops, the cancel request and the signature request, so a new start of
        /// either kind redirects all of them.
        /// </summary>
        RequestResponse currentTransaction;
        /// <summary>
        /// Set from the start worker's outcome. statusPolling_DoWork loops while it is true and
        /// clears it when a result or a fatal error arrives; CancelTransaction does nothing while
        /// it is false.
        /// </summary>
        public bool bInTransaction = false;
        /// <summary>
        /// Set true just before reportStatusPolling starts, because that loop runs only while it is
        /// true.
        /// </summary>
        public bool bInReport = false;
        /// <summary>
        /// True only while UpdateTerminalsList runs; each of its return paths clears it.
        /// </summary>
        public bool bUpdatingTerminals = false;
        /// <summary>
        /// TillName and APIKey form the Basic credentials and InstallerId is sent as the
        /// Installer-Id header; all three are read when each request is built, so a change applies
        /// from the next request.
        /// </summary>
        public string TillName { get; set; }
        public string APIKey { get; set; }
        public string InstallerId { get; set; }
        public bool PromptCashBackOnTimeout { get; set; }
        /// <summary>
        /// Carries TransactionResultArgs. The start worker raises it from its pool thread on
        /// failure, statusPolling's completion handler raises it with the final outcome, and
        /// PostTransaction raises it on the caller's thread when refusing a second start.
        /// </summary>
        public event EventHandler OnTransactionResult;
        /// <summary>
        /// Raised from the polling worker thread on every pending poll with the full notification
        /// list, whether or not the list changed.
        /// </summary>
        public event EventHandler OnTransactionStateUpdated;
        /// <summary>
        /// Raised from the polling worker thread on each pending poll whose first notification is
        /// SIGNATURE_VERIFICATION; answer with SetSignature.
        /// </summary>
        public event EventHandler OnSignatureRequired;
        /// <summary>
        /// Used for both worker-path receipts and report lines; the ReceiptEventArgs sent has
        /// nTargetPrinter set to tell the receipt printer from the report printer.
        /// </summary>
        public event EventHandler OnPrinterData;
        public event EventHandler ReportComplete;
        /// <summary>
        /// Reports failures of cancel, signature and terminal-status requests, with bShowOnScreen
        /// chosen per case.
        /// </summary>
        public event EventHandler OnError;
        public event EventHandler UpdatePDQList;
        /// <summary>
        /// Raised only by PollTransactionLocation, at most once per transaction for each receipt
        /// kind.
        /// </summary>
        public event EventHandler<ReceiptEventArgs> WebSocketCustomerReceipt;
        public event EventHandler<ReceiptEventArgs> WebSocketMerchantReceipt;
        /// <summary>
        /// Raised only by PollTransactionLocation, once per newly seen display notification.
        /// </summary>
        public event EventHandler<DisplayEvent> WebSocketDisplayEvent;
        /// <summary>
        /// Carries log text; it can be raised from worker threads and from the continuations of the
        /// async path, so handlers that touch UI must marshal.
        /// </summary>
        public event EventHandler<string> PsApiLog;

        /// <summary>
        /// Used only when serializing outgoing bodies; the StringEnumConverter writes enum members
        /// as their names instead of numbers.
        /// </summary>
        Newtonsoft.Json.JsonConverter[] sendingConverters;
        /// <summary>
        /// Settings for parsing replies everywhere except reportStatusPolling_DoWork: unknown JSON
        /// members are ignored and null values are skipped.
        /// </summary>
        Newtonsoft.Json.JsonSerializerSettings serialiserSettings;
        const string szNotJsonMsg="Not valid json response";


        /// <summary>
        /// Forwards text to PsApiLog subscribers on whatever thread is running; with no subscribers
        /// the text is dropped.
        /// </summary>
        void log(string msg)
        {
            PsApiLog?.Invoke(this, msg);
        }
        /// <summary>
        /// Subdomain of connect.seltelix.cloud. An empty value builds an invalid host.
        /// </summary>
        public string hostName = "";

        /// <summary>
        /// ContentType and Accept headers shared by every request; the Accept value selects the
        /// version-2 JSON media type.
        /// </summary>
        private string strContentType = "application/json";
        private string strAccept = "application/connect.v2+json";
        /// <summary>
        /// Timeout in milliseconds for the worker-based and synchronous requests;
        /// MakeAPIRequestAsync uses its own 5 s per attempt instead.
        /// </summary>
        private int requestTimeout = 30000;

        /// <summary>
        /// Milliseconds between polls in both polling loops, also the pause between retries in
        /// MakeAPIRequestAsync and the extra sleep after a failed worker poll, so changing it
        /// changes all of these.
        /// </summary>
        public int POLLTIME = 500;
        /// <summary>
        /// Tid of the terminal behind the last worker-path transaction or report start; used as
        /// fromTID on worker-path receipts and report lines. The async path does not update it.
        /// </summary>
        private string lastTid = "";
        /// <summary>
        /// Last receipt lines raised for each kind. The worker poll compares new receipts against
        /// these to skip repeats, and the async path overwrites them too; nothing here clears them
        /// between transactions.
        /// </summary>
        IList<ReceiptLine> LastMerchantReceipt = new List<ReceiptLine>();
        IList<ReceiptLine> LastCustomerReceipt = new List<ReceiptLine>();
        StringEnumConverter enumConv = new StringEnumConverter();
        /// <summary>
        /// Each worker runs one kind of job. BackgroundWorker.RunWorkerAsync throws
        /// InvalidOperationException on a worker that is still busy, which is why several callers
        /// check IsBusy first.
        /// </summary>
        BackgroundWorker statusPolling = new BackgroundWorker();
        BackgroundWorker reportStatusPolling = new BackgroundWorker();
        BackgroundWorker requestTransactionStart = new BackgroundWorker();
        BackgroundWorker requestReportStart = new BackgroundWorker();
        BackgroundWorker requestSignatureStart = new BackgroundWorker();
        BackgroundWorker requestTransactionCancel = new BackgroundWorker();

        public psConnectCloudAPI()
        {
            // Enum values in outgoing JSON are written by name through this converter.
            sendingConverters = new Newtonsoft.Json.JsonConverter[] { enumConv };

            serialiserSettings = new JsonSerializerSettings();
            // Replies may carry fields the model types lack; Ignore stops those fields from
            // failing the parse.
            serialiserSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
            serialiserSettings.NullValueHandling = NullValueHandling.Ignore;

			// Handlers are attached once here. RunWorkerCompleted runs on the synchronization
			// context of the thread that called RunWorkerAsync, so a start from a Windows Forms UI
			// thread completes there, while DoWork and any events raised inside it run on a pool
			// thread.
			statusPolling.DoWork += new DoWorkEventHandler(statusPolling_DoWork);
			statusPolling.RunWorkerCompleted += new RunWorkerCompletedEventHandler(statusPolling_RunWorkerCompleted);

            reportStatusPolling.DoWork += new DoWorkEventHandler(reportStatusPolling_DoWork);
            reportStatusPolling.RunWorkerCompleted += new RunWorkerCompletedEventHandler(reportStatusPolling_RunWorkerCompleted);

			requestTransactionStart.DoWork += new DoWorkEventHandler(requestTransactionStart_DoWork);
			requestTransactionStart.RunWorkerCompleted += new RunWorkerCompletedEventHandler(requestTransactionStart_RunWorkerCompleted);

			requestReportStart.DoWork += new DoWorkEventHandler(requestReportStart_DoWork);
			requestReportStart.RunWorkerCompleted += new RunWorkerCompletedEventHandler(requestReportStart_RunWorkerCompleted);

			requestSignatureStart.DoWork += new DoWorkEventHandler(requestSignatureStart_DoWork);
			requestSignatureStart.RunWorkerCompleted += new RunWorkerCompletedEventHandler(requestSignatureStart_RunWorkerCompleted);

			requestTransactionCancel.DoWork += new DoWorkEventHandler(requestTransactionCancel_DoWork);
			requestTransactionCancel.RunWorkerCompleted += new RunWorkerCompletedEventHandler(requestTransactionCancel_RunWorkerCompleted);
        }
        #region SelfServiceTransactionsAPIAsync
        /// <summary>
        /// Runs one transaction end to end without the worker events. It rejects the call at once
        /// if IsBusy, posts the request, stores the reply in currentTransaction and awaits
        /// PollTransactionLocation on the returned location. Results and failures come back only as
        /// the returned TransactionResultArgs, and OnTransactionResult is not raised. Display,
        /// receipt and log events fire during the await.
        /// </summary>
        public async Task<TransactionResultArgs> DoSelfServicePACTransactionAsync(TransactionRequest transaction, Terminal targetTerminal)
        {
            if (IsBusy()){
                return TransactionResultArgs.ErrorResult("Busy", "Terminal is Busy");
            }
            // Set before the first await so IsBusy reports busy while the POST is still in flight;
            // each return path below clears it.
            awaitingTransactionTask = true;
            // For a terminal location L, the request goes to L/transactions.
            string location = targetTerminal.location + "/transactions";

            string postData = JsonConvert.SerializeObject(transaction, sendingConverters);
            // MakeAPIRequestAsync catches network and HTTP errors itself and reports them through
            // the status code and body, with code 0 when no HTTP reply came.
            PSApiWebRequestResult transactionStartResponse = await MakeAPIRequestAsync(location, "POST", postData);
            if (!transactionStartResponse.GoodResult())
            {
                awaitingTransactionTask = false;
                return ApiErrorToResult(transactionStartResponse);
            }
            try
            {
                // The reply's location becomes the URL polled next and, inside the poll, the base
                // for the signature refusal.
                currentTransaction = JsonConvert.DeserializeObject<RequestResponse>(transactionStartResponse.Body, serialiserSettings);
                log("Polling Transaction " + currentTransaction.requestId);
                
            }
            catch(Newtonsoft.Json.JsonReaderException)
            {
                awaitingTransactionTask = false;
                return TransactionResultArgs.ErrorResult(szNotJsonMsg, transactionStartResponse.Body);
                
            }
            // The tid is only copied into the result and the receipts; polling uses the location
            // alone.
            TransactionResultArgs result= await PollTransactionLocation(currentTransaction.location, targetTerminal.tid);
            awaitingTransactionTask = false;
            return result;

        }
        #endregion
        /// <summary>
        /// Turns a failed start request into an error result. A body is read as an ErrorResponse,
        /// and the loop keeps the last key with its values joined by commas: messages
        /// {"amount":["too low","bad"]} gives title "amount" and text "too low,bad". A body that is
        /// not JSON comes back whole under the not-JSON title. With no body, a non-zero code gives
        /// a title such as "StatusCode 404", and 0 gives "Connection Error".
        /// </summary>
        TransactionResultArgs ApiErrorToResult(PSApiWebRequestResult response)
        {
            string errormsg = "";
            string errortitle = "";
			if (!string.IsNullOrEmpty(response.Body))
			{
                try { 
				ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(response.Body, serialiserSettings);
				
				foreach (System.Collections.Generic.KeyValuePair<string, IList<string>> x in res.messages)
				{
					errortitle = x.Key;
					errormsg = string.Join(",", x.Value.ToArray());
				}
				return TransactionResultArgs.ErrorResult(errortitle, errormsg);
                }
                catch (JsonException)//Error response is not expected format.... 
                {
                    return TransactionResultArgs.ErrorResult(szNotJsonMsg, response.Body);
                }
		    }
		    else
		    {
                if (response.StatusCode > 0) //we got a http error
                {
                    return TransactionResultArgs.ErrorResult(string.Format("StatusCode {0}", response.StatusCode), "Failed to connect");                  
                }
                return TransactionResultArgs.ErrorResult("Connection Error", "Failed to connect");
		    }
        }
        /// <summary>
        /// Polls the transaction URL until a finished result, an error, or too many failures.
        /// Display events fire only for notifications not seen before. Each receipt kind is raised
        /// once, on the first good poll in which it is present.
        /// </summary>
        async Task<TransactionResultArgs> PollTransactionLocation(string locationUrl, string tid)
        {
            // The loop runs until the result holds either a final state or an error, or until a
            // break.
            TransactionResultArgs result = new TransactionResultArgs();
            Transaction currentTransactionState;
            // A good poll never resets this, so it counts failures over the whole transaction
            // rather than in a row.
            int failCount = 0;
            // Cleared so that a timeout message quotes only an exception raised during this poll.
            this.lastApiException = null;
            result.transactionResult = null;
            result.error = null;
            result.tid = tid;
            // Number of notifications already handled; only entries past this count are shown.
            int notificationsCount = 0;
            // These flags are local to the call, so a later transaction can raise the same receipt
            // text again, unlike the worker path, which compares against LastMerchantReceipt and
            // LastCustomerReceipt.
            bool customerReceiptPrinted = false;
            bool merchantReceiptPrinted = false;

            while (result.transactionResult == null && result.error == null)
            {
                try
                {
                    // The wait comes before each request, so the first poll happens POLLTIME (500
                    // ms by default) after the start reply.
                    await Task.Delay(POLLTIME);
                    PSApiWebRequestResult transactionPollResponse = await MakeAPIRequestAsync(locationUrl, "GET");

                    if (transactionPollResponse.GoodResult())
                    {
                        // A body that is not JSON raises JsonReaderException, which is caught
                        // below as one failed poll; other exception types are not caught in this
                        // method and leave it.
                        currentTransactionState = JsonConvert.DeserializeObject<Transaction>(transactionPollResponse.Body, serialiserSettings);
                        if (currentTransactionState.notifications != null && currentTransactionState.notifications.Count > notificationsCount)
                        {
                            // Reversing and then skipping the handled count picks out the unseen
                            // entries when the server adds new ones at the front. For example,
                            // [B,A] on one poll and [C,B,A] on the next reverse to [A,B] and
                            // [A,B,C]; skipping 2 on the second poll leaves only C.
                            Notifications[] newNotifications = currentTransactionState.notifications.Reverse().Skip(notificationsCount).ToArray();
                            // The count is updated before the entries are handled, so the pauses
                            // and the signature PUT inside the loop cannot make the same entries
                            // repeat on the next poll.
                            notificationsCount = currentTransactionState.notifications.Count;
                            foreach (Notifications notification in newNotifications)
                            {
                                log(Enum.GetName(typeof(Notifications), notification));
                                switch (notification)
                                {
                                    case Notifications.APPROVED:
                                    case Notifications.CONNECTING:
                                    case Notifications.CONNECTION_MADE:
                                    case Notifications.DECLINED:
                                    case Notifications.DECLINED_BY_CARD:
                                    case Notifications.INSERT_CARD:
                                    case Notifications.PIN_ENTRY:
                                    case Notifications.PLEASE_WAIT:
                                    case Notifications.PRESENT_CARD:
                                    case Notifications.PRESENT_ONLY_ONE_CARD:
                                    case Notifications.PROCESSING_ERROR:
                                    case Notifications.REMOVE_CARD:
                                    case Notifications.RETRYING:
                                    case Notifications.RE_PRESENT_CARD:
                                    case Notifications.TRANSACTION_FINISHED:
                                    case Notifications.TRANSACTION_STARTED:

                                        // The text comes from the whole poll, not from each
                                        // notification, so every display event from one poll
                                        // carries the same userMessage; blank text is sent as "".
                                        string userMsg = "";
                                        if (!string.IsNullOrWhiteSpace(currentTransactionState.userMessage))
                                        {
                                            userMsg = currentTransactionState.userMessage;
                                        }

                                        WebSocketDisplayEvent?.Invoke(this, new DisplayEvent(notification, userMsg));
                                        //small delay to give user chance to read display
                                        if (newNotifications.Count() > 0) {
                                            await Task.Delay(100);
                                        }

                                        continue;

                                    // Values the enum does not name are logged with the whole body
                                    // so the reply can be inspected.
                                    case Notifications.UNDEFINED:
                                        log("Message contains new or undocumented Notification type !");
                                        log(transactionPollResponse.Body);
                                        continue;

                                    // Following the logged rule that self service cannot take
                                    // signatures, the code refuses at once by PUTting accepted =
                                    // false to currentTransaction.location/signature; the reply is
                                    // not read, and the outcome arrives through later polls.
                                    case Notifications.SIGNATURE_VERIFICATION:
                                        log("Self service cannot do signature");
                                        SignatureState sigAction = new SignatureState();
                                        sigAction.accepted = false;
                                        string location = currentTransaction.location + "/signature";

                                        string postData = JsonConvert.SerializeObject(sigAction, sendingConverters);
                                        await MakeAPIRequestAsync(location, "PUT", postData);
                                        continue;

                                    default:
                                        continue;
                                }
                            }
                        }
                        // Receipts are checked on every good poll, even before
                        // TRANSACTION_FINISHED appears, so a receipt may be raised while the
                        // transaction is still running.
                        if (customerReceiptPrinted == false)
                        {
                            if (currentTransactionState?.receiptLines?.CUSTOMER != null)
                            {
                                ReceiptEventArgs receipt = new ReceiptEventArgs();
                                receipt.fromTID = tid;
                                // Both receipt kinds target the receipt printer; unlike the worker
                                // path, receiptType is not set here.
                                receipt.nTargetPrinter = (int)WebSocketEFTListener.PrinterTarget.RECEIPTPRINTER;
                                receipt.lines = currentTransactionState.receiptLines.CUSTOMER;
                                WebSocketCustomerReceipt?.Invoke(this, receipt);
                                // Updates the shared last-receipt field that the worker path
                                // compares against.
                                LastCustomerReceipt = currentTransactionState.receiptLines.CUSTOMER;
                                customerReceiptPrinted = true;
                                await Task.Delay(100);
                            }
                        }

                        if (merchantReceiptPrinted == false)
                        {
                            if (currentTransactionState?.receiptLines?.MERCHANT != null)
                            {
                                ReceiptEventArgs receipt = new ReceiptEventArgs();
                                receipt.fromTID = tid;
                                receipt.nTargetPrinter = (int)WebSocketEFTListener.PrinterTarget.RECEIPTPRINTER;
                                receipt.lines = currentTransactionState.receiptLines.MERCHANT;
                                WebSocketMerchantReceipt?.Invoke(this, receipt);
                                LastMerchantReceipt = currentTransactionState.receiptLines.MERCHANT;
                                merchantReceiptPrinted = true;
                                await Task.Delay(100);
                            }
                        }

                        // A response without notifications has not finished.
                        if (currentTransactionState.notifications?.Contains(Notifications.TRANSACTION_FINISHED) == true)
                        {
                            // SUCCESSFUL ends with only the final state set. Any other result also
                            // sets error, so a caller can test error to spot a non-successful end
                            // while still reading the full state.
                            if (currentTransactionState.transactionResult == TransactionResult.SUCCESSFUL)
                            {
                                log("TransactionResult.SUCCESSFUL");
                                result.transactionResult= currentTransactionState;
                                break;
                            }
                            else
                            {
                                log(string.Format("TransactionResult.{0}", Enum.GetName(typeof(TransactionResult), currentTransactionState.transactionResult)));
                                result.transactionResult = currentTransactionState;
                                result.error = new ErrorDetails();
                                result.error.bShowOnScreen = false;
                                // The first entry is the result's enum name and the second is the
                                // terminal's user message; bShowOnScreen is false, so display is
                                // left to the caller.
                                result.error.ErrorMessage = new string[] { currentTransactionState.transactionResult.ToString(), result.transactionResult.userMessage };
                                if (currentTransactionState.transactionResult == TransactionResult.UNDEFINED)
                                {
                                    log("TransactionResult UNDEFINED!");
                                    log(transactionPollResponse.Body);
                                }
                                break;//Not Transaction Successful...
                            }
                        }
                    }
                    else
                    {
                        // A bad result here may already stand for up to three attempts inside
                        // MakeAPIRequestAsync.
                        failCount++;
                    }
                }
                catch (JsonReaderException)
                {
                    failCount++;
                }
                // The check is >, so the 61st failed poll ends the loop. That takes at least 61 ×
                // 500 ms, about 30 s, and longer when requests wait out their 5 s timeouts.
                if (failCount > MAXPOLLFAIL)
                {
                    // The exception message is used when there is one; otherwise a fixed retry
                    // text is used.
                    if (lastApiException==null || string.IsNullOrWhiteSpace(lastApiException.Message)) {
                        result = TransactionResultArgs.TimeoutErrorResult("Lost Connection during transaction", "TIMEOUT HIT MAX RETRYS");
                    }
                    else { 
                    result = TransactionResultArgs.TimeoutErrorResult("Lost Connection during transaction", lastApiException?.Message);
                    }
                    break;
                }
            }
            // Cleared here as well as in the caller, so the flag is already false when this method
            // returns.
            awaitingTransactionTask = false; //we are done
            return result;
        }

    #region AsyncWebRequest
    /// <summary>
    /// Sends one request with up to three attempts: the loop runs while trys &lt;= 2 and trys goes
    /// up at the start of each attempt, which allows attempts 1, 2 and 3. Transient network
    /// failures and 404 or 500 replies are retried, and any other HTTP error status counts as an
    /// answer that ends the loop. It returns the last status code and body it saw.
    /// </summary>
    async Task<PSApiWebRequestResult> MakeAPIRequestAsync(string url, string method = "GET", string sendData = null)
    {
        int code = 0;
        string responseBody = "";
        int trys = 0;
        int maxTrys = 2;
        bool worked = false;
        while (!worked && trys <= maxTrys)
        {
            try
            {
                trys++;

                        HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                        // 5 s per attempt, against the 30 s requestTimeout of the worker-based
                        // requests.
                        request.Timeout = 5000;
                        request.Method = method;
                        request.ContentType = strContentType;
                        // The credentials are TillName:APIKey in UTF-8, Base64-encoded: till "T1"
                        // and key "K" give "basic VDE6Sw==".
                        request.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
                        request.Headers.Add("Installer-Id", InstallerId);
                        request.Headers.Add("Software-House-Id", softwareHouseId);
                        request.Accept = strAccept;

                        // A body is written only when sendData is non-empty, so GET requests carry
                        // none.
                        if (!string.IsNullOrEmpty(sendData)) { 
                            byte[] byteArray = Encoding.UTF8.GetBytes(sendData);
                            if (byteArray.Length > 0)
                            {
                                request.ContentLength = byteArray.Length;
                                using (Stream dataStream = request.GetRequestStream())
                                {
                                    dataStream.Write(byteArray, 0, byteArray.Length);
                                    dataStream.Flush();
                                }
                            }
                        }
                        // GetResponseAsync throws WebException for error statuses, so only success
                        // replies reach this block.
                        using (HttpWebResponse response = (HttpWebResponse)(await request.GetResponseAsync()))
                        {
                            code = (int)response.StatusCode;
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                using (StreamReader sr = new StreamReader(responseStream))
                                {
                                    responseBody = await sr.ReadToEndAsync();
                                }
                            }
                        }
                        worked = true;
                    }
                   catch (WebException webEx)
                   {
                        // Stored for PollTransactionLocation's timeout message.
                        this.lastApiException = webEx;
                        // These statuses mean no usable HTTP reply arrived, so the attempt is
                        // retried and the logged status name records why.
                        if ((webEx.Status == WebExceptionStatus.ConnectFailure) ||
                        (webEx.Status == WebExceptionStatus.ReceiveFailure) ||
                        (webEx.Status == WebExceptionStatus.SendFailure) ||
                        (webEx.Status == WebExceptionStatus.NameResolutionFailure)||
                        (webEx.Status == WebExceptionStatus.Timeout)||
                        (webEx.Status == WebExceptionStatus.ConnectionClosed))
                       {
                        if (trys != maxTrys) { await Task.Delay(POLLTIME); }
                        log((Enum.GetName(typeof(WebExceptionStatus), webEx.Status)) + " " + webEx.Message);
                           continue;
                       }
                       // Any other status, such as ProtocolError, may carry an HTTP reply, which
                       // is read below.
                       worked = false;  //other errors we should fall out and return..
                       if (webEx.Response != null)
                       {
                            HttpWebResponse response = (HttpWebResponse)(webEx.Response);
                            // The code comes from the error reply, so a caller sees values such as
                            // 400 or 422 instead of 0.
                            code = (int)response.StatusCode;
                            log(String.Format("API STATUSCODE{0}" ,code));
                            try
                            {
                                using (Stream responseStream = response.GetResponseStream())
                                {
                                    using (StreamReader sr = new StreamReader(responseStream))
                                    {
                                        responseBody = await sr.ReadToEndAsync();
                                        log(responseBody);
                                    }
                                }
                                // 404 and 500 are retried. Any other status, such as 400, 401 or
                                // 422, ends the loop with its body so that ApiErrorToResult can
                                // parse it.
                                switch (response.StatusCode)
                                {//we got a http error 

                                    case HttpStatusCode.NotFound:
                                    case HttpStatusCode.InternalServerError:
                                        if (trys != maxTrys) { await Task.Delay(POLLTIME); }
                                        break;

                                    default:
                                        worked = true;
                                        break;
                                }
                            }
                            catch (Exception)
                            {
                                // If the error body cannot be read, the attempt counts as failed
                                // and is retried.
                                if (trys != maxTrys) { await Task.Delay(POLLTIME); }
                            }
                        }
                       
                    
                }

            catch (Exception e)
            {
                // Any other exception resets the code to 0, so an earlier attempt's status is not
                // reported as this failure.
                this.lastApiException = e;
                log(e.Message);
                code = 0;
                if (trys != maxTrys) { await Task.Delay(POLLTIME); }
            }
        }
            return new PSApiWebRequestResult(code, responseBody);
        }
        #endregion

        /// <summary>
        /// Counts both polling workers and the async flag. The start, report-start, signature and
        /// cancel workers are not part of this check.
        /// </summary>
        public bool IsBusy()
        {
            bool bIsBusy = false;
            //other bits of code outside the class might want to check if actions are in progress
            if (reportStatusPolling?.IsBusy == true)
            { bIsBusy = true; }
			if (statusPolling?.IsBusy == true)
			{ bIsBusy = true; }
            if (awaitingTransactionTask)
            { bIsBusy = true; }
            return bIsBusy;
        }

        #region reportStatusPolling
        /// <summary>
        /// Polls currentTransaction.location, set by requestReportStart_DoWork, until reportResult
        /// is anything but UNDEFINED, then clears bInReport and hands the report lines on as
        /// e.Result. An HTTP error status with a body ends polling with an ErrorResponse-based
        /// error, and other failures end it with the exception message.
        /// </summary>
        private void reportStatusPolling_DoWork(object sender, DoWorkEventArgs e)
        {
            while (bInReport)
            {
                string responseBody = "";
                string location = currentTransaction.location;//for cancel/signature

                try
                {

                    // This is a blocking request, run on the worker thread, with the 30 s
                    // requestTimeout.
                    HttpWebRequest httpReq = (HttpWebRequest)(WebRequest.Create(location));
                    httpReq.Timeout = this.requestTimeout;
                    httpReq.Method = "GET";
                    httpReq.ContentType = strContentType;
                    httpReq.Accept = strAccept;
                    httpReq.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
                    httpReq.Headers.Add("Installer-Id", InstallerId);
                    httpReq.Headers.Add("Software-House-Id", softwareHouseId);
                    WebResponse response = httpReq.GetResponse();
                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    responseBody = sr.ReadToEnd();
                    sr.Close();
                    response.Close();
                    // Parsed with Json.NET defaults rather than serialiserSettings.
                    ReportResponse report = JsonConvert.DeserializeObject<ReportResponse>(responseBody);
                    // UNDEFINED means the report is still running.
                    if(report.reportResult != ReportResult.UNDEFINED)
                    {//end the polling
                        bInReport = false;
                        ReportResultEventArgs ReportEvent = new ReportResultEventArgs();
                        ReportEvent.result = report.reportResult;
                        ReportEvent.reportLines = report.reportLines;
                        e.Result = ReportEvent;
                    }
                    // The sleep comes after each poll, so the first poll goes out immediately,
                    // unlike statusPolling, which waits first.
                    Thread.Sleep(POLLTIME);
                }
                catch (System.Net.WebException webEx)
                {
                    if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                    {
                        var resp = (HttpWebResponse)webEx.Response;
                        Stream ECRStream = resp.GetResponseStream();
                        StreamReader sr = new StreamReader(ECRStream);
                        string message = sr.ReadToEnd();
                        ReportResultEventArgs failureMessage = new ReportResultEventArgs();
                        failureMessage.error = new ErrorDetails();//details of any failures
                        try
                        {
                            ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(message, serialiserSettings);
                            // When there are several message keys, the last one wins.
                            foreach (System.Collections.Generic.KeyValuePair<string, IList<string>> x in res.messages)
                            {
                                failureMessage.error.title = x.Key;
                                failureMessage.error.ErrorMessage = x.Value.ToArray();
                            }
                        }
                        catch (JsonException)//Error response is not expected format.... 
                        {
                            failureMessage.error.ErrorMessage = new string[] { webEx.Message };
                        }
                        e.Result = failureMessage;
                        sr.Dispose();
                        ECRStream.Dispose();
                        bInReport = false;
                        break;
                    }
                    else
                    {
                        ReportResultEventArgs failureMessage = new ReportResultEventArgs();
                        failureMessage.error = new ErrorDetails();//details of any failures
                        failureMessage.error.ErrorMessage = new string[] { webEx.Message };
                        e.Result = failureMessage;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    ReportResultEventArgs failureMessage = new ReportResultEventArgs();
                    failureMessage.error = new ErrorDetails();//details of any failures
                    failureMessage.error.ErrorMessage = new string[] { ex.Message };
                    e.Result = failureMessage;
                    log(ex.Message);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs on the thread that started the report poll. Report lines go to OnPrinterData aimed
        /// at the report printer and tagged with lastTid; ReportComplete then fires with the same
        /// args whether they carry lines or an error. A null result, when the loop ended without
        /// setting one, raises nothing.
        /// </summary>
        private void reportStatusPolling_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result == null)
            {//you would expect at least an empty result.
                return;
            }

            ReportResultEventArgs result = (ReportResultEventArgs)e.Result;
            if (OnPrinterData != null && result.reportLines!=null)
            {
                ReceiptEventArgs reportEvent = new ReceiptEventArgs();
                reportEvent.lines = result.reportLines;
                reportEvent.nTargetPrinter = (int)WebSocketEFTListener.PrinterTarget.REPORTPRINTER;
                reportEvent.fromTID = lastTid;
                OnPrinterData(this, reportEvent);
            }

            if (ReportComplete != null)
            {
                ReportComplete(this, result);
            }
        }
        #endregion reportStatusPolling

        #region statusPolling
        /// <summary>
        /// Worker-path transaction poll. Each cycle waits POLLTIME, fetches
        /// currentTransaction.location, prints any receipt that differs from the last one raised,
        /// reports progress while the result is UNDEFINED, and stops with the final Transaction in
        /// e.Result once the result is anything else. Failures are counted and end the loop with an
        /// error result when the count reaches MAXPOLLFAIL; an unexpected exception ends it at
        /// once.
        /// </summary>
        private void statusPolling_DoWork(object sender, DoWorkEventArgs e)
        {
            // Relies on currentTransaction set by the start worker; the completion handler starts
            // this worker only after a good start.
            log("Polling Transaction " + currentTransaction.requestId);
            int failCount = 0;
            while (bInTransaction)
            {
                Thread.Sleep(POLLTIME);
                string responseBody = "";
                // The location is read again on every cycle, so a new start while this loop runs
                // changes the URL it polls.
                string location = currentTransaction.location;//for cancel/signature

                try
                {

                    HttpWebRequest httpReq = (HttpWebRequest)(WebRequest.Create(location));
                    httpReq.Timeout = requestTimeout;
                    httpReq.Method = "GET";
                    httpReq.ContentType = strContentType;
                    httpReq.Accept = strAccept;
                    httpReq.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
                    httpReq.Headers.Add("Installer-Id", InstallerId);
                    httpReq.Headers.Add("Software-House-Id", softwareHouseId);
                    WebResponse response = httpReq.GetResponse();
                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    responseBody = sr.ReadToEnd();
                    sr.Close();
                    response.Close();
                    Transaction transactionResult = JsonConvert.DeserializeObject<Transaction>(responseBody, serialiserSettings);

                    // Receipts are compared and raised only when OnPrinterData has handlers;
                    // without them the last-receipt fields stay as they were.
                    if (transactionResult.receiptLines != null && OnPrinterData != null)
                    {
                        if (transactionResult.receiptLines.MERCHANT != null)
                        {
                            bool newMerchant = false;
                            if (LastMerchantReceipt.Count != transactionResult.receiptLines.MERCHANT.Count) { newMerchant = true; }
                            if (newMerchant == false)
                            {
                                for (int x = 0; x < LastMerchantReceipt.Count && newMerchant == false; x++)
                                {
                                    if (string.Equals(LastMerchantReceipt[x].value, transactionResult.receiptLines.MERCHANT[x].value) == false)
                                    {
                                        newMerchant = true;
                                    }
                                }
                            }
                            if (newMerchant) { 
                                ReceiptEventArgs receipt = new ReceiptEventArgs();
                                receipt.lines = transactionResult.receiptLines.MERCHANT;
                                receipt.nTargetPrinter = (int)WebSocketEFTListener.PrinterTarget.RECEIPTPRINTER;
                                receipt.fromTID = lastTid;
                                receipt.receiptType = ReceiptType.MERCHANT;
                                OnPrinterData(this, receipt);
                                // Stored so the next poll compares against it; it stays until a
                                // different receipt replaces it.
                                LastMerchantReceipt = transactionResult.receiptLines.MERCHANT;
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine("Skipping merchant receipt, it's the same");
                            }


                        }
                        if (transactionResult.receiptLines.CUSTOMER != null)
                        {
                            bool newCustomer = false;
                            if (LastCustomerReceipt.Count != transactionResult.receiptLines.CUSTOMER.Count) { newCustomer = true; }
                            if (newCustomer == false)
                            {
                                for (int x = 0; x < LastCustomerReceipt.Count && newCustomer == false; x++)
                                {
                                    if (string.Equals(LastCustomerReceipt[x].value, transactionResult.receiptLines.CUSTOMER[x].value) == false)
                                    {
                                        newCustomer = true;
                                    }
                                }
                            }
                            if (newCustomer) { 
                                ReceiptEventArgs receipt = new ReceiptEventArgs();
                                receipt.lines = transactionResult.receiptLines.CUSTOMER;
                                receipt.nTargetPrinter = (int)WebSocketEFTListener.PrinterTarget.RECEIPTPRINTER;
                                receipt.fromTID = lastTid;
                                receipt.receiptType = ReceiptType.CUSTOMER;
                                OnPrinterData(this, receipt);
                                LastCustomerReceipt = transactionResult.receiptLines.CUSTOMER;
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine("Skipping customer receipt, it's the same");
                            }
                        }

                    }


                    if (transactionResult != null)
                    {
                        // UNDEFINED means the transaction is still in progress. failCount is reset
                        // here, so only failures with no pending reply between them add up toward
                        // the limit.
                        if (transactionResult.transactionResult == TransactionResult.UNDEFINED)
                        {
                            failCount = 0;
                            if (OnTransactionStateUpdated != null)
                            {
                                TransactionStateUpdateArgs stateUpdate = new TransactionStateUpdateArgs();
                                stateUpdate.transactionStates = transactionResult.notifications;
                                OnTransactionStateUpdated(this, stateUpdate);
                            }

                            // Only the first notification is checked, and the event fires on every
                            // poll while it stays first, so handlers may see it repeatedly until
                            // SetSignature moves the terminal on.
                            if (transactionResult.notifications?.Count > 0 && transactionResult.notifications[0] == Notifications.SIGNATURE_VERIFICATION && OnSignatureRequired != null)
                            {
                                OnSignatureRequired(this, new EventArgs());
                            }
                        }
                        else
                        {
                            //set flag to say transaction is complete
                            bInTransaction = false;
                            // bInTransaction was cleared just above, which also makes further
                            // CancelTransaction calls return early.
                            TransactionResultArgs transactionComplete = new TransactionResultArgs();
                            transactionComplete.transactionResult = transactionResult;
                            transactionComplete.tid = lastTid;
                            e.Result = transactionComplete;
                            break;
                        }
                    }
                }
                catch (System.Net.WebException webEx)
                {
                    log(webEx.Message);
                    failCount++;
                    // This extra sleep, on top of the one at the top of the loop, makes a failed
                    // cycle wait about 1 s plus the request time.
                    Thread.Sleep(POLLTIME);
                    if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                    {//a quick description about http error codes from https://msdn.microsoft.com/en-gb/library/system.net.webexception.response.aspx
                        var resp = (HttpWebResponse)webEx.Response;
                        switch (resp.StatusCode)
                        {
                            // These four statuses add the whole limit: a first 500 makes failCount
                            // 1 + 60 = 61, which ends polling on this cycle. Other statuses need
                            // 60 failures with no pending reply between them.
                            case HttpStatusCode.PaymentRequired:
                            case HttpStatusCode.ProxyAuthenticationRequired:
                            case HttpStatusCode.RequestUriTooLong:
                            case HttpStatusCode.InternalServerError:
                                failCount = failCount + MAXPOLLFAIL;
                                break;
                        }
                        // The error comes from the body's ErrorResponse, last key winning; a body
                        // that is not JSON gives a timeout-style error holding the exception
                        // message.
                        if (failCount >= MAXPOLLFAIL)
                        {
                            Stream ECRStream = resp.GetResponseStream();
                            StreamReader sr = new StreamReader(ECRStream);
                            string message = sr.ReadToEnd();
                            TransactionResultArgs failureMessage = new TransactionResultArgs();
                            failureMessage.error = new ErrorDetails();//details of any failures
                            try
                            {
                                ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(message, serialiserSettings);

                                foreach (System.Collections.Generic.KeyValuePair<string, IList<string>> x in res.messages)
                                {
                                    failureMessage.error.title = x.Key;
                                    failureMessage.error.ErrorMessage = x.Value.ToArray();
                                }
                            }
                            catch (JsonException)//Error response is not expected format.... 
                            {
                                failureMessage = TransactionResultArgs.TimeoutErrorResult("Lost connection with Seltelix", webEx.Message);
                            }
                            sr.Dispose();
                            ECRStream.Dispose();
                            bInTransaction = false;
                            e.Result = failureMessage;
                        }
                    }
                    else
                    {
                        // Failures without an HTTP reply, such as timeouts, end polling after 60
                        // of them in a row; with two 500 ms sleeps and up to 30 s per request,
                        // that takes at least a minute.
                        if (failCount >= MAXPOLLFAIL)
                        {
                            TransactionResultArgs failResponse = TransactionResultArgs.TimeoutErrorResult("Lost connection with Seltelix", webEx.Message);
                            bInTransaction = false;
                            e.Result = failResponse;
                        }
                    }
                }
                catch (JsonReaderException)
                {
                    // A 2xx body that is not JSON counts as a failed poll; at the limit, the error
                    // carries the raw body for inspection.
                    log(szNotJsonMsg);
                    failCount++;
                    if (failCount >= MAXPOLLFAIL)
                    {
                        TransactionResultArgs failureMessage = new TransactionResultArgs();
                        failureMessage.error = new ErrorDetails();
                        failureMessage.error.ErrorMessage = new string[] { szNotJsonMsg, responseBody };
                        bInTransaction = false;
                        e.Result = failureMessage;
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception ends polling on the first occurrence, with its message
                    // as the error.
                    log("Exception: " + ex.Message);
                    TransactionResultArgs failureMessage = new TransactionResultArgs();
                    failureMessage.error = new ErrorDetails();
                    failureMessage.error.ErrorMessage = new string[] { ex.Message };
                    bInTransaction = false;
                    e.Result = failureMessage;
                }
            }
        }

        /// <summary>
        /// Runs on the thread that started the poll. It forwards the final state or the error as a
        /// TransactionResultArgs, which every result set in statusPolling_DoWork is; a null result,
        /// when bInTransaction was cleared without one being set, raises nothing.
        /// </summary>
        private void statusPolling_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result == null)
            {//you would expect at least an empty result.
                return;
            }
            if (OnTransactionResult != null)
            {
                OnTransactionResult(this, (TransactionResultArgs)e.Result);
            }
        }
        #endregion statusPolling

        #region getAvailableTerminalsFunctions

        /// <summary>
        /// Fetches the terminal list with a blocking GET on the caller's thread, waiting up to
        /// requestTimeout. Request and parse failures are returned rather than thrown, as a
        /// PDQListArgs whose terminalList holds an empty terminals list and whose error has
        /// bShowOnScreen set to true.
        /// </summary>
        public PDQListArgs UpdateTerminalsList()
        {
            Trace.WriteLine(DateTime.Now.ToString() + " Getting current terminals list");
            bUpdatingTerminals = true;
            string responseBody = "";
            // hostName becomes the first label of the host name, so it must be set before this is
            // called.
            string availableTerminalsURL = "https://" + hostName + ".connect.seltelix.cloud/pac/terminals";

            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)(WebRequest.Create(availableTerminalsURL));
                httpReq.Timeout = requestTimeout;
                httpReq.Method = "GET";
                httpReq.ContentType = strContentType;
                httpReq.Accept = strAccept;
                httpReq.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
                httpReq.Headers.Add("Installer-Id", InstallerId);
                httpReq.Headers.Add("Software-House-Id", softwareHouseId);
                WebResponse response = httpReq.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                responseBody = sr.ReadToEnd();
                sr.Close();
                response.Close();
                //initialiseTerminals
                availableTerminals = JsonConvert.DeserializeObject<AvailableTerminals>(responseBody, serialiserSettings);
				PDQListArgs result = new PDQListArgs();
                if (UpdatePDQList != null)
                {
					result.terminalList = availableTerminals;
				}
				bUpdatingTerminals = false;
				return result;
            }
            catch (System.Net.WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    Stream ECRStream = resp.GetResponseStream();
                    StreamReader sr = new StreamReader(ECRStream);
                    string message = sr.ReadToEnd();
                    PDQListArgs result = new PDQListArgs();
					result.terminalList = new AvailableTerminals();
					result.terminalList.terminals = new List<Terminal>();
					try
                    {
                        ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(message, serialiserSettings);

						// When there are several message keys, the last one sets title and
						// ErrorMessage.
						foreach (System.Collections.Generic.KeyValuePair<string, IList<string>> x in res.messages)
						{
							result.error = new ErrorDetails();
							result.error.title = x.Key;
							result.error.ErrorMessage = x.Value.ToArray();
							result.error.bShowOnScreen = true;
						}
					}
                    catch (JsonException)//Error response is not expected format.... 
                    {
                        result.error = new ErrorDetails();
						result.error.ErrorMessage = new string[] { webEx.Message };
						result.error.title = "Failed to connect to Seltelix";
						result.error.bShowOnScreen = true;
						Trace.WriteLine("There was a response from the server but it was in an unexpected format");
						Trace.WriteLine(message);
                    }
					sr.Dispose();
					ECRStream.Dispose();
					bUpdatingTerminals = false;
					return result;
                }
                else
                {
                    PDQListArgs result = new PDQListArgs();
					result.terminalList = new AvailableTerminals();
					result.terminalList.terminals = new List<Terminal>();
                    result.error = new ErrorDetails();
					result.error.ErrorMessage = new string[] { webEx.Message };
					result.error.title = "Failed to connect to Seltelix";
					result.error.bShowOnScreen = true;
					bUpdatingTerminals = false;
					return result;
                }
            }
            catch (JsonSerializationException)
            {
                Trace.WriteLine(szNotJsonMsg);
				Trace.WriteLine(responseBody);
				PDQListArgs failureMessage = new PDQListArgs();
				failureMessage.terminalList = new AvailableTerminals();
				failureMessage.terminalList.terminals = new List<Terminal>();
				failureMessage.error = new ErrorDetails();
				failureMessage.error.ErrorMessage = new string[] { szNotJsonMsg };
				failureMessage.error.title = "Failed to connect to Seltelix";
				failureMessage.error.bShowOnScreen = true;
				bUpdatingTerminals = false;
				return failureMessage;
            }
            catch (Exception ex)
            {
				PDQListArgs failureMessage = new PDQListArgs();
				failureMessage.terminalList = new AvailableTerminals();
				failureMessage.terminalList.terminals = new List<Terminal>();
				failureMessage.error = new ErrorDetails();
				failureMessage.error.ErrorMessage = new string[] { ex.Message };
				failureMessage.error.title = "Error";
				failureMessage.error.bShowOnScreen = true;
				bUpdatingTerminals = false;
				return failureMessage;
            }
        }
        #endregion
        #region TransactionFunctions

        /// <summary>
        /// Starts a worker-path transaction and returns at once; the outcome arrives later through
        /// OnTransactionResult. A call while the start worker is still busy is refused with an
        /// "Application Busy" result, raised right away on the caller's thread.
        /// </summary>
        public void PostTransaction(TransactionRequest transaction, Terminal targetTerminal)
        {
            try
			{
				TransactionStartArgs startArgs = new TransactionStartArgs();
				startArgs.transaction = transaction;
				startArgs.targetTerminal = targetTerminal;
	
				//only start a transaction if there is not currently a transaction starting
				if (requestTransactionStart.IsBusy)
				{
					Trace.WriteLine(DateTime.Now.ToString() + "A {0} was requested while still dealing with previous transaction request. ", transaction.transactionType.ToString());
					TransactionResultArgs failedTransaction = new TransactionResultArgs();
					failedTransaction.tid = targetTerminal.tid;
					failedTransaction.error = new ErrorDetails();
					failedTransaction.error.ErrorMessage = new string[] { "Busy handling previous Transaction" };
					failedTransaction.error.bShowOnScreen = false;
					failedTransaction.error.title = "Application Busy";
					OnTransactionResult?.Invoke(this, failedTransaction);
					return;
				}
				requestTransactionStart.RunWorkerAsync(startArgs);
			}
            catch (Exception ex) {
                Trace.WriteLine("Post Transaction Failed:" + ex.Message);//log this some other way so the user doesn't get it popped
                }
        }

        /// <summary>
        /// POSTs the transaction to L/transactions on a pool thread, where L is the terminal's
        /// location. On success it stores the reply in currentTransaction and the tid in lastTid
        /// and returns true. On any failure it raises OnTransactionResult itself from this thread
        /// and returns false, so the completion handler only decides whether to start polling.
        /// </summary>
        private void requestTransactionStart_DoWork(object sender, DoWorkEventArgs e)
        {
            TransactionStartArgs args = (TransactionStartArgs)e.Argument;
			TransactionRequest transaction = args.transaction;
			Terminal targetTerminal = args.targetTerminal;
			Trace.WriteLine(DateTime.Now.ToString() + " requesting transaction start");
			string responseBody = "";
			string location = targetTerminal.location + "/transactions";
			string postData = "";

			try
			{
				HttpWebRequest httpReq = (HttpWebRequest)(WebRequest.Create(location));
				httpReq.Timeout = requestTimeout;
				httpReq.Method = "POST";
				httpReq.ContentType = strContentType;
				httpReq.Accept = strAccept;
				httpReq.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
				httpReq.Headers.Add("Installer-Id", InstallerId);
				httpReq.Headers.Add("Software-House-Id", softwareHouseId);

                // Serialized inside the try so that a failure becomes a start error; the text is
                // kept for the 422 trace below.
                postData = JsonConvert.SerializeObject(transaction, sendingConverters);
                log("Init:" + postData);

                byte[] byteArray = Encoding.UTF8.GetBytes(postData);
				httpReq.ContentLength = byteArray.Length;

				Stream dataStream = httpReq.GetRequestStream();
				dataStream.Write(byteArray, 0, byteArray.Length);
				dataStream.Flush();
				dataStream.Close();
				WebResponse response = httpReq.GetResponse();
				StreamReader sr = new StreamReader(response.GetResponseStream());
				responseBody = sr.ReadToEnd();
				sr.Close();
                response.Close();

                // From here on, this reply's location is the URL that statusPolling, cancel and
                // signature requests use.
                currentTransaction = JsonConvert.DeserializeObject<RequestResponse>(responseBody, serialiserSettings);
                lastTid = targetTerminal.tid;
                e.Result = true;
            }
            catch (System.Net.WebException webEx)
			{
				if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
				{
					var resp = (HttpWebResponse)webEx.Response;
					log("Transaction Start Failed :" + resp.StatusCode.ToString());
					Stream ECRStream = resp.GetResponseStream();
					StreamReader sr = new StreamReader(ECRStream);
                    string message = sr.ReadToEnd();

                    TransactionResultArgs failureMessage = new TransactionResultArgs();
                    failureMessage.error = new ErrorDetails();//details of any failures
                    try
                    {
                        ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(message, serialiserSettings);

                        foreach (System.Collections.Generic.KeyValuePair<string, IList<string>> x in res.messages)
                        {
                            failureMessage.error.title = x.Key;
                            failureMessage.error.ErrorMessage = x.Value.ToArray();
                        }
                    }
                    catch (JsonException)//Error response is not expected format.... 
                    {
                        failureMessage.error.ErrorMessage = new string[] { webEx.Message };
                    }

                    // Only for status 422 is the body that was sent written to Trace.
                    if (resp.StatusCode == (HttpStatusCode)422)
                    {
                        //We had a terminal Error.
                        Trace.WriteLine(postData);
                    }
                    if (OnTransactionResult != null)
                    {
                        OnTransactionResult(this, failureMessage);

                    }
                    sr.Dispose();
                    ECRStream.Dispose();
                    // Cleared here as well; the completion handler then sets the same value from
                    // e.Result.
                    bInTransaction = false; //transaction has ended
                    e.Result = false;
                }
                else
                {
                    log("Transaction Start Failed :" + webEx.Message);
                    TransactionResultArgs failureMessage = new TransactionResultArgs();
                    failureMessage.error = new ErrorDetails();//details of any failures
                    failureMessage.error.title = "Failed to connect to Seltelix.\n";
                    failureMessage.error.ErrorMessage = new string[] { webEx.Message };
                    if (OnTransactionResult != null)
                    {
                        OnTransactionResult(this, failureMessage);
                    }
                    bInTransaction = false; //transaction has ended
                    e.Result = false;
                }
            }
            catch (JsonReaderException)
            {
                log(szNotJsonMsg);
                log(responseBody);

                TransactionResultArgs failureMessage = new TransactionResultArgs();
                failureMessage.error = new ErrorDetails();
                failureMessage.error.ErrorMessage = new string[] { szNotJsonMsg, responseBody };
                if (OnTransactionResult != null)
                {
                    OnTransactionResult(this, failureMessage);
                }
                e.Result = false;
            }
            catch (Exception ex)
            {
                log("Transaction Start Failed :" + ex.Message);
                TransactionResultArgs failureMessage = new TransactionResultArgs();
                failureMessage.error = new ErrorDetails();
                failureMessage.error.ErrorMessage = new string[] { ex.Message };
                if (OnTransactionResult != null)
                {
                    OnTransactionResult(this, failureMessage);
                }
                e.Result = false;
            }
        }

        /// <summary>
        /// bInTransaction is set before RunWorkerAsync because statusPolling_DoWork loops only
        /// while it is true; in the other order, the poll could find it false and end at once
        /// without a result.
        /// </summary>
        private void requestTransactionStart_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool worked = (bool)e.Result;
            bInTransaction = worked;
            if (worked)
            {//we sucessfully started transaction
                // If an earlier poll is still running, no new one starts; the running loop reads
                // currentTransaction.location on each cycle, so it moves on to the new
                // transaction.
                if (!statusPolling.IsBusy)
                {
                    statusPolling.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// The outcome is only traced here; failures were already reported through OnError by the
        /// worker.
        /// </summary>
        private void requestTransactionCancel_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
			Trace.WriteLine("Cancel " + ((bool)e.Result ? "succeeded" : "failed"));
        }

        /// <summary>
        /// Sends a DELETE for the current transaction on a worker and returns at once.
        /// bInTransaction is set only by the worker-based start, so a transaction run through
        /// DoSelfServicePACTransactionAsync hits the early return and is not cancelled here.
        /// </summary>
        public void CancelTransaction()
        {
            //we might be told to cancel more than once... 
            if (bInTransaction == false)
            {
                //this transaction has already finished
                return;
            }
            // Presses that come while a cancel is still in flight are dropped.
            if (requestTransactionCancel.IsBusy)
            {
                //just in case we have realy jammy fingers or the call back for the last cancel didn't return proplerly
                Trace.WriteLine("not requesting a cancel as we are still in the middle of the last one");
                return;
            }
            Trace.WriteLine(DateTime.Now.ToString() + " requesting cancelation");
            requestTransactionCancel.RunWorkerAsync();
        }

        /// <summary>
        /// Sends a DELETE to currentTransaction.location; only 204 No Content counts as success,
        /// and any other success status gives false. A cancel does not stop polling by itself,
        /// which ends when the server reports the final result. Failures are reported through
        /// OnError, one event per message key in the ErrorResponse.
        /// </summary>
        private void requestTransactionCancel_DoWork(object sender, DoWorkEventArgs e)
        {
            bool worked = false;
            string location = currentTransaction.location;
            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)(WebRequest.Create(location));
                httpReq.Timeout = requestTimeout;
                // There is no body, so no ContentType is set.
                httpReq.Method = "DELETE";
                httpReq.Accept = strAccept;
                httpReq.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
                httpReq.Headers.Add("Installer-Id", InstallerId);
                httpReq.Headers.Add("Software-House-Id", softwareHouseId);
                var response = (HttpWebResponse)httpReq.GetResponse();
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    worked = true;
                }
                response.Close();
                e.Result = worked;
            }
            catch (System.Net.WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    Stream ECRStream = ((HttpWebResponse)webEx.Response).GetResponseStream();
                    StreamReader sr = new StreamReader(ECRStream);
                    string message = sr.ReadToEnd();
                    try
                    {
                        ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(message, serialiserSettings);

                        foreach (System.Collections.Generic.KeyValuePair<string, IList<string>> x in res.messages)
                        {
                            ErrorEventArgs Error = new ErrorEventArgs();
                            Error.errorDetail.title = x.Key;
                            Error.errorDetail.ErrorMessage = x.Value.ToArray();
                            // Errors the server explains are marked for display, while an error
                            // body that cannot be parsed is not.
                            Error.errorDetail.bShowOnScreen = true;
                            if (OnError != null)
                            {
                                OnError(this, Error);
                            }
                        }
                    }
                    catch (JsonException)//Error response is not expected format.... 
                    {
                        ErrorEventArgs Error = new ErrorEventArgs();
                        Error.errorDetail.ErrorMessage = new string[] { webEx.Message };
                        if (OnError != null)
                        {
                            Error.errorDetail.bShowOnScreen = false;
                            OnError(this, Error);
                        }
                    }
                    sr.Dispose();
                    ECRStream.Dispose();
                    e.Result = false;
                }
                else
                {
                    if (OnError != null)
                    {
                        ErrorEventArgs Error = new ErrorEventArgs();
                        Error.errorDetail.ErrorMessage = new string[] { webEx.Message };
						Error.errorDetail.bShowOnScreen = false;
						OnError(this, Error);
                    }
                    e.Result = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                ErrorEventArgs Error = new ErrorEventArgs();
                Error.errorDetail.ErrorMessage = new string[] { ex.Message };
                if (OnError != null)
                {
                    OnError(this, Error);
                }
                e.Result = false;
            }
        }
        #endregion transactionsFunctions
        #region signatureFunctions

        private void requestSignatureStart_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
			Trace.WriteLine("signature state was" + (((bool)e.Result) ? "" : "n't") +" set");
        }

        /// <summary>
        /// Answers a signature check with a PUT on a worker and returns at once. RunWorkerAsync
        /// throws InvalidOperationException if a previous answer is still being sent, and nothing
        /// here catches it.
        /// </summary>
        public void SetSignature(bool bSignatureAccepted)
        {
            Trace.WriteLine(DateTime.Now.ToString() + " setting signature state to " + bSignatureAccepted.ToString());
            requestSignatureStart.RunWorkerAsync(bSignatureAccepted);
        }

        /// <summary>
        /// PUTs {accepted} to currentTransaction.location/signature. The reply is parsed only to
        /// confirm it is JSON and is then dropped, so e.Result true means the server answered with
        /// a JSON body. Errors go through OnError rather than OnTransactionResult, and the
        /// transaction outcome still arrives through the poll.
        /// </summary>
        private void requestSignatureStart_DoWork(object sender, DoWorkEventArgs e)
        {
            bool bSignatureAccepted = (bool)e.Argument;
            SignatureState obj = new SignatureState();
            obj.accepted = bSignatureAccepted;
            string responseBody = "";
            string location = currentTransaction.location + "/signature";

            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)(WebRequest.Create(location));
                httpReq.Timeout = requestTimeout;
                httpReq.Method = "PUT";
                httpReq.ContentType = strContentType;
                httpReq.Accept = strAccept;
                httpReq.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
                httpReq.Headers.Add("Installer-Id", InstallerId);
                httpReq.Headers.Add("Software-House-Id", softwareHouseId);


                string postData = JsonConvert.SerializeObject(obj, sendingConverters);
                byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                httpReq.ContentLength = byteArray.Length;
                Stream dataStream = httpReq.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Flush();
                dataStream.Close();
                WebResponse response = httpReq.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                responseBody = sr.ReadToEnd();
                sr.Close();
                response.Close();


                JsonConvert.DeserializeObject<VerifySignatureResponse>(responseBody, serialiserSettings);
                e.Result = true;
            }
            catch (System.Net.WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    Stream ECRStream = resp.GetResponseStream();
                    StreamReader sr = new StreamReader(ECRStream);
                    string message = sr.ReadToEnd();
                    try
                    {
                        ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(message, serialiserSettings);

                        foreach (System.Collections.Generic.KeyValuePair<string, IList<string>> x in res.messages)
                        {
                            ErrorEventArgs Error = new ErrorEventArgs();
                            Error.errorDetail.title = x.Key;
                            Error.errorDetail.ErrorMessage = x.Value.ToArray();
                            if (OnError != null)
                            {
                                OnError(this, Error);
                            }
                        }
                    }
                    catch (JsonException)//Error response is not expected format.... 
                    {
                        ErrorEventArgs Error = new ErrorEventArgs();
                        Error.errorDetail.ErrorMessage = new string[] { webEx.Message };
                        if (OnError != null)
                        {
                            OnError(this, Error);
                        }
                    }
                    sr.Dispose();
                    ECRStream.Dispose();
                    e.Result = false;
                }
                else
                {
                    ErrorEventArgs Error = new ErrorEventArgs();
                    Error.errorDetail.ErrorMessage = new string[] { webEx.Message };
                    if (OnError != null)
                    {
                        OnError(this, Error);
                    }
                    e.Result = false;
                }

            }
            catch (JsonReaderException)
            {
                if (OnError != null)
                {
                    ErrorEventArgs Error = new ErrorEventArgs();
                    Error.errorDetail.ErrorMessage = new string[] { szNotJsonMsg, responseBody };
                    Error.errorDetail.bShowOnScreen = true;
                    OnError(this, Error);
                }
                e.Result = false;
            }
            catch (Exception ex)
            {
                ErrorEventArgs Error = new ErrorEventArgs();
                Error.errorDetail.ErrorMessage = new string[] { ex.Message };
                if (OnError != null)
                {
                    OnError(this, Error);
                }
                e.Result = false;
            }
        }
        #endregion signatureFunctions
        #region ReportFunctions
        /// <summary>
        /// bInReport is set before the report poll starts because that loop runs only while it is
        /// true.
        /// </summary>
        private void requestReportStart_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
			if ((bool)e.Result)
			{
				bInReport = true;
				reportStatusPolling.RunWorkerAsync();
			}
        }

        /// <summary>
        /// Starts a report request on a worker and returns at once; RunWorkerAsync throws
        /// InvalidOperationException if a previous report start is still running. The result
        /// arrives through ReportComplete and any report lines through OnPrinterData.
        /// </summary>
        public void FetchReport(ReportType nReportCode, Terminal targetTerminal)
        {
			ReportRequest report = new ReportRequest();
			report.reportType = nReportCode;
			ReportStartArgs args = new ReportStartArgs();
			args.report = report;
			args.targetTerminal = targetTerminal;

			requestReportStart.RunWorkerAsync(args);
        }

        /// <summary>
        /// POSTs a ReportRequest to the terminal's reports collection. The reply goes into
        /// currentTransaction, the same field transactions use, so a report started during a
        /// transaction moves cancel, signature and transaction polling to the report's location.
        /// Failures raise ReportComplete directly from this thread with an error and return false,
        /// so no report poll starts.
        /// </summary>
        private void requestReportStart_DoWork(object sender, DoWorkEventArgs e)
        {
            ReportStartArgs args = (ReportStartArgs)e.Argument;
            ReportRequest report = args.report;
            Terminal targetTerminal = args.targetTerminal;
            string responseBody = "";
            Trace.WriteLine("getting report " + report.reportType.ToString() + " for " + targetTerminal.tid);
			string location = targetTerminal.location + "/reports";
            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)(WebRequest.Create(location));
                httpReq.Timeout = requestTimeout;
                httpReq.Method = "POST";
                httpReq.ContentType = strContentType;
                httpReq.Accept = strAccept;
                httpReq.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
                httpReq.Headers.Add("Installer-Id", InstallerId);
                httpReq.Headers.Add("Software-House-Id", softwareHouseId);


                var postData = JsonConvert.SerializeObject(report, sendingConverters);
                var byteArray = Encoding.UTF8.GetBytes(postData);
                httpReq.ContentLength = byteArray.Length;
                var dataStream = httpReq.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Flush();
                dataStream.Close();
                WebResponse response = httpReq.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                responseBody = sr.ReadToEnd();
                sr.Close();
                response.Close();
                currentTransaction = JsonConvert.DeserializeObject<RequestResponse>(responseBody, serialiserSettings);
                // lastTid tags the report lines when they are printed.
                lastTid = targetTerminal.tid;
                e.Result = true;

            }
            catch (System.Net.WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    Stream ECRStream = resp.GetResponseStream();
                    StreamReader sr = new StreamReader(ECRStream);
                    string message = sr.ReadToEnd();
                    ReportResultEventArgs failureMessage = new ReportResultEventArgs();
                    failureMessage.error = new ErrorDetails();//details of any failures
                    try
                    {
                        ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(message, serialiserSettings);

                        foreach (System.Collections.Generic.KeyValuePair<string, IList<string>> x in res.messages)
                        {
                            failureMessage.error.title = x.Key;
                            failureMessage.error.ErrorMessage = x.Value.ToArray();
                        }
                    }
                    catch (JsonException)//Error response is not expected format.... 
                    {
                        failureMessage.error.ErrorMessage = new string[] { webEx.Message };
                    }
                    if (ReportComplete != null)
                    {
						ReportComplete(this, failureMessage);
                    }
                    sr.Dispose();
                    ECRStream.Dispose();
                    e.Result = false; //transaction has ended
                }
                else
                {
                    ReportResultEventArgs failureMessage = new ReportResultEventArgs();
                    failureMessage.error = new ErrorDetails();
                    failureMessage.error.ErrorMessage = new string[] { webEx.Message };
                    if (ReportComplete != null)
                    {
                        ReportComplete(this, failureMessage);
                    }
                    e.Result = false; //current transaction was unaffected
                }

            }
            catch (JsonReaderException)
            {
                ReportResultEventArgs failureMessage = new ReportResultEventArgs();
                failureMessage.error = new ErrorDetails();
				failureMessage.error.bShowOnScreen = true;
                failureMessage.error.ErrorMessage = new string[] { szNotJsonMsg, responseBody };
                if (ReportComplete != null)
                {
                    ReportComplete(this, failureMessage);
                }
                e.Result = false; //current transaction was unaffected
            }
            catch (Exception ex)
            {
                ReportResultEventArgs failureMessage = new ReportResultEventArgs();
                failureMessage.error = new ErrorDetails();
                failureMessage.error.ErrorMessage = new string[] { ex.Message };
                if (ReportComplete != null)
                {
                    ReportComplete(this, failureMessage);
                }
                e.Result = false; //current transaction was unaffected
            }
        }
        #endregion Report Functions
        #region TerminalStatus

        /// <summary>
        /// Fetches one terminal by tid with a blocking GET on the caller's thread. No Timeout is
        /// set, so HttpWebRequest's default of 100 seconds applies. Failures return a Terminal
        /// whose error list carries the messages; a reply that is not JSON, or an unexpected
        /// exception, also raises OnError.
        /// </summary>
        public Terminal GetTerminalStatus(string strRequestedTID)
        {
            Trace.WriteLine(DateTime.Now.ToString() + " Getting terminal status for " + strRequestedTID);
			string responseBody = "";
            // The tid is appended as the last path segment as given: "123" gives
            // …/pac/terminals/123.
            string statusURL = "https://" + hostName + ".connect.seltelix.cloud/pac/terminals/" + strRequestedTID;
            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)(WebRequest.Create(statusURL));
                httpReq.Method = "GET";
                httpReq.ContentType = strContentType;
                httpReq.Accept = strAccept;
                httpReq.Headers.Add("Authorization", "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TillName + ":" + APIKey)));
                httpReq.Headers.Add("Installer-Id", InstallerId);
                httpReq.Headers.Add("Software-House-Id", softwareHouseId);
                WebResponse response = httpReq.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                responseBody = sr.ReadToEnd();
                sr.Close();
                response.Close();
                return JsonConvert.DeserializeObject<Terminal>(responseBody, serialiserSettings);
            }
            catch (System.Net.WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    Stream ECRStream = resp.GetResponseStream();
                    StreamReader sr = new StreamReader(ECRStream);
                    string message = sr.ReadToEnd();
                    Terminal result = new Terminal();
					try
                    {
						ErrorResponse res = JsonConvert.DeserializeObject<ErrorResponse>(message, serialiserSettings);

						// Only the message values are kept, not the keys; with several keys, the
						// last list wins.
						foreach (List<string> x in res.messages.Values)
                        {
                            result.error = x;
                        }
                    }
                    catch (JsonException)//Error response is not expected format.... 
                    {
                        result.error = new List<string> { webEx.Message };
                    }
					sr.Dispose();
					ECRStream.Dispose();
					return result;
                }
                else
                {
                    Terminal result = new Terminal();
					result.error = new List<string> { webEx.Message };
					return result;
                }
            }
            catch (JsonReaderException)
            {
                Terminal result = new Terminal();
                string szErrorMsg = "Not valid json response:" + responseBody;
                // Terminal's constructor creates its error list, so Add is safe here.
                result.error.Add(szErrorMsg);

                if (OnError != null)
                {
                    ErrorEventArgs Error = new ErrorEventArgs();
                    Error.errorDetail.ErrorMessage = new string[] { szNotJsonMsg, responseBody };
                    Error.errorDetail.bShowOnScreen = true;
                    OnError(this, Error);
                }
                return result;
            }
            catch (Exception ex)
            {
                Terminal result = new Terminal();
                result.error.Add(ex.Message);

                if (OnError != null)
                {
                    ErrorEventArgs Error = new ErrorEventArgs();
                    Error.errorDetail.ErrorMessage = new string[] { ex.Message };
					Error.errorDetail.bShowOnScreen = false;
					OnError(this, Error);
                }
                return result;
            }
        }
        #endregion
        /// <summary>
        /// Returns the tid of the last worker-path transaction or report start, or "" before any
        /// such start.
        /// </summary>
        public string getLastTID()
        { return lastTid; }
    }
}
