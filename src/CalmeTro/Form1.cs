using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalmeTro.Properties;
using SeldaVex;

namespace CalmeTro
{
    /// <summary>
    /// The main window: the cloud account settings, the terminal chooser and the operator's
    /// controls. It answers the till's requests on the listener, behind the licence check.
    /// </summary>
    public partial class Form1 : Form
    {
        public LogFile Log = new LogFile("CalmeTro.log");
        public bool bPleaseClose = false;
        internal psConnectCloudAPI api = new psConnectCloudAPI();
        internal WebSocketEFTListener listener = new WebSocketEFTListener();
        LicencePermissions licence = new LicencePermissions();
        UpdateService updateService;
        bool bSignatureAsked = false;

        public Form1()
        {
            InitializeComponent();
            PattyCakesStyle.StyleForm(this);
            updateService = new UpdateService(this);

            listener.SocketLog += (sender, szMsg) => Log.addEntry(szMsg);
            api.PsApiLog += (sender, szMsg) => Log.addEntry(szMsg);
            api.UpdatePDQList += api_UpdatePDQList;

            listener.NewEFTSaleRequest += (sender, request) => ServeRequest(request, request.LicenseNumber, request.TillVersion, request.Country, () => DoSale(request));
            listener.NewEFTReprintRequest += (sender, request) => ServeRequest(request, request.LicenseNumber, request.TillVersion, request.Country, () => DoReprint(request));
            listener.NewEFTReportRequest += (sender, request) => ServeRequest(request, request.LicenseNumber, request.TillVersion, request.Country, () => DoReport(request));

            api.WebSocketDisplayEvent += api_WebSocketDisplayEvent;
            api.WebSocketCustomerReceipt += (sender, receipt) => SendReceipt(receipt, WebSocketEFTListener.PrintDocumentType.CUSTOMER_RECEIPT);
            api.WebSocketMerchantReceipt += (sender, receipt) => SendReceipt(receipt, WebSocketEFTListener.PrintDocumentType.MERCHANT_RECEIPT);
            // The workers raise these off the UI thread.
            api.OnTransactionStateUpdated += (sender, e) => RunOnUI(() => ShowState((TransactionStateUpdateArgs)e));
            api.OnSignatureRequired += (sender, e) => RunOnUI(AskSignature);
            api.OnPrinterData += (sender, e) => RunOnUI(() => PrintData((ReceiptEventArgs)e));
            api.OnTransactionResult += (sender, e) => RunOnUI(() => SendTransactionResult((TransactionResultArgs)e));
            api.ReportComplete += (sender, e) => RunOnUI(() => SendReportResult((ReportResultEventArgs)e));
            api.OnError += (sender, e) => RunOnUI(() => ShowError(((ErrorEventArgs)e).errorDetail));

            txtHostName.Text = Settings.Default.HostName;
            txtTillName.Text = Settings.Default.TillName;
            txtAPIKey.Text = Settings.Default.APIKey;
            txtInstallerId.Text = Settings.Default.InstallerId;
            txtPort.Text = Settings.Default.WebSocketPort.ToString();
            ApplySettings();
        }

        void RunOnUI(Action action)
        {
            BeginInvoke(action);
        }

        void ApplySettings()
        {
            api.hostName = Settings.Default.HostName;
            api.TillName = Settings.Default.TillName;
            api.APIKey = Settings.Default.APIKey;
            api.InstallerId = Settings.Default.InstallerId;
            listener.Port = Settings.Default.WebSocketPort;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            Log.addEntry("Starting " + Application.ProductName + " " + Application.ProductVersion);
            listener.StartListening();
            if (!String.IsNullOrEmpty(Settings.Default.HostName))
            {
                RefreshTerminals();
            }
            new Thread(() =>
            {
                if (!updateService.CheckIfLaunchedAsUpdate())
                {
                    updateService.CheckForUpdate(Application.ProductName, true);
                }
                if (bPleaseClose)
                {
                    RunOnUI(Close);
                }
            }) { IsBackground = true }.Start();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            listener.StopListening();
            Log.endLogging();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            Settings.Default.HostName = txtHostName.Text;
            Settings.Default.TillName = txtTillName.Text;
            Settings.Default.APIKey = txtAPIKey.Text;
            Settings.Default.InstallerId = txtInstallerId.Text;
            int nPort;
            if (int.TryParse(txtPort.Text, out nPort))
            {
                Settings.Default.WebSocketPort = nPort;
            }
            Settings.Default.Save();
            ApplySettings();
        }

        #region Terminals
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            RefreshTerminals();
        }

        void RefreshTerminals()
        {
            api_UpdatePDQList(api, api.UpdateTerminalsList());
        }

