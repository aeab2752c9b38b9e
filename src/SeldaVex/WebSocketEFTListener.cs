namespace SeldaVex {
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Fleck;

    /// <summary>
    /// Serves one WebSocket till connection at a time. Each message is dispatched on its first
    /// character to a request event, and replies go back as pipe strings.
    /// </summary>
    public class WebSocketEFTListener {

        /// <summary>
        /// Sent as the number in the second field of a "3|" message, so Info is 0 and RemoveCard is
        /// 3. Reordering changes the numbers.
        /// </summary>
        public enum DisplayMessageType : uint {
            Info,
            InsertCard,
            PinEntry,
            RemoveCard
        }

        public enum PrinterTarget : uint {
            /// <summary>
            /// Written as two digits in the receipt header, so RECEIPTPRINTER is "01".
            /// </summary>
            RECEIPTPRINTER = 1,
            REPORTPRINTER,
        }

        public enum PrintDocumentType : uint {
            /// <summary>
            /// Written as a single digit in the receipt header.
            /// </summary>
            UNKNOWN = 0,
            CUSTOMER_RECEIPT,
            MERCHANT_RECEIPT,
            REPORT
        }

        /// <summary>
        /// Close Codes
        /// </summary>
        private enum CloseCodes {
            /// <summary>
            /// Standard WebSocket close status codes sent to the client.
            /// </summary>
            Normal = 1000,
            UnexpectedCondition = 1011,
            InvalidData = 1003,
        }

        // fields
        private int _port;

        /// <summary>
        /// The connected socket this class currenly supports one open connection
        /// at a time all others will be refused
        /// </summary>
        private IWebSocketConnection currentSocket;

        /// <summary>
        /// The Fleck web::ws server listener object
        /// </summary>
        private WebSocketServer server;

        public event EventHandler<string> SocketLog;

        /// <summary>
        /// Raised once for each message whose command matches.
        /// </summary>
        public event EventHandler<EFTSaleRequest> NewEFTSaleRequest;

        public event EventHandler<EFTReprintRequest> NewEFTReprintRequest;

        public event EventHandler<EFTReportRequest> NewEFTReportRequest;

        /// <summary>
        /// Is the Server listening
        /// </summary>
        public bool IsListening { get; private set; }

        /// <summary>
        /// Client Address that's connected
        /// </summary>
        public string ClientAddress { get; private set; }

        public WebSocketEFTListener() {
            // IsListening is still false here, so the setter only stores the value.
            Port = 0;
            ClientAddress = "";
            IsListening = false;
        }

        private void Log(string msg) {
            this.SocketLog?.Invoke(this, msg);
        }

        /// <summary>
        /// Settable Port handles Listener restart 
        /// </summary>
        public int Port {
            get => _port;
            set {
                // A change while listening restarts the listener on the new port. Otherwise the
                // port takes effect at the next StartListening.
                if (IsListening) {
                    this.StopListening();
                    _port = value;
                    this.StartListening();
                }
                else {
                    _port = value;
                }
            }
        }

        /// <summary>
        /// Start the Listener
        /// </summary>
        public async void StartListening() {
            // StartListening is async void, so the caller regains control at this await and
            // IsListening is not yet true on return. The old server is stopped and 100 ms pass
            // before the new one is created.
            if (server != null) {
                this.StopListening();
                await Task.Delay(100);
            }

            try {
                // A port of 0 or below starts nothing and logs nothing, and IsListening stays
                // false.
                if (Port > 0) {
                    // Binds every local interface.
                    this.server = new WebSocketServer("ws://0.0.0.0:" + Port) {
                        RestartAfterListenError = true
                    };

                    this.server.Start(
                        socket => {
                            socket.OnOpen = () => this.OpenConnectionHandler(socket);
                            socket.OnClose = () => this.CloseConnectionHandler(socket);
                            socket.OnError = exception => this.OnErrorHandler(socket, exception);
                            socket.OnMessage = msg => OnMessageHandler(socket, msg);
                        });

                    Log($"Listening {server.Location}");
                    // Set only after Start returns. If Start throws, the error is logged and
                    // IsListening stays false.
                    IsListening = true;
                }
            }
            catch (System.Exception e) {
                Log("Error starting listener:" + e.Message);
            }
        }

        /// <summary>
        /// Stop listening
        /// 
        /// </summary>
        public void StopListening() {
            if (server != null) {
                Log("Stopping Listener");
                try {
                    // The client is closed normally before the server is disposed. A failure here
                    // is logged and disposal still goes ahead.
                    if (currentSocket != null && currentSocket.IsAvailable) {
                        currentSocket.Close((int)CloseCodes.Normal);
                    }
                    currentSocket = null;
                }
                catch (Exception e) {
                    Log(e.Message);
                }
                this.server.Dispose();
                this.server = null;
                IsListening = false;
            }
        }

        /// <summary>
        /// Handle a error on the socket
        /// </summary>
        private void OnErrorHandler(IWebSocketConnection socket, Exception exception) {
            // Only logged. Connection state is left to the close and open handlers.
            this.Log("SocketError:" + exception.Message);
        }

        /// <summary>
        /// Handle the closure of the socket
        /// </summary>
        private void CloseConnectionHandler(IWebSocketConnection socket) {
            // currentSocket is not cleared here. The next open checks IsAvailable instead.
            Log("Client " + ClientAddress + " Disconnected");
            ClientAddress = "";
        }

        /// <summary>
        /// Handle the Opening of a new connection
        /// </summary>
        private async void OpenConnectionHandler(IWebSocketConnection socket) {
            // One-client rule: if the existing socket still looks available, it is pinged and
            // given 200 ms. If it is still available after that, the newcomer is refused with
            // 1011; otherwise it is replaced.
            if (currentSocket != null) {
                if (currentSocket.IsAvailable) {
                    try {
                        // A failed ping is ignored. The IsAvailable check below decides the
                        // outcome.
                        await currentSocket.SendPing(new byte[] { 0x02, 0x05, 0x03 });
                        await Task.Delay(200);
                    }
                    catch (WebSocketException) {
                        // Do nothing handled below
                    }
                    if (currentSocket != null && currentSocket.IsAvailable) {
                        Log("Refused connection, current connection already open");
                        socket.Close((int)CloseCodes.UnexpectedCondition);
                        return;
                    }
                }
                currentSocket = null;
            }

            currentSocket = socket;
            Log("new Connection from " + this.currentSocket.ConnectionInfo.ClientIpAddress);
            ClientAddress = this.currentSocket.ConnectionInfo.ClientIpAddress;
        }

        /// <summary>
        /// Handle an incoming message and trigger the EFT transaction
        /// </summary>
        private void OnMessageHandler(IWebSocketConnection socket, string msg) {
            if (string.IsNullOrWhiteSpace(msg)) {
                return;
            }

            var nCommand = -1;

            // Only the first character is parsed, and only when the message has a pipe and more
            // than two characters. Otherwise the command stays -1 and the socket is closed with
            // 1003.
            if (msg.Contains("|") && msg.Length > 2) {
                int.TryParse(msg.Substring(0, 1), out nCommand);
            }

            switch (nCommand) {
                case 1: // Sale
                    var request = new EFTSaleRequest(msg, CalmeTro.SaleSource.WEBSOCKET);
                    this.NewEFTSaleRequest.Invoke(this, request);
                    break;

                case 2: // Report
                    var reportrequest = new EFTReportRequest(msg, CalmeTro.SaleSource.WEBSOCKET);
                    this.NewEFTReportRequest.Invoke(this, reportrequest);
                    break;

                case 3: // Reprint
                    var reprintrequest = new EFTReprintRequest(msg, CalmeTro.SaleSource.WEBSOCKET);
                    this.NewEFTReprintRequest.Invoke(this, reprintrequest);
                    break;

                default:
                    SocketLog?.Invoke(this, "Closing socket due to non standard message:" + msg);
                    socket.Close((int)CloseCodes.InvalidData);
                    break;
            }
        }

        /// <summary>
        /// Send a pipe string back to the till
        /// </summary>
        public async Task<bool> SendPipeMessage(string pipeMsg) {
            // Sends only to the current client and logs the text first. It returns false when no
            // client is available or the send throws.
            if (currentSocket != null && currentSocket.IsAvailable) {
                try {
                    Log(pipeMsg);
                    await this.currentSocket.Send(pipeMsg);
                    return true;
                }
                catch (Exception e) {
                    Log("Send Error :" + e.Message);
                    return false;
                }
            }
            else {
                Log($"Cannot send to closed socket ");
                return false;
            }
        }

        /// <summary>
        /// Send an EFTResponse Message back to the till
        /// </summary>
        /// <param name="response">The computed response from an EFT transaction</param>
        /// <returns>False if unable to send message</returns>
        public async Task<bool> SendEFTResponse(EFTResponse response) {
            return await this.SendPipeMessage(response.ToPipeString());
        }

        /// <summary>
        /// Send a message for the payment terminal display
        /// </summary>
        /// <param name="msg">Display Message</param>
        public async Task<bool> SendDisplayMessage(String msg) {
            if (string.IsNullOrWhiteSpace(msg)) {
                return false;
            }
            // Uses type 0 (Info). A blank message is not sent and returns false, unlike the typed
            // overload.
            var pipeString = $"3|0|{msg}";
            return await this.SendPipeMessage(pipeString);
        }


        /// <summary>
        /// Send a message for the payment terminal display
        /// </summary>
        /// <param name="msg">Display Message</param>
        public async Task<bool> SendDisplayMessage(WebSocketEFTListener.DisplayMessageType type, String msg) {
            // No blank check here, so an empty message is still sent.
            var pipeString = $"3|{(uint)type}|{msg}";
            return await this.SendPipeMessage(pipeString);
        }

        /// <summary>
        /// Read at every receipt send and written as the UTF-8 digit of the header.
        /// </summary>
        public bool ReceiptIsUTF8 { get; set; }

        /// <summary>
        /// Send a message for customer Receipt
        /// </summary>
        /// <param name="szReceiptData">Receipt Data for the customer</param>
        /// <param name="bCut">true to cut the receipt</param>
        public async Task<bool> SendReceiptMessage(String szReceiptData, WebSocketEFTListener.PrinterTarget printerTarget = WebSocketEFTListener.PrinterTarget.RECEIPTPRINTER, WebSocketEFTListener.PrintDocumentType docType = WebSocketEFTListener.PrintDocumentType.CUSTOMER_RECEIPT, bool bCut = true) {
            var isUtf8 = 0;
            if (this.ReceiptIsUTF8) {
                isUtf8 = 1;
            }

            // The header after "1|" is 40 characters: a 2-digit target, a UTF-8 digit, a document
            // type digit, a cut digit where 0 means cut, then 35 zeros. The defaults without UTF-8
            // give "01010" plus 35 zeros, then a newline and the receipt.
            var pipeString = $"1|{(uint)printerTarget:D2}{isUtf8:D1}{(uint)docType:D1}{(bCut ? 0 : 1):D1}{0:D35}\n{szReceiptData}";
            return await this.SendPipeMessage(pipeString);
        }
    }
}