        private void api_UpdatePDQList(object sender, EventArgs e)
        {
            PDQListArgs list = (PDQListArgs)e;
            if (list.error != null)
            {
                ShowError(list.error);
            }
            if (list.terminalList?.terminals == null)
            {
                return;
            }
            string szTerminalId = Settings.Default.TerminalId;
            cbTerminals.Items.Clear();
            foreach (Terminal terminal in list.terminalList.terminals.Where(t => t.showInList))
            {
                cbTerminals.Items.Add(terminal);
                if (terminal.tid == szTerminalId)
                {
                    cbTerminals.SelectedItem = terminal;
                }
            }
        }

        private void cbTerminals_SelectedIndexChanged(object sender, EventArgs e)
        {
            Terminal terminal = cbTerminals.SelectedItem as Terminal;
            if (terminal != null && terminal.tid != Settings.Default.TerminalId)
            {
                Settings.Default.TerminalId = terminal.tid;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// The chosen terminal; without one the till is told so.
        /// </summary>
        Terminal ChosenTerminal()
        {
            Terminal terminal = cbTerminals.SelectedItem as Terminal;
            if (terminal == null)
            {
                SendResponse(EFTResponse.ErrorResponse("No terminal chosen"));
            }
            return terminal;
        }

        void ShowError(ErrorDetails error)
        {
            Log.addEntry("Error " + error);
            if (error.bShowOnScreen)
            {
                MessageBox.Show(this, String.Join("\n", error.ErrorMessage), error.title);
            }
        }
        #endregion

        #region Till requests
        /// <summary>
        /// Logs the till's request and, on the UI thread, does its work only when its licence holds.
        /// </summary>
        void ServeRequest(EFTRequest request, string szLicence, int nTillVersion, string szCountry, Action work)
        {
            RunOnUI(() =>
            {
                Log.addEntry("Request " + request);
                if (IsLicenceValid(szLicence, nTillVersion, szCountry))
                {
                    work();
                }
                else
                {
                    SendResponse(EFTResponse.ErrorResponse("Licence not valid"));
                }
            });
        }

        bool IsLicenceValid(string szLicence, int nTillVersion, string szCountry)
        {
            bool bExpired = licence.HasExpired();
            if (bExpired)
            {
                licence.UpdateFromInternet();
            }
            int nLicence;
            return int.TryParse(szLicence, out nLicence) && licence.IsAllowed(nLicence, nTillVersion, szCountry) && !bExpired;
        }

        void SendResponse(EFTResponse response)
        {
            listener.SendEFTResponse(response);
        }

        internal void DoSale(EFTSaleRequest request)
        {
            Terminal terminal = ChosenTerminal();
            if (terminal == null)
            {
                return;
            }
            TransactionRequest transaction = new TransactionRequest()
            {
                transactionType = TransactionRequestType.SALE,
                amount = request.Amount,
                amountCashback = request.CashBack,
                currency = terminal.currency
            };
            // Bit 4: signature not required, so the customer serves themself.
            if ((request.Flag & 16) != 0)
            {
                DoSelfService(transaction, terminal);
            }
            else
            {
                bSignatureAsked = false;
                api.PostTransaction(transaction, terminal);
            }
        }

        internal void DoReprint(EFTReprintRequest request)
        {
            Terminal terminal = ChosenTerminal();
            if (terminal != null)
            {
                DoSelfService(new TransactionRequest() { transactionType = TransactionRequestType.DUPLICATE }, terminal);
            }
        }

        async void DoSelfService(TransactionRequest transaction, Terminal terminal)
        {
            SendTransactionResult(await api.DoSelfServicePACTransactionAsync(transaction, terminal));
        }

        internal void DoReport(EFTReportRequest request)
        {
            if (request.EFTReportType == EFTReportType.Terminals)
            {
                SendTerminalsReport();
                return;
            }
            Terminal terminal = ChosenTerminal();
            if (terminal == null)
            {
                return;
            }
            switch (request.EFTReportType)
            {
                case EFTReportType.XReport:
                    api.FetchReport(ReportType.X_BALANCE, terminal);
                    break;
                case EFTReportType.ZReport:
                    api.FetchReport(ReportType.Z_BALANCE, terminal);
                    break;
                case EFTReportType.Banking:
                    api.FetchReport(ReportType.BANKING, terminal);
                    break;
                case EFTReportType.EndOfDay:
                    api.FetchReport(ReportType.END_OF_DAY, terminal);
                    break;
                default:
                    SendResponse(EFTResponse.ErrorResponse("Unknown report type"));
                    break;
            }
        }

        /// <summary>
        /// One line for each terminal in reports: the terminal and its status, or its error.
        /// </summary>
        void SendTerminalsReport()
        {
            string szReport = "";
            foreach (Terminal terminal in api.UpdateTerminalsList().terminalList.terminals.Where(t => t.includeInReports))
            {
                Terminal status = api.GetTerminalStatus(terminal.tid);
                szReport += terminal + " " + (status.error.Count > 0 ? String.Join(" ", status.error) : status.status.ToString()) + "\r\n";
            }
            listener.SendReceiptMessage(szReport, WebSocketEFTListener.PrinterTarget.REPORTPRINTER, WebSocketEFTListener.PrintDocumentType.REPORT);
            SendResponse(new EFTResponse(EFTResponse.EFTResultType.OK, 0, 0, 0));
        }

        void SendReportResult(ReportResultEventArgs report)
        {
            if (report.error != null)
            {
                SendResponse(EFTResponse.ErrorResponse(report.error.ToString()));
            }
            else if (report.result == ReportResult.COMPLETED)
            {
                SendResponse(new EFTResponse(EFTResponse.EFTResultType.OK, 0, 0, 0));
            }
            else
            {
                SendResponse(EFTResponse.DeclinedResponse());
            }
        }

        internal static EFTResponse ResultToResponse(TransactionResultArgs result)
        {
            Transaction transaction = result.transactionResult;
            if (result.error == null && transaction?.transactionResult == TransactionResult.SUCCESSFUL)
            {
                return new EFTResponse(EFTResponse.EFTResultType.OK, transaction.amountBase, transaction.amountCashBack, transaction.amountGratuity);
            }
            switch (transaction?.transactionResult)
            {
                case TransactionResult.DECLINED:
                case TransactionResult.VOID:
                case TransactionResult.CANCELLED:
                case TransactionResult.UNSUCCESSFUL:
                    return EFTResponse.DeclinedResponse(transaction.userMessage);
            }
            return EFTResponse.ErrorResponse(result.error?.ToString() ?? transaction?.transactionResult.ToString());
        }

        void SendTransactionResult(TransactionResultArgs result)
        {
            lblStatus.Text = "Ready";
            SendResponse(ResultToResponse(result));
        }
        #endregion

        #region Terminal events
        private void api_WebSocketDisplayEvent(object sender, DisplayEvent e)
        {
            WebSocketEFTListener.DisplayMessageType type = WebSocketEFTListener.DisplayMessageType.Info;
            switch (e.notification)
            {
                case Notifications.INSERT_CARD:
                case Notifications.PRESENT_CARD:
                case Notifications.RE_PRESENT_CARD:
                case Notifications.PRESENT_ONLY_ONE_CARD:
                    type = WebSocketEFTListener.DisplayMessageType.InsertCard;
                    break;
                case Notifications.PIN_ENTRY:
                    type = WebSocketEFTListener.DisplayMessageType.PinEntry;
                    break;
                case Notifications.REMOVE_CARD:
                    type = WebSocketEFTListener.DisplayMessageType.RemoveCard;
                    break;
            }
            listener.SendDisplayMessage(type, String.IsNullOrEmpty(e.userMessage) ? e.notification.ToString() : e.userMessage);
        }

        void SendReceipt(ReceiptEventArgs receipt, WebSocketEFTListener.PrintDocumentType docType)
        {
            listener.SendReceiptMessage(ReceiptObjects.ReceiptText(receipt.lines), (WebSocketEFTListener.PrinterTarget)receipt.nTargetPrinter, docType);
        }

        void PrintData(ReceiptEventArgs receipt)
        {
            if (receipt.nTargetPrinter == (int)WebSocketEFTListener.PrinterTarget.REPORTPRINTER)
            {
                SendReceipt(receipt, WebSocketEFTListener.PrintDocumentType.REPORT);
            }
            else
            {
                SendReceipt(receipt, receipt.receiptType == ReceiptType.MERCHANT ? WebSocketEFTListener.PrintDocumentType.MERCHANT_RECEIPT : WebSocketEFTListener.PrintDocumentType.CUSTOMER_RECEIPT);
            }
        }

        void ShowState(TransactionStateUpdateArgs state)
        {
            if (state.transactionStates?.Count > 0)
            {
                lblStatus.Text = state.transactionStates[0].ToString();
            }
        }

        /// <summary>
        /// The terminal asks on every poll while it waits; the operator is asked once a sale.
        /// </summary>
        void AskSignature()
        {
            if (bSignatureAsked)
            {
                return;
            }
            bSignatureAsked = true;
            api.SetSignature(MessageBox.Show(this, "Is the customer's signature correct?", "Signature", MessageBoxButtons.YesNo) == DialogResult.Yes);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            api.CancelTransaction();
        }
        #endregion
    }
}
